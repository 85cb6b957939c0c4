/*
 * Handles attachments for a form-based server. It can save an attachment to a path the user
 * chooses, either by copying a cached temp copy or by starting an HTTP download into the temp
 * directory. Excel copies get their sheet protection reset, and Word copies are handed to
 * ChangeProtectStatu. When the save ends, a JSONP-style callback is sent back on the session's SSL
 * or HTTP connection. LoadFileInfo turns a delimited XML fragment into an IndiFileInfo and merges
 * it into co._files, which SaveFileToLocal later searches by unid. ParseUrl splits a URL into its
 * base and a collection of lower-cased query parameters.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Renci.SshNet;
using Renci.SshNet.Common;
using NetCoreServer;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using System.Xml;
using System.Data;
using System.Data.OleDb;
using Microsoft.CSharp.RuntimeBinder;

namespace SelreTo
{
    public partial class IndiDocXServer : Form
    {
        //excel 修改保护状态
        public static void ChangeExcelProtectStatu(string filepath, string DownloadPermission,ControlObject co)
        {
            // The Excel instance comes from CreateExcelObject and is quit in the finally block, so
            // it must not be used after this method returns.
            dynamic excelApplication = null;
            excelApplication = CreateExcelObject(co);

            dynamic sheet = null;
            if (OpenExcelDocument(filepath, excelApplication) != null)
            {
                try
                {
                    // Every worksheet is unprotected first, so a sheet that was protected with the
                    // fixed password always ends up unprotected unless the step below protects it
                    // again.
                    foreach (dynamic item in excelApplication.Worksheets)
                    {
                        item.UnProtect("6TFC$RGB");
                    }

                    // Only the exact string "true" turns protection back on; any other value,
                    // including "True", leaves every sheet unprotected.
                    if (DownloadPermission == "true")//当设置了禁止下载打印我们就对文档设置保护
                    {
                        foreach (dynamic item in excelApplication.Worksheets)
                        {
                            item.Protect("6TFC$RGB");
                        }
                    }
                    // The save goes through the Application object that owns the active workbook,
                    // not through the worksheets directly.
                    sheet = excelApplication.ActiveWorkbook.Application;
                    sheet.save();
                }
                catch (Exception ex)
                {
                    m_CreateDebugLogTxt("修改保护状态error="+ ex.Message+ex.StackTrace, true);
                }
                finally
                {
                    if (excelApplication != null)
                    {
                        excelApplication.Quit();
                        excelApplication = null;
                    }
                    // Collecting and waiting for finalizers twice gives the COM wrappers held by
                    // the dynamic variables a chance to be released, so the quit Excel process can
                    // exit.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();

                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
            }
        }

        //保存附件到本地
        public static void SaveFileToLocal(ControlObject co)
        {
            try
            {
                // The attachment is found by the "fileunid" key in the request's fileoperation
                // collection, which LoadFileInfo filled earlier through co._files.
                IndiFileInfo mFile = co._files.getFileByUnid(co.fileoperation["fileunid"]);
                if (!string.IsNullOrEmpty(co.fileoperation["downloadtype"]))
                    co.DownloadType = co.fileoperation["downloadtype"];
                // Uses the explicit file-server URL when there is one; otherwise it builds a path
                // from base_host, DbPath, "/0/", the document unid, "/$file/", the attachment unid
                // and its extension, e.g. host/db/0/D1/$file/F1.docx.
                string url = !string.IsNullOrEmpty(mFile.FileServerUrl) ? mFile.FileServerUrl : co.base_host + "/" + co.DbPath + "/0/" + mFile.DocUnid + "/$file/" + mFile.Unid + mFile.Type;
                co.savepath = co.temp_dir + "\\" + mFile.FileName;

                SaveFileDialog sfd = new SaveFileDialog();
                sfd.FileName = mFile.FileName;
                // The filter offers only the attachment's own extension, such as ".docx".
                sfd.Filter = "下载文件(*" + mFile.Type + ")|*" + mFile.Type;

                // The dialog is owned by the foreground window so it opens in front of the user's
                // current window.
                if (sfd.ShowDialog(IndiDocXServer.ForegroundWindow.Instance) == DialogResult.OK)
                {
                    if (!string.IsNullOrEmpty(mFile.LocalFilePath))
                    {
                        // A cached path outside temp_dir is cleared, so only copies held in the
                        // temp directory are reused instead of being downloaded again.
                        if (mFile.LocalFilePath.IndexOf(co.temp_dir) < 0)
                            mFile.LocalFilePath = "";
                    }
                    if (File.Exists(mFile.LocalFilePath))
                    {
                        File.Copy(mFile.LocalFilePath, sfd.FileName, true);
                        // The short pause follows the copy and comes before the protection change
                        // opens the copied file.
                        Thread.Sleep(200);
                        m_CreateDebugLogTxt("更改附件状态=" + sfd.FileName, true);
                        //修改保护状态
                        if ((mFile.Type.ToLower().Equals(".doc") || mFile.Type.ToLower().Equals(".docx") || mFile.Type.ToLower().Equals(".wps"))
                            && co.DownloadType != "0")
                        {
                            ChangeProtectStatu(sfd.FileName, co.DownloadType,co);
                        }
                        else if ((mFile.Type.ToLower().Equals(".xls") || mFile.Type.ToLower().Equals(".xlsx") || mFile.Type.ToLower().Equals(".et"))
                           && co.DownloadType != "0")
                        {
                            ChangeExcelProtectStatu(sfd.FileName, co.DownloadType,co);
                        }
                        // The reply joins the attachment's name and the chosen full path with
                        // "&&", the same format SaveFileFinished uses after a download.
                        string filename = mFile.FileName + "&&" + sfd.FileName;
                        closeSaveFileProcess(filename, co);
                    }
                    else
                    {
                        // No usable cached copy exists, so the file is downloaded into temp_dir
                        // under its own name. TargetFilePath tells the downloader where the user
                        // wants it, and SaveFileFinished sends the reply once the download
                        // completes.
                        FileInfo fi = new FileInfo(co.temp_dir + "\\" + mFile.FileName);
                        FileStream fs = new FileStream(fi.FullName, FileMode.Create); //创建当前附件文件
                        HttpDownloadFile download = new HttpDownloadFile(url, fs, co);
                        download.downloadtype = co.DownloadType;
                        download.LocalFilePath = fi.FullName;
                        download.TargetFilePath = new FileInfo(sfd.FileName).FullName;//保存到本地的路径
                        download.downloadfileinfo = mFile;
                        download.DownloadComplete += new EventHandler(SaveFileFinished);
                        download.StartDownload(co.Cookie);
                    }
                }
                else
                {
                    // If the user cancels, the page is told to close its dialog instead of getting
                    // a file callback.
                    string _json = "closeDiv()";
                    if (co.sslsession != null)
                        co.sslsession.SendResponseAsync(co.Response.MakeGetResponse(_json));
                    else if (co.httpsession != null)
                        co.httpsession.SendResponseAsync(co.Response.MakeGetResponse(_json));
                }
            }
            catch (Exception ex)
            {
                getError(ex);
            }
        }

        //下载附件完成
        private static void SaveFileFinished(Object sender, EventArgs e)
        {
            // The sender is the HttpDownloadFile that SaveFileToLocal created; it carries the file
            // info, the target path and the ControlObject whose session gets the reply.
            HttpDownloadFile download = (HttpDownloadFile)sender;
            string filename = download.downloadfileinfo.FileName;
            filename = filename + "&&" + download.TargetFilePath;
            closeSaveFileProcess(filename, download.co);
        }

        public static void closeSaveFileProcess(string filename, ControlObject co)
        {
            // Backslashes are doubled so a Windows path such as C:\a\b.doc stays intact once it is
            // embedded in the JSON text.
            filename = filename.Replace("\\", "\\\\");
            string _json = JsonHepler.StrinToJson(filename, "fileinfo");

            // The payload becomes Callback(json). Round-tripping it through Encoding.Default keeps
            // only what that encoding can represent, so unmappable characters come back
            // substituted.
            var bytes = System.Text.Encoding.Default.GetBytes(co.Callback + "(" + _json + ")");
            _json = System.Text.Encoding.Default.GetString(bytes, 0, bytes.Length);
            // The SSL session is preferred over the HTTP session; if neither is set, no reply is
            // sent.
            if (co.sslsession != null)
                co.sslsession.SendResponseAsync(co.Response.MakeGetResponse(_json));
            else if (co.httpsession != null)
                co.httpsession.SendResponseAsync(co.Response.MakeGetResponse(_json));
        }

        /// <summary>
        /// Returns the text of the first element named tag anywhere in datrow, or "" when the tag
        /// is missing or reading fails, for example on malformed XML or an element that has child
        /// elements.
        /// </summary>
        private static string parseValueXml(string datrow, string tag)
        {
            try
            {
                TextReader reader = new StringReader(datrow);
                XmlReaderSettings rs = new XmlReaderSettings();
                rs.DtdProcessing = DtdProcessing.Parse;
                // With no resolver, external references found while parsing the DTD are not
                // fetched.
                rs.XmlResolver = null;
                using (XmlReader xmlReader = XmlReader.Create(reader, rs))
                {
                    if (xmlReader.ReadToFollowing(tag))
                        return xmlReader.ReadElementContentAsString();
                    reader.Dispose();
                    return "";
                }
            }
            catch (Exception)
            {
                return "";
            }
        }


        //解析附件信息
        public static void LoadFileInfo(string fileinfo, ref ControlObject co)
        {
            try
            {
                if (!String.IsNullOrEmpty(fileinfo))
                {
                    string FileInfoXML = string.Empty;
                    // The input is split on "!>"; parts[1] holds the file XML followed by a
                    // trailing tail whose length depends on parts[0]. When parts[0] has 3
                    // characters, 4 characters are cut; otherwise 5 are cut. A string with fewer
                    // than two parts throws here and goes to getError.
                    string[] parts = fileinfo.Split(new string[] { "!>" }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts[0].Length == 3)
                        FileInfoXML = parts[1].Remove(parts[1].Length - 4);
                    else
                        FileInfoXML = parts[1].Remove(parts[1].Length - 5);//可能有不一样长度，取决于附件文档的maindocunid是几位
                    // The prolog plus "<root>" is exactly 46 characters, so the Substring below
                    // reads MainDocUnid from the first MainDocUnidLength characters inside root.
                    FileInfoXML = "<?xml version=\"1.0\" encoding=\"gb2312\" ?><root>" + FileInfoXML + "</root>";
                    // File names and server URLs are wrapped in CDATA so characters like & or < in
                    // them do not break the XML parse.
                    FileInfoXML = FileInfoXML.Replace("<file_name>", "<file_name><![CDATA[");
                    FileInfoXML = FileInfoXML.Replace("</file_name>", "]]></file_name>");
                    FileInfoXML = FileInfoXML.Replace("<FileServerUrl>", "<FileServerUrl><![CDATA[");
                    FileInfoXML = FileInfoXML.Replace("</FileServerUrl>", "]]></FileServerUrl>");

                    IndiFileInfo mFileInfo = new IndiFileInfo();
                    mFileInfo.MainDocUnid = FileInfoXML.Substring(46, MainDocUnidLength);
                    mFileInfo.Unid = parseValueXml(FileInfoXML, IndiFileInfo.gc_STRFILEINFOTAG_UNID);
                    mFileInfo.OldUnid = parseValueXml(FileInfoXML, IndiFileInfo.gc_STRFILEINFOTAG_OLDUNID);
                    mFileInfo.FileName = System.Web.HttpUtility.HtmlDecode(parseValueXml(FileInfoXML, IndiFileInfo.gc_STRFILEINFOTAG_NAME));
                    // Size is required: a missing or non-numeric value throws, and the whole entry
                    // is dropped through the outer catch.
                    mFileInfo.Size = Int32.Parse(parseValueXml(FileInfoXML, IndiFileInfo.gc_STRFILEINFOTAG_SIZE));
                    // Full-width colons are turned into ASCII colons so date strings like 10：30：00
                    // can be parsed.
                    string ct = parseValueXml(FileInfoXML, IndiFileInfo.gc_STRFILEINFOTAG_CREATE).Replace("：", ":");
                    if (!string.IsNullOrEmpty(ct))
                        mFileInfo.CreateTime = Convert.ToDateTime(ct);
                    //增加fileserverurl字段属性
                    string fileserverurl = parseValueXml(FileInfoXML, IndiFileInfo.gc_STRFILEACTION_FILESERVERURL);
                    // Taken together with the two checks below, a non-empty URL without "http"
                    // gets base_host prepended (e.g. "/fs/a" becomes base_host + "/fs/a"), a full
                    // URL is kept as given, and an empty one ends up as "".
                    mFileInfo.FileServerUrl = !string.IsNullOrEmpty(fileserverurl) ? fileserverurl : (co.base_host + fileserverurl);
                    if (!mFileInfo.FileServerUrl.Contains("http"))
                    {
                        mFileInfo.FileServerUrl = co.base_host + fileserverurl;
                    }
                    if (string.IsNullOrEmpty(fileserverurl))
                    {
                        mFileInfo.FileServerUrl = "";
                    }
                    mFileInfo.FileType = parseValueXml(FileInfoXML, IndiFileInfo.gc_STRFILEACTION_FILETYPE);
                    mFileInfo.CusAttributes = parseValueXml(FileInfoXML, IndiFileInfo.gc_STRFILEINFOTAG_CUSATTRI);
                    string ed = parseValueXml(FileInfoXML, IndiFileInfo.gc_STRFILEINFOTAG_UPDATE).Replace("：", ":");
                    if (!string.IsNullOrEmpty(ed))
                        mFileInfo.UpdateTime = DateTime.Parse(Convert.ToDateTime(ed).ToString("yyyy-M-dd HH:mm:ss"));

                    //增加文件创建和修改时间(为了文件下载之后 更改文件属性)
                    string ft = parseValueXml(FileInfoXML, IndiFileInfo.gc_STRFILEINFOTAG_LOCALCREATE).Replace("：", ":");
                    if (!string.IsNullOrEmpty(ft))
                        mFileInfo.FileCreateTime = Convert.ToDateTime(ft).ToString("yyyy-M-dd HH:mm:ss");
                    else
                        mFileInfo.FileCreateTime = "";
                    string fe = parseValueXml(FileInfoXML, IndiFileInfo.gc_STRFILEINFOTAG_LOCALUPDATE).Replace("：", ":");
                    if (!string.IsNullOrEmpty(fe))
                        mFileInfo.FileUpdateTime = Convert.ToDateTime(fe).ToString("yyyy-M-dd HH:mm:ss");
                    else
                        mFileInfo.FileUpdateTime = "";

                    string em = parseValueXml(FileInfoXML, IndiFileInfo.gc_STRFILEINFOTAG_EDITMODEL);
                    if (!string.IsNullOrEmpty(em))
                        mFileInfo.EditModel = int.Parse(em);
                    else
                        mFileInfo.EditModel = 0;
                    string uid = parseValueXml(FileInfoXML, IndiFileInfo.gc_STRFILEINFOTAG_LOCKUSER);
                    // Missing values fall back to fixed defaults: "0" for LockUser, 0 for
                    // EditModel and CatNum, false for IsGaizhang, and the literal text for
                    // CreateInfo and UpdateInfo.
                    if (!string.IsNullOrEmpty(uid))
                        mFileInfo.LockUser = uid;
                    else
                        mFileInfo.LockUser = "0";
                    string ci = parseValueXml(FileInfoXML, IndiFileInfo.gc_STRFILEINFOTAG_CREATEINFO);
                    if (!string.IsNullOrEmpty(ci))
                        mFileInfo.CreateInfo = ci;
                    else
                        mFileInfo.CreateInfo = "迁移文件";
                    string ui = parseValueXml(FileInfoXML, IndiFileInfo.gc_STRFILEINFOTAG_UPDATEINFO);
                    if (!string.IsNullOrEmpty(ui))
                        mFileInfo.UpdateInfo = ui;
                    else
                        mFileInfo.UpdateInfo = "迁移文件";
                    string cn = parseValueXml(FileInfoXML, IndiFileInfo.gc_STRFILEINFOTAG_CATNUM);
                    if (!string.IsNullOrEmpty(cn))
                        mFileInfo.CatNum = int.Parse(cn);
                    else
                        mFileInfo.CatNum = 0;
                    string gz = parseValueXml(FileInfoXML, IndiFileInfo.gc_STRFILEINFOTAG_ISGAIZHANG);
                    if (!string.IsNullOrEmpty(gz))
                        mFileInfo.IsGaizhang = Convert.ToBoolean(gz);
                    else
                        mFileInfo.IsGaizhang = false;

                    string tinfo = parseValueXml(FileInfoXML, IndiFileInfo.gc_STRFILEINFOTAG_TAODAINFO);
                    if (!string.IsNullOrEmpty(tinfo))
                        mFileInfo.TaodaInfo = tinfo;
                    else
                        mFileInfo.TaodaInfo = "";

                    string ext = parseValueXml(FileInfoXML, IndiFileInfo.gc_STRFILEINFOTAG_EXT);
                    if (!string.IsNullOrEmpty(ext))
                        mFileInfo.Ext = ext;
                    else
                        mFileInfo.Ext = "";

                    // Type is taken from the file name's extension, including the dot, and
                    // SaveFileToLocal uses it for the URL, the dialog filter and the protection
                    // choice.
                    mFileInfo.Type = Path.GetExtension(mFileInfo.FileName);
                    mFileInfo.DocUnid = parseValueXml(FileInfoXML, IndiFileInfo.gc_STRFILEINFOTAG_DOCID);
                    mFileInfo.Completed = 1;
                    mFileInfo.doAdd = false;

                    mFileInfo.ReadUrl = co.ReadUrl;
                    mFileInfo.UploadUrl = co.UploadUrl;
                    mFileInfo.Callback = co.Callback;
                    mFileInfo.UserName = co.UserName;

                    // Printing and save-as are allowed when the parameter is absent; otherwise the
                    // value must parse as a boolean or the entry is dropped.
                    mFileInfo.AllowPrint = (string.IsNullOrEmpty(param["AllowPrint"]) || Convert.ToBoolean(param["AllowPrint"]));
                    mFileInfo.AllowSaveAs = (string.IsNullOrEmpty(param["AllowSaveAs"]) || Convert.ToBoolean(param["AllowSaveAs"]));
                    CreateReadDocUnidUrl(ref mFileInfo,co);


                    // Only CatNum values -3 and -4 turn off online editing.
                    if (mFileInfo.CatNum == -3 || mFileInfo.CatNum == -4)
                    {
                        mFileInfo.AllowOnlineEdit = false;
                    }
                    else
                        mFileInfo.AllowOnlineEdit = true;

                    try
                    {
                        bool doAdd = true;
                        // Merges with an existing entry instead of adding a duplicate. A
                        // current-unid match may re-key that entry to DocUnid, saving the old unid
                        // in OldUnid, and copies TaodaInfo and IsGaizhang. A match on the saved
                        // OldUnid copies just those two fields.
                        foreach (IndiFileInfo existing in co._files)
                        {
                            if (existing.Unid.Equals(mFileInfo.Unid))
                            {
                                // Re-keying happens only when DocUnid is non-empty, does not
                                // contain the fixed placeholder literal, and is shorter than 15
                                // characters.
                                if (!string.IsNullOrEmpty(mFileInfo.DocUnid) && mFileInfo.DocUnid.IndexOf(@"XXXXXXXXXXXXX") < 0 && mFileInfo.DocUnid.Length < 15)
                                {
                                    existing.OldUnid = existing.Unid;
                                    existing.Unid = mFileInfo.DocUnid;
                                }

                                existing.TaodaInfo = mFileInfo.TaodaInfo;
                                existing.IsGaizhang = mFileInfo.IsGaizhang;

                                doAdd = false;
                                break;
                            }
                            else
                            {
                                if (!string.IsNullOrEmpty(existing.OldUnid))
                                {
                                    if (existing.OldUnid.Equals(mFileInfo.Unid))
                                    {
                                        existing.TaodaInfo = mFileInfo.TaodaInfo;
                                        existing.IsGaizhang = mFileInfo.IsGaizhang;
                                        doAdd = false;
                                        break;
                                    }
                                }
                            }
                        }
                        // Only a file matching neither a current nor a saved old unid is added to
                        // the collection.
                        if (doAdd)
                        {
                            m_CreateDebugLogTxt("添加附件＝" + mFileInfo.FileName, true);
                            co._files.Add(mFileInfo);
                        }
                    }
                    catch (Exception ex)
                    {
                        m_CreateDebugLogTxt("添加附件异常message=" + ex.Message + ex.StackTrace, true);
                    }
                }

            }
            catch (Exception ex)
            {
                getError(ex);
            }
        }


        /// <summary>
        /// Splits url at the first '?'. A null url throws, "" gives an empty base and no pairs, and
        /// a url ending in '?' gives a base with no pairs.
        /// </summary>
        public static void ParseUrl(string url, out string baseUrl, out NameValueCollection nvc)
        {
            if (url == null)
                throw new ArgumentNullException("url");

            nvc = new NameValueCollection();
            baseUrl = "";
            if (url == "")
                return;

            int questionMarkIndex = url.IndexOf('?');

            if (questionMarkIndex == -1)
            {
                baseUrl = url;
            }
            else
            {
                baseUrl = url.Substring(0, questionMarkIndex);
                if (questionMarkIndex == url.Length - 1)
                    return;
                string ps = url.Substring(questionMarkIndex + 1);

                // 开始分析参数对    
                Regex re = new Regex(@"(^|&)?(\w+)=([^&]+)(&|$)?", RegexOptions.Compiled);
                MatchCollection mc = re.Matches(ps);

                foreach (Match m in mc)
                {
                    // Names are lower-cased and values URL-decoded: "p?Open=1&Name=a%20b" gives
                    // open=1 and name="a b". A name that repeats is added again and is not
                    // overwritten.
                    nvc.Add(m.Result("$2").ToLower(), System.Web.HttpUtility.UrlDecode(m.Result("$3")));
                }
            }
        }

    }
}
