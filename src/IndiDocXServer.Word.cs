using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace SelreTo
{
    public partial class IndiDocXServer : Form
    {
        //附件下载到本地后打开：Word文档用Word打开(套打、字段赋值、修订、水印)，其他文件用系统程序打开
        public static void ExecuteOpenFile(ControlObject co, int actionType)
        {
            // Declared outside the try so the catch can still show the Word window.
            dynamic word = null;
            try
            {
                // The MD5 is taken before Word opens and possibly rewrites the file, so the
                // downloaded state is the baseline.
                if (co.MyFileInfo != null && string.IsNullOrEmpty(co.MyFileInfo.OldMd5))
                    co.MyFileInfo.OldMd5 = ReadLocalFileMd5(co.savepath);
                string ext = Path.GetExtension(co.savepath).ToLower();
                // Only .doc, .docx and .wps go through Word. Any other type opens with its
                // associated program.
                if (ext == ".doc" || ext == ".docx" || ext == ".wps")
                {
                    word = CreateWordObject(co);
                    // When no Word object can be created, nothing opens, yet the callback below is
                    // still sent.
                    if (word != null)
                    {
                        dynamic doc = OpenWordDocument(co.savepath, word);
                        //套打：正文放入模板的"正文部分"书签，模板另存为当前文档
                        if (actionType == 2 && co.TaoDaType == "copy" && File.Exists(co.savepathtemplate))
                        {
                            // The body travels through the clipboard. The downloaded document is
                            // closed without saving, then the template is filled and saved over
                            // savepath. The template thus replaces the downloaded file.
                            doc.Content.Copy();
                            doc.Close(0); //wdDoNotSaveChanges
                            doc = word.Documents.Open(co.savepathtemplate);
                            // Without this bookmark the template is still saved over savepath, but
                            // without the body.
                            if (doc.Bookmarks.Exists("正文部分"))
                                doc.Bookmarks["正文部分"].Range.Paste();
                            doc.SaveAs(co.savepath);
                        }
                        //字段赋值：1 文本，0 图片
                        if (co.myvaluestaoda != null)
                        {
                            foreach (KeyValuePair<string, FieldValue> fv in co.myvaluestaoda)
                            {
                                // Values whose bookmark is missing are skipped without notice.
                                if (!doc.Bookmarks.Exists(fv.Key))
                                    continue;
                                dynamic range = doc.Bookmarks[fv.Key].Range;
                                // Any type other than 1 is taken as a picture path. The picture is
                                // inserted only if that file exists.
                                if (fv.Value.FieldType == 1)
                                    range.Text = fv.Value.Value;
                                else if (File.Exists(fv.Value.Value))
                                    range.InlineShapes.AddPicture(fv.Value.Value, false, true);
                            }
                        }
                        if (co.UseRevise)
                            doc.TrackRevisions = true;
                        // This applies to word.ActiveDocument, which is the document just opened
                        // or saved.
                        if (!string.IsNullOrEmpty(co.watermark) || !string.IsNullOrEmpty(co.watermarkpath) || !string.IsNullOrEmpty(co.pageheader)
                            || !string.IsNullOrEmpty(co.pageheaderpath) || !string.IsNullOrEmpty(co.pagenum))
                            PageUnmAndWaterMark(co, word);
                        // Word is shown only after all edits are done.
                        word.Visible = true;
                        // Word windows are found by the title "<name> - Word" and the class
                        // "OpusApp".
                        if (co.IsMaximization)
                            WindowAction.SetWindowTop(doc.Name + " - Word", "OpusApp");
                    }
                }
                else
                {
                    System.Diagnostics.Process.Start(co.savepath);
                }
            }
            catch (Exception ex)
            {
                // On failure Word is shown anyway, so the instance is not left hidden.
                if (word != null) word.Visible = true;
                getError(ex);
            }
            // The empty callback is sent whether opening succeeded or not.
            byte[] bResponse = Encoding.Default.GetBytes(co.Callback + "()");
            string responseCallback = Encoding.Default.GetString(bResponse, 0, bResponse.Length);
            if (co.sslsession != null)
                co.sslsession.SendResponseAsync(co.Response.MakeGetResponse(responseCallback));
            else if (co.httpsession != null)
                co.httpsession.SendResponseAsync(co.Response.MakeGetResponse(responseCallback));
        }

        //合并文档：把第二个文档合并到第一个文档
        public static void MergeDOC(string path1, string path2, ControlObject co)
        {
            // Does nothing when no Word object can be created.
            dynamic oWord = CreateWordObject(co);
            if (oWord == null)
                return;
            dynamic oDoc = OpenWordDocument(path1, oWord);
            oDoc = oWord.ActiveDocument;
            // -1 is wdNoProtection. Protected documents are unprotected with wordpsw before
            // merging.
            if (oDoc.ProtectionType != -1)
                UnprotectWord(oWord, co.wordpsw);
            dynamic oDoc2 = OpenWordDocument(path2, oWord);
            oDoc2 = oWord.ActiveDocument;
            if (oDoc2.ProtectionType != -1)
                UnprotectWord(oWord, co.wordpsw);
            oWord.MergeDocuments(oDoc, oDoc2, 0); //wdCompareDestinationOriginal
            oWord.Visible = true;
            if (co.IsMaximization)
                WindowAction.SetWindowTop(oDoc.Name + " - Word", "OpusApp");
        }

        //每节页眉加文字水印、图片水印、页眉文字或图片，页脚加页码和页码图片
        public static void PageUnmAndWaterMark(ControlObject co, dynamic word)
        {
            try
            {
                // Fields are split on "|": wp[0] is the font name, wp[2] the RGB colour as an
                // integer, wp[3] the rotation in degrees; wp[1] is not read here. Fewer than four
                // fields throw, which the catch logs, leaving later sections unmarked.
                string[] wp = (string.IsNullOrEmpty(co.watermarkparam) ? "宋体|1|12566463|315" : co.watermarkparam).Split('|');
                dynamic doc = word.ActiveDocument;
                int count = doc.Sections.Count;
                // Word collections are 1-based.
                for (int i = 1; i <= count; i++)
                {
                    dynamic section = doc.Sections[i];
                    dynamic header = section.Headers[1]; //wdHeaderFooterPrimary
                    if (!string.IsNullOrEmpty(co.watermark))
                    {
                        //msoTextEffect1 = 0
                        dynamic shape = header.Shapes.AddTextEffect(0, co.watermark, wp[0], 36, 0, 0, 0, 0);
                        // Names carry the section number so each section's shape is distinct.
                        shape.Name = "msoTextEffect" + i.ToString();
                        shape.Line.Visible = 0;
                        shape.Fill.Visible = -1;
                        shape.Fill.Solid();
                        shape.Fill.ForeColor.RGB = Convert.ToInt32(wp[2]);
                        shape.Fill.Transparency = 0.5;
                        shape.Rotation = Convert.ToSingle(wp[3]);
                        shape.WrapFormat.Type = 5; //wdWrapBehind
                        // -999995 is wdShapeCenter, for both Left and Top.
                        shape.Left = -999995; //wdShapeCenter
                        shape.Top = -999995;
                    }
                    if (!string.IsNullOrEmpty(co.watermarkpath))
                    {
                        dynamic pic = header.Shapes.AddPicture(co.watermarkpath, false, true);
                        pic.Name = "msoTextEffect1" + i.ToString();
                        pic.WrapFormat.Type = 5; //wdWrapBehind
                        pic.Left = -999995;
                        pic.Top = -999995;
                    }
                    // Header text takes priority; the header picture is used only when no text is
                    // given.
                    if (!string.IsNullOrEmpty(co.pageheader))
                        header.Range.Text = co.pageheader;
                    else if (!string.IsNullOrEmpty(co.pageheaderpath))
                        header.Range.InlineShapes.AddPicture(co.pageheaderpath, false, true);
                    // Word measures this distance in points.
                    if (!string.IsNullOrEmpty(co.headerspace))
                        section.PageSetup.HeaderDistance = Convert.ToSingle(co.headerspace);
                    if (!string.IsNullOrEmpty(co.pagenum))
                    {
                        dynamic footer = section.Footers[1]; //wdHeaderFooterPrimary
                        // Page numbers are centred and shown on the first page too.
                        footer.PageNumbers.Add(1, true); //wdAlignPageNumberCenter
                        if (!string.IsNullOrEmpty(co.pagepicpath))
                            footer.Shapes.AddPicture(co.pagepicpath, false, true);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged, so the caller still shows the document.
                m_CreateDebugLogTxt("PageUnmAndWaterMark:" + ex.Message, true);
            }
        }

        //Word导出的网页中图片的相对路径
        public static IList<string> GetPicPath(string html)
        {
            List<string> paths = new List<string>();
            // Matches img and v:imagedata src values, quoted or not. Backslashes become slashes,
            // and values with ':' (drive paths, URLs) are dropped. Duplicates are kept once, in
            // first-seen order. src="a_files\image001.png" yields "a_files/image001.png".
            foreach (Match m in Regex.Matches(html, "<(?:img|v:imagedata)\\b[^>]*?\\bsrc=\"?([^\"\\s>]+)", RegexOptions.IgnoreCase))
            {
                string src = m.Groups[1].Value.Replace("\\", "/");
                if (src.Contains(":") || paths.Contains(src))
                    continue;
                paths.Add(src);
            }
            return paths;
        }
    }
}
