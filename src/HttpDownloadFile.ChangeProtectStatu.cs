/*
 * Opens a downloaded Word file through late-bound COM automation, adds page numbers and a
 * watermark, removes any existing protection, and then either finalizes the document or protects
 * it again according to a permission string. It saves the file in place, closes it and quits Word.
 * Errors are logged through m_CreateTimeLogTxt. If Word cannot be created, DownloadComplete is
 * still raised.
 */
using System;
using static SelreTo.IndiDocXServer;

namespace SelreTo
{
    public partial class HttpDownloadFile
    {
        /// <summary>
        /// DownloadPermission selects the branch below. Any unlisted value hits default, so the
        /// file is saved with its protection removed.
        /// </summary>
        public void ChangeProtectStatu(string filepath, string DownloadPermission)
        {
            // Declared outside the try blocks so that finally can close the document and quit
            // Word.
            dynamic obj = null;
            dynamic word = null;
            try
            {
                // If the ProgID is not registered or Word fails to start, this throws and word
                // stays null.
                word = Activator.CreateInstance(Type.GetTypeFromProgID("Word.Application"));
            }
            catch (Exception ex)
            {
                //word无法启动时不改状态，仍触发完成事件
                m_CreateTimeLogTxt("启动word报错=" + ex.Message);
            }
            if (word != null)
            {
                // Marking the Normal template as saved keeps Quit from prompting to save it.
                word.NormalTemplate.Saved = true;
                try
                {
                    //打开文档、加页码水印出错时也在finally中关闭文档和word
                    string wordver = word.Version;
                    string wordusrname = word.UserName;
                    m_CreateTimeLogTxt("word版本为:" + wordver + "!!=" + word.Caption + "__当前用户名为：" + wordusrname);
                    obj = word.Documents.Open(filepath);
                    if (word.Version != "11.0")
                    {
                        // 3 = wdPrintView
                        word.ActiveWindow.View.Type = 3;
                    }
                    // Uses the shared co settings and runs before protection is removed.
                    PageUnmAndWaterMark(co, word);
                    // -1 = wdNoProtection
                    if (obj.ProtectionType != -1)
                    {
                        // Protection is removed first so that revisions can be accepted or a
                        // different protection type applied. The same password is used to protect
                        // the file again below.
                        obj.Unprotect("6TFC$RGB");
                    }
                    switch (DownloadPermission)
                    {
                        case "qinggao":
                            m_CreateTimeLogTxt("清稿完毕修改模式");
                            // Errors while removing comments or the watermark are swallowed so
                            // that revisions are still accepted.
                            try
                            {
                                if (co.DeleteNotation)
                                {
                                    // 1 = wdRDIComments
                                    obj.RemoveDocumentInformation(1);
                                }
                                deleteWaterMark(word);
                            }
                            catch (Exception)
                            {
                            }
                            // Accepts the pending changes and then turns tracking off, so the
                            // finalized text has no new tracked edits.
                            word.ActiveDocument.AcceptAllRevisions();
                            obj.TrackRevisions = false;
                            obj.ShowRevisions = true;
                            break;
                        case "window":
                            // Restricts editing to form fields only.
                            if (obj.ProtectionType != 2)
                            {
                                // 2 = wdAllowOnlyFormFields
                                obj.Protect(2, false, "6TFC$RGB");
                            }
                            break;

                        case "true":
                            if (obj.ProtectionType != 2)
                            {
                                // 1 = wdAllowOnlyComments
                                obj.Protect(1, false, "6TFC$RGB");
                            }
                            break;

                        // Allows changes only as tracked revisions.
                        case "edit":
                            if (obj.ProtectionType != 0)
                            {
                                // 0 = wdAllowOnlyRevisions
                                obj.Protect(0, false, "6TFC$RGB");
                            }
                            break;

                        default:
                            break;
                    }
                    // Saves over filepath; setting Saved stops Close from prompting.
                    obj.Save();
                    obj.Saved = true;
                }
                catch (Exception ex)
                {
                    m_CreateTimeLogTxt("修改保护状态error=" + ex.Message + ex.StackTrace);
                }
                finally
                {
                    // Reset again before Quit, since work on the document may have marked the
                    // template as changed.
                    word.NormalTemplate.Saved = true;
                    if (obj != null)
                    {
                        obj.Close();
                        obj = null;
                    }
                    if (word != null)
                    {
                        word.Quit();
                        word = null;
                    }
                    // Repeated collection releases the COM wrappers so the Word process can exit.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    m_CreateTimeLogTxt("处理完一个下载，触发完成事件");
                    // Raised only after Word has quit, so handlers see a closed, saved file.
                    if (DownloadComplete != null)
                    {
                        DownloadComplete(this, null);
                    }
                }
            }
            else if (DownloadComplete != null)
            {
                DownloadComplete(this, null);
            }
        }
    }
}
