using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;
using System.Windows.Forms;
using NetCoreServer;

namespace SelreTo
{
    public partial class IndiDocXServer : Form
    {
        /// <summary>
        /// Converts the Word file to HTML in co.temp_dir and keeps the decoded HTML in co.HTML. The
        /// HTML is then either sent to the page, or, when uplaodpic is set and it has images, the
        /// images are queued for upload. Failures are logged, and the page still gets an answer
        /// through closeSeletProcess.
        /// </summary>
        private static void ConvertAndUpdate(string filepath,bool uplaodpic,ControlObject co)
        {
            dynamic winword = null;
            try
            {
                IList<string> picpath = null;
                // File.Open with only a mode asks for exclusive access, so a file held by another
                // process throws here and ends in the outer catch. The stream is closed before
                // Word opens the file.
                FileStream fs = File.Open(filepath,FileMode.Open);
                if (fs.CanWrite){
                    fs.Close();
                    fs = null;
                    FileInfo sfile = new FileInfo(filepath);
                    var htmlpath = "";
                    if (File.Exists(filepath))
                        htmlpath = co.temp_dir + "\\EditorFile.htm";
                    // Removing an older EditorFile.htm makes sure the HTML read below comes from
                    // this conversion.
                    if (File.Exists(htmlpath))
                        File.Delete(htmlpath);
                    winword = CreateWordObject(co);
                    if (winword != null) {
                        var doc = OpenWordDocument(filepath,winword);
                        doc = winword.ActiveDocument;
                        var version = winword.Version;
                        if (version != "11.0")
                        {
                            winword.ActiveWindow.View.Type = 3;
                        }
                        // SaveAs2 is tried first, and SaveAs with the same arguments is used only
                        // when SaveAs2 throws.
                        try
                        {
                            doc.SaveAs2(htmlpath,10,false,"",true,"",false,false,false,false,false);
                            winword.NormalTemplate.Saved=true;
                        }
                        catch (Exception)
                        {
                            doc.SaveAs(htmlpath,10,false,"",true,"",false,false,false,false,false);
                            winword.NormalTemplate.Saved=true;
                            m_CreateDebugLogTxt("SaveAs2执行报错，执行saveas",true);
                        }
                        finally {
                            // Word closes the document and quits before the HTML file is read
                            // back.
                            if (doc != null)
                            {
                                doc.Close();
                                doc = null;
                            }

                            if (winword != null) {
                                winword.Quit();
                                winword = null;
                            }

                            GC.Collect();
                            GC.WaitForPendingFinalizers();
                        }

                        FileInfo fi = new FileInfo(htmlpath);
                        long size = fi.Length;
                        // The length is cast to int, so this assumes the HTML file is under 2 GB.
                        byte[] contents = new byte[size];
                        using (FileStream htmlstream = new FileStream(htmlpath,FileMode.Open))
                            htmlstream.Read(contents,0,(int) size);
                        String result = Encoding.Default.GetString(contents,0,(int) size);
                        // A literal '+' is escaped to %2B first so UrlDecode keeps it instead of
                        // turning it into a space. For example, "a+b%20c" decodes to "a+b c".
                        co.HTML = System.Web.HttpUtility.UrlDecode(result.Replace("+","%2B"));
                        if (uplaodpic) {
                            picpath = GetPicPath(result);
                            if (co._files == null)
                                co._files = new FileCollection();
                            co._files.IMGCount = picpath.Count;
                            co.imgCount = picpath.Count;
                            var localImgdir = string.Empty;
                            // With no images the HTML goes straight back to the page through the
                            // callback, the same as the branch without upload below.
                            if (co.imgCount == 0){
                                string json = JsonHepler.StrinToJson(base64Encode(co.HTML),"HTML");
                                // The round trip through the Default encoding replaces characters
                                // it cannot represent.
                                byte[] bytes = System.Text.Encoding.Default.GetBytes(co.Callback+"("+json+")");
                                json = System.Text.Encoding.Default.GetString(bytes,0,bytes.Length);
                                if (co.sslsession != null)
                                    co.sslsession.SendResponseAsync(co.Response.MakeGetResponse(json));
                                else if (co.httpsession != null)
                                    co.httpsession.SendResponseAsync(co.Response.MakeGetResponse(json));
                            }
                            else{
                                // All three URLs share base_host and EditorDbPath. For example,
                                // base_host "h", path "db" and form "F" give the read URL
                                // "h/db/F?open".
                                co.EditorReadUrl = co.base_host+"/"+co.editoroperation["EditorDbPath"]+"/"+co.editoroperation["EditorDocForm"]+"?open";
                                co.EditorUploadUrl = co.base_host+"/"+co.editoroperation["EditorDbPath"]+"/"+co.editoroperation["EditorDocForm"]+"?OpenForm&Seq=1";
                                co.EditorReadUpdUrl = co.base_host+"/"+co.editoroperation["EditorDbPath"]+"/0/"+co.UpinfoDocId+"?OpenDocument";
                                co.uploadNo = 0;
                                // Earlier entries are dropped so that only this document's images
                                // are uploaded.
                                co._files.Clear();
                                foreach (var pic in picpath){
                                    // filepath is reused here for the image's relative path with
                                    // backslashes.
                                    filepath = pic.Replace("/","\\");
                                    localImgdir = co.temp_dir+"\\"+filepath;
                                    FileInfo imginfo = new FileInfo(localImgdir);
                                    IndiFileInfo file = new IndiFileInfo();
                                    file.LocalFilePath = imginfo.FullName;
                                    // A picture path without '/' throws here. The part after the
                                    // first '/' becomes both Unid and FileName, so
                                    // "dir/image1.png" gives "image1.png".
                                    file.Unid = pic.Split('/')[1];
                                    file.FileName = pic.Split('/')[1];
                                    file.ReadUrl = co.EditorReadUrl;
                                    file.UploadUrl = co.EditorUploadUrl;
                                    // The image size is cast to int.
                                    file.Size = (int) imginfo.Length;
                                    file.Type = Path.GetExtension(localImgdir);
                                    file.MainDocUnid = co.editoroperation["EditorMainDocUNID"];
                                    file.base_host = co.base_host;
                                    file.DbPath = co.editoroperation["EditorDbPath"];
                                    file.resourcepath = co.editoroperation["resourcepath"];
                                    file.FromDB = co.editoroperation["EditorFromDB"];
                                    file.CatNum = -6;
                                    file.CreateTime = System.DateTime.Now;
                                    file.UpdateTime = System.DateTime.Now;
                                    file.DownloadTime = System.DateTime.Now;
                                    file.EditModel = 0;
                                    file.LockUser = "0";
                                    file.CreateInfo = co.editoroperation["EditorUserName"]+" "+System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                                    file.UpdateInfo = "";
                                    file.Ext = "";
                                    file.OpenStat = IndiFileInfo.mc_FILEOPENSTATE_NEW;
                                    file.resource = pic;
                                    file.AllowOnlineEdit = true;
                                    file.NeedUpdate = true;
                                    CreateReadEditorDocUnidUrl(ref file,co);
                                    co._files.Add(file);
                                }
                                doFileUpload(co,false);
                            }
                        }
                        else{
                            string json = JsonHepler.StrinToJson(base64Encode(co.HTML),"HTML");
                            byte[] bytes = System.Text.Encoding.Default.GetBytes(co.Callback+"("+json+")");
                            json = System.Text.Encoding.Default.GetString(bytes,0,bytes.Length);
                            if (co.sslsession != null)
                                co.sslsession.SendResponseAsync(co.Response.MakeGetResponse(json));
                            else if (co.httpsession != null)
                                co.httpsession.SendResponseAsync(co.Response.MakeGetResponse(json));
                        }
                    }
                    else{
                        //word未能启动(CreateWordObject已提示)，fs已关闭；答复页面
                        fs?.Close();
                        fs = null;
                        closeSeletProcess(co, "", "");
                    }
                }
            }
            catch (Exception e){
                m_CreateDebugLogTxt(e.Message,true);
                //打开文档或设置视图出错时关闭word进程，0 = wdDoNotSaveChanges
                if (winword != null)
                    winword.Quit(0);
                //转换失败时也答复页面
                closeSeletProcess(co, "", "");
            }
        }
    }
}
