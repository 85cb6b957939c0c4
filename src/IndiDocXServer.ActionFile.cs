/*
 * Prepares and starts document actions for a request object. It first checks that the local copy
 * of the target file is not locked. It then queues HTTP downloads for the main file and for any
 * page-number, header, watermark, field and template resources. Finally it either opens the file
 * at once or waits for the download collection's AllFilesFinished event. The ControlObject is the
 * shared state: ActionFile writes savepath, savepathtemplate and the _downloadfiles list, and the
 * finish handler reads them back by list index, so the order in which downloads are added matters.
 * Compare and merge requests follow the same queue-then-handle pattern through SettingsDocuments
 * and _downloadfiles_CompareFinished, and two helpers append timestamped lines to daily log files
 * under C:\temp.
 */
using NetCoreServer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Net;
using System.Diagnostics;
using System.Xml.Serialization;
using System.IO;
using iTextSharp.text.pdf;
using iTextSharp.text;
using Microsoft.Win32;  //for reading/writing to the registry
using Renci.SshNet;
using System.Web;
using Newtonsoft.Json;
using System.Diagnostics.Eventing.Reader;
using System.Diagnostics.Contracts;
using System.Linq.Expressions;
using System.Reflection.Emit;
using Newtonsoft.Json.Linq;

using System.Media;


namespace SelreTo
{
    public partial class IndiDocXServer 
    {
        /// <summary>
        /// 校验文档
        /// </summary>
        /// <param name="co"></param>
        /// <returns></returns>
        public static bool CheckFile(ControlObject co)
        {
            // fp stays empty when neither fileunid nor fname yields a path, and the check then
            // passes without touching any file.
            string fp = "";
            bool bOK = true;
            if (!string.IsNullOrEmpty(co.fileoperation["fileunid"]))
            {
                IndiFileInfo mfile = co._files.getFileByUnid(co.fileoperation["fileunid"]);
                if (mfile != null)
                {
                    fp = co.temp_dir + "\\" + mfile.FileName;
                }
            }

            // When fname is set it overrides the path derived from fileunid, so the source
            // document is checked instead of the attachment.
            if (!string.IsNullOrEmpty(co.fileoperation["fname"]))
            {
                //如果是进行转换的，校验原有文档
                fp = co.temp_dir + "\\" + co.fileoperation["fname"];
            }
            // A path whose file does not exist yet is not checked, because it will be created by
            // the download; in that case the method returns true.
            if (!String.IsNullOrEmpty(fp) && System.IO.File.Exists(fp))
            {
                // FileState.CheckFileCanOpen decides whether the file is free. If it is not, the
                // user sees a message box on the foreground window and the browser callback is
                // told that the open failed.
                if (!FileState.CheckFileCanOpen(fp))
                {
                    System.Windows.Forms.MessageBox.Show(ForegroundWindow.Instance, "当前操作文档已经打开，请您关闭当前文档后再试！");
                    string sr = JsonHepler.StrinToJson("当前操作文档已经打开，请您关闭当前文档后再试！", "ServerMessage");
                    string txt = "slCtl.Content.Control._OpenFileCompleted(" + sr + ")";

                    // A bulk-post callback gets a plain ErrorOccurred call instead of the
                    // open-completed call that carries the message text.
                    if (co.Callback.Contains("slCtl.Content.Files.AllFilePost"))
                        txt = "slCtl.Content.Files.ErrorOccurred()";
                    // The reply goes over whichever session exists, with the TLS session taken
                    // first. If neither session is set, no reply is sent, but the method still
                    // returns false.
                    if (!(co.sslsession == null))
                        co.sslsession.SendResponseAsync(co.Response.MakeGetResponse(txt));
                    else if (!(co.httpsession == null))
                        co.httpsession.SendResponseAsync(co.Response.MakeGetResponse(txt));
                    bOK = false;
                }
            }
            return bOK;
        }

        /// <summary>
        /// Runs the action named by co.ActionType. It returns early if CheckFile reports a lock,
        /// queues every resource not already in co.temp_dir, and starts the batch if anything was
        /// queued. It opens the file directly only when the attachment was already local and the
        /// action type is not 2, 3 or 4. Any exception is passed to getError.
        /// </summary>
        public static void ActionFile(ControlObject co)
        {
            try
            {
                
                // bNeedOpen becomes true only when the fileunid attachment is already on disk, and
                // a fileurl download sets it back to false. bNeedOpenTemp is true for action types
                // that fetch no template.
                bool bNeedOpen = false;
                bool bNeedOpenTemp = false;
                string url = null;

                if (!CheckFile(co))
                {
                    return;
                }

                if (!string.IsNullOrEmpty(co.fileoperation["fileunid"]))
                {
                    //存储位置/库名/API版本/文档UNID/固定词/附件键值/附件ID号/文件名后缀
                    IndiFileInfo mfile = co._files.getFileByUnid(co.fileoperation["fileunid"]);
                    // CatNum -3 and -4 force the status entry to "1" before anything is opened.
                    if (mfile.CatNum == -3 || mfile.CatNum == -4) //markword
                        co.fileoperation["status"] = "1";
                    // The attachment is recorded as the current file in edit mode, and its local
                    // path is fixed before any download, so later steps find it at co.savepath.
                    mfile.addoredit = "edit";
                    co.savepath = co.temp_dir + "\\" + mfile.FileName;
                    mfile.LocalFilePath = co.savepath;
                    co.MyFileInfo = mfile;
                    // The download happens only when no local copy exists. A non-empty
                    // FileServerUrl wins over the URL built from base_host, DbPath, the document
                    // UNID, the attachment UNID and its type suffix.
                    if (!System.IO.File.Exists(co.savepath))
                    {
                        //文件存储位置/库名/API版本/文档UNID/$FILE/附件键值/附件ID号+文件名后缀
                        url = string.IsNullOrEmpty(mfile.FileServerUrl) ? co.base_host + "/" + co.DbPath + "/0/" + mfile.DocUnid + "/$file/" + mfile.Unid + mfile.Type : mfile.FileServerUrl;
                        m_CreateTimeLogTxt("下载附件的地址为＝" + url, true);
                        // File.Create creates or truncates the target now, and the downloader
                        // fills the stream later. The file therefore exists, empty, before the
                        // download completes, and later Exists checks must allow for that.
                        System.IO.Stream output = System.IO.File.Create(co.savepath);
                        HttpDownloadFile hdf = new HttpDownloadFile(url, output,co);
                        hdf.SavePath = co.savepath;
                        hdf.co = co;
                        // As the first entry added, this download is read back as index 0 by the
                        // finish handler.
                        co._downloadfiles.Add(hdf);
                        bNeedOpen = false;
                    }
                    else
                        bNeedOpen = true;
                }
                //markword
                if (!string.IsNullOrEmpty(param["NeedSaveMark"]))
                {
                    // Convert.ToBoolean accepts only true/false text, in any case. Any other value
                    // throws and ends in getError.
                    co.NeedSaveMark = Convert.ToBoolean(param["NeedSaveMark"]);
                }
                else
                {
                    co.NeedSaveMark = false;
                }
                if (!string.IsNullOrEmpty(param["PageNumUrl"]))
                {
                    string pageNumUrl = string.Empty;
                    if (param["PageNumUrl"].IndexOf("http://") != -1 || param["PageNumUrl"].IndexOf("https://") != -1)
                        pageNumUrl = param["PageNumUrl"];
                    else
                        pageNumUrl = co.base_host + param["PageNumUrl"];
                    string pageFileName = string.Empty;
                    // Without GRCUploadUrl the local name is the last URL segment. With it, the
                    // code takes the text after the first "fileName" token, drops its first
                    // character and keeps the last path segment, so "...?fileName=a/b.png" gives
                    // "b.png". A URL without that token throws IndexOutOfRangeException, which the
                    // outer catch passes to getError.
                    if (string.IsNullOrEmpty(co.GRCUploadUrl))
                        pageFileName = System.IO.Path.GetFileName(pageNumUrl);
                    else
                    {
                        //onlyoffice 取得表单文件名应为p1606191541333757
                        pageFileName = pageNumUrl.Split((new string[] { "fileName" }), StringSplitOptions.RemoveEmptyEntries)[1];
                        pageFileName = System.IO.Path.GetFileName(pageFileName.Substring(1, pageFileName.Length - 1));
                    }
                    co.pagepicpath = co.temp_dir + "\\" + pageFileName;
                    // An image already in temp_dir is reused, and only a missing one is queued.
                    if (!System.IO.File.Exists(co.pagepicpath))
                    {
                        System.IO.Stream output = System.IO.File.Create(co.pagepicpath);
                        HttpDownloadFile hdf = new HttpDownloadFile(pageNumUrl, output,co);
                        hdf.SavePath = co.pagepicpath;
                        hdf.co = co;
                        co._downloadfiles.Add(hdf);
                    }
                }
                else
                {
                    co.pagepicpath = "";
                }
                // The header image URL follows the same absolute/relative and file-name rules as
                // the page-number image.
                if (!string.IsNullOrEmpty(param["PageHeaderUrl"]))
                {
                    string pageHeaderUrl = string.Empty;
                    if (param["PageHeaderUrl"].IndexOf("http://") != -1 || param["PageHeaderUrl"].IndexOf("https://") != -1)
                        pageHeaderUrl = param["PageHeaderUrl"];
                    else
                        pageHeaderUrl = co.base_host + param["PageHeaderUrl"];
                    string pageFileName = string.Empty;
                    if (string.IsNullOrEmpty(co.GRCUploadUrl))
                        pageFileName = System.IO.Path.GetFileName(pageHeaderUrl);
                    else
                    {
                        //onlyoffice 取得表单文件名应为p1606191541333757
                        pageFileName = pageHeaderUrl.Split((new string[] { "fileName" }), StringSplitOptions.RemoveEmptyEntries)[1];
                        pageFileName = System.IO.Path.GetFileName(pageFileName.Substring(1, pageFileName.Length - 1));
                    }
                    co.pageheaderpath = co.temp_dir + "\\" + pageFileName;
                    if (!System.IO.File.Exists(co.pageheaderpath))
                    {
                        System.IO.Stream output = System.IO.File.Create(co.pageheaderpath);
                        HttpDownloadFile hdf = new HttpDownloadFile(pageHeaderUrl, output,co);
                        hdf.SavePath = co.pageheaderpath;
                        hdf.co = co;
                        co._downloadfiles.Add(hdf);
                    }
                }
                else
                {
                    co.pageheaderpath = "";
                }
                // PageHeader and PageHeaderSpace are copied as raw strings, and a missing value
                // becomes an empty string.
                if (!string.IsNullOrEmpty(param["PageHeader"]))
                {
                    co.pageheader = param["PageHeader"];
                }
                else
                {
                    co.pageheader = "";
                }
                if (!string.IsNullOrEmpty(param["PageHeaderSpace"]))
                {
                    co.headerspace = param["PageHeaderSpace"];
                }
                else
                {
                    co.headerspace = "";
                }
                // The watermark image is resolved and cached in temp_dir the same way as the page
                // images.
                if (!string.IsNullOrEmpty(param["WaterMarkUrl"]))
                {
                    string watermarkUrl = string.Empty;
                    if (param["WaterMarkUrl"].IndexOf("http://") != -1 || param["WaterMarkUrl"].IndexOf("https://") != -1)
                        watermarkUrl = param["WaterMarkUrl"];
                    else
                        watermarkUrl = co.base_host + param["WaterMarkUrl"];
                    string watermarkFileName = string.Empty;
                    if (string.IsNullOrEmpty(co.GRCUploadUrl))
                        watermarkFileName = System.IO.Path.GetFileName(watermarkUrl);
                    else
                    {
                        //onlyoffice 取得表单文件名应为p1606191541333757
                        watermarkFileName = watermarkUrl.Split((new string[] { "fileName" }), StringSplitOptions.RemoveEmptyEntries)[1];
                        watermarkFileName = System.IO.Path.GetFileName(watermarkFileName.Substring(1, watermarkFileName.Length - 1));
                    }
                    co.watermarkpath = co.temp_dir + "\\" + watermarkFileName;
                    if (!System.IO.File.Exists(co.watermarkpath))
                    {
                        System.IO.Stream output = System.IO.File.Create(co.watermarkpath);
                        HttpDownloadFile hdf = new HttpDownloadFile(watermarkUrl, output,co);
                        hdf.SavePath = co.watermarkpath;
                        hdf.co = co;
                        co._downloadfiles.Add(hdf);
                    }
                }
                else
                {
                    co.watermarkpath = "";
                }
                // An explicit fileurl replaces co.savepath and is downloaded every time, because
                // File.Create overwrites any existing copy. bNeedOpen becomes false, so the file
                // is opened from the finish handler instead of directly.
                if (!String.IsNullOrEmpty(co.fileoperation["fileurl"]))
                {
                    if (co.fileoperation["fileurl"].IndexOf("http://") != -1 || co.fileoperation["fileurl"].IndexOf("https://") != -1)
                        url = co.fileoperation["fileurl"];
                    else
                        url = co.base_host + co.fileoperation["fileurl"];
                    string fileName = string.Empty;
                    if (string.IsNullOrEmpty(co.GRCUploadUrl))
                        fileName = System.IO.Path.GetFileName(url);
                    else
                    {
                        //onlyoffice 取得表单文件名应为p1606191541333757
                        fileName = url.Split((new string[] { "fileName" }), StringSplitOptions.RemoveEmptyEntries)[1];
                        fileName = System.IO.Path.GetFileName(fileName.Substring(1, fileName.Length - 1));
                    }
                    co.savepath = co.temp_dir + "\\" + fileName;
                    System.IO.Stream output = System.IO.File.Create(co.savepath);
                    HttpDownloadFile hdf = new HttpDownloadFile(url, output,co);
                    hdf.SavePath = co.savepath;
                    hdf.co = co;
                    co._downloadfiles.Add(hdf);
                    bNeedOpen = false;
                }

                //额外要下载的准备文件
                if (co.ActionType == 8)
                {
                    // When both picvalues and fieldvalues are present, the second getFieldValue
                    // call replaces the first result instead of merging with it.
                    co.myvaluestaoda = new System.Collections.Generic.Dictionary<string, FieldValue>();
                    //获取图片形式的值
                    if (!string.IsNullOrEmpty(co.fileoperation["picvalues"]))
                        co.myvaluestaoda = getFieldValue(co.fileoperation["picvalues"], 0, co);

                    //获取读取条形码或者二维码的值
                    if (!string.IsNullOrEmpty(co.fileoperation["fieldvalues"]))
                        co.myvaluestaoda = getFieldValue(co.fileoperation["fieldvalues"], 1, co);

                    foreach (FieldValue fv in co.myvaluestaoda.Values)
                    {
                        // Only type-0 entries whose value is not a single space are downloaded.
                        // Each value is rewritten in place to its local path, so later steps read
                        // the file rather than the URL.
                        if (fv.FieldType == 0 && fv.Value != " ")
                        {
                            string url2 = "";
                            if (fv.Value.IndexOf("http://") != -1 || fv.Value.IndexOf("https://") != -1)
                                url2 = fv.Value;
                            else
                                url2 =co.base_host + fv.Value;
                            var filename = System.IO.Path.GetFileName(url2);
                            var savepath2 = co.temp_dir + "\\" + filename;
                            fv.Value = savepath2;
                            // This download uses the path-based constructor with false instead of
                            // a pre-opened stream.
                            HttpDownloadFile hdf = new HttpDownloadFile(url2, savepath2,false);
                            hdf.SavePath = savepath2;
                            hdf.co = co;
                            co._downloadfiles.Add(hdf);
                        }
                    }
                }

                //套打及文件转换时需下载模板用于套打和转换png
                if (co.ActionType == 2 || co.ActionType == 3 || co.ActionType == 4)
                {
                    try
                    {
                        //新配置的时候，这里已经建立了一个空文档文件，此处的判断已经无效，所以需要特殊处理
                        //加入判断，如果文件存在，且文件大小为0时，不需要关闭
                        if (System.IO.File.Exists(co.savepath))
                        {
                            // For a non-empty file, OpenRead throws when another process holds the
                            // file without read sharing, which sends control to the catch below.
                            // An empty file skips this probe.
                            System.IO.FileInfo fi = new System.IO.FileInfo(co.savepath);
                            if (fi.Length > 0)
                            {
                                System.IO.Stream f = fi.OpenRead();
                                if (f.CanWrite)
                                {
                                    f.Close();
                                }
                                else
                                {
                                    f.Close();
                                }
                            }
                        }
                        // A relative model_url is prefixed with base_host, and the result is
                        // stored back on co.
                        if (co.model_url.IndexOf("http://") == -1 && co.model_url.IndexOf("https://") == -1)
                            co.model_url =co.base_host + co.model_url;

                        m_CreateTimeLogTxt("模板或印章地址为＝" + co.model_url, true);
                        string fileName = string.Empty;
                        if (string.IsNullOrEmpty(co.GRCUploadUrl))
                            fileName = System.IO.Path.GetFileName(co.model_url);
                        else
                        {
                            //onlyoffice 取得表单文件名应为p1606191541333757
                            fileName = co.model_url.Split((new string[] { "fileName" }), StringSplitOptions.RemoveEmptyEntries)[1];
                            fileName = System.IO.Path.GetFileName(fileName.Substring(1, fileName.Length - 1));
                        }
                        var savepath1 = co.temp_dir + "\\" + fileName;
                        // File.Create overwrites any earlier template copy, so the template is
                        // fetched on every run.
                        System.IO.Stream output = System.IO.File.Create(savepath1);
                        HttpDownloadFile hdf = new HttpDownloadFile(co.model_url, output,co);
                        hdf.SavePath = savepath1;
                        hdf.co = co;
                        co._downloadfiles.Add(hdf);
                    }
                    catch
                    {   //套打时，如果套打模板或印章未研制，提示并直接退出
                        // Any failure in this block, including a locked document, goes to
                        // closeSeletProcess with the current file name and returns before the
                        // batch is started.
                        closeSeletProcess(co, "WJYJDK", co.MyFileInfo.FileName);
                        return;
                    }
                }
                else
                    bNeedOpenTemp = true;
                // The handler is subscribed before StartDownload, so completion cannot be raised
                // before it is attached; the handler unsubscribes itself when it runs.
                if (co._downloadfiles.Count > 0)
                {
                    co._downloadfiles.AllFilesFinished += _downloadTempFilesFinished;
                    co._downloadfiles.StartDownload(co.Cookie);
                }
                // Direct open happens only for an attachment already on disk and an action with no
                // template step. The read probe throws on a locked file, which leads to
                // closeSeletProcess.
                if (bNeedOpen && bNeedOpenTemp)
                {
                    try
                    {
                        //增加文档打开状态判断，避免文档已经打开后的错误
                        System.IO.FileInfo fi = new System.IO.FileInfo(co.savepath);
                        System.IO.Stream f = fi.OpenRead();
                        if (f.CanWrite)
                        {
                            f.Close();
                            ExecuteOpenFile(co, co.ActionType);
                        }
                        else
                        {
                            f.Close();
                            ExecuteOpenFile(co, co.ActionType);
                            return;
                        }
                    }
                    catch
                    {
                        closeSeletProcess(co, "WJYJDK", co.MyFileInfo.FileName);
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                getError(e);
            }
        }
        //当需要从远程打开本地文件时（套打或另存为），查看当前文档是否已经打开，此方法只完成套打逻辑的实现，另存为已经在DownloadCollection.DownloadCompleted 完成
        private static void _downloadTempFilesFinished(object sender, EventArgs e)
        {
            // The sender is the request's DownloadCollection, and its co link gives back the state
            // that ActionFile set up.
            DownloadCollection dlc = (DownloadCollection)sender;
            if (dlc.co != null && dlc.co._downloadfiles.Count > 0)
            {
                m_CreateTimeLogTxt("附件下载完成，开始处理附件", true);
                string originalsavepath = "";
                // Paths are chosen by index: entry 0 is the first queued download and entry 1 the
                // second. For example, action 2 with the attachment already local and only a
                // template queued leaves one entry, so savepathtemplate becomes entry 0 and
                // savepath keeps the local attachment.
                if (!string.IsNullOrEmpty(dlc.co.savepath))
                {
                    originalsavepath = dlc.co.savepath;
                    if (System.IO.File.Exists(dlc.co.savepath) && dlc.co._downloadfiles.Count > 1)
                    {
                        dlc.co.savepathtemplate = dlc.co._downloadfiles[1].SavePath;
                    }
                    else if (!System.IO.File.Exists(dlc.co.savepath) && dlc.co._downloadfiles.Count > 1)
                    {
                        dlc.co.savepathtemplate = dlc.co._downloadfiles[1].SavePath;
                        dlc.co.savepath = dlc.co._downloadfiles[0].SavePath;
                    }
                    else
                    {
                        //5: 做为关联附件打开
                        dlc.co.savepathtemplate = dlc.co._downloadfiles[0].SavePath;
                        if (!(dlc.co.ActionType == 2))
                            dlc.co.savepath = dlc.co._downloadfiles[0].SavePath;
                    }
                }
                else
                    dlc.co.savepath = dlc.co._downloadfiles[0].SavePath;
                // This repeats the index-1 template choice whatever branch ran above, so with two
                // or more entries entry 1 is set as the template here.
                if (dlc.co._downloadfiles.Count > 1)
                    dlc.co.savepathtemplate = dlc.co._downloadfiles[1].SavePath;
                // Action 8 overrides the template choice with entry 0.
                if (dlc.co.ActionType == 8)
                {
                    dlc.co.savepathtemplate = dlc.co._downloadfiles[0].SavePath;
                }
                // Action 4 restores the savepath held when this handler started, so the action
                // opens the original file while the downloads only supply the template.
                if (dlc.co.ActionType == 4)
                {
                    dlc.co.savepath = originalsavepath;
                }
                // If the chosen main file exists it is opened. Otherwise, unless GRCUploadUrl is
                // exactly "true", the callback name followed by "()" is sent back as the response.
                if (System.IO.File.Exists(dlc.co.savepath))
                    ExecuteOpenFile(dlc.co, dlc.co.ActionType);
                else
                {
                    //onlyoffice读取都是通过文件流的
                    //如果不是如此，直接返回content已经打开成功
                    if (dlc.co.GRCUploadUrl != "true")
                    {
                        // The round trip through Encoding.Default returns the same text for
                        // characters that the system code page can represent.
                        byte[] bResponse = Encoding.Default.GetBytes(dlc.co.Callback + "()");
                        string responseCallback = Encoding.Default.GetString(bResponse, 0, bResponse.Length);
                        if (!(dlc.co.sslsession == null))
                            dlc.co.sslsession.SendResponseAsync(dlc.co.Response.MakeGetResponse(responseCallback));
                        else if (!(dlc.co.httpsession == null))
                            dlc.co.httpsession.SendResponseAsync(dlc.co.Response.MakeGetResponse(responseCallback));
                    }
                }
                // Unsubscribing stops this handler from running again when the same collection
                // finishes a later batch.
                dlc.co._downloadfiles.AllFilesFinished -= _downloadTempFilesFinished;
            }
        }

        //创建log文件夹
        public static void m_CreateTimeLogTxt(string strTimeDescription, bool SetTakeLogConfig = true)
        {
            if (SetTakeLogConfig)
            {
                string path;
                DateTime dt = DateTime.Now;
                try
                {
                    path = @"C:\temp\TimeLog";
                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }
                    path = path + "\\" + dt.ToString("yyyyMM");
                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }
                    path = path + "\\" + dt.ToString("dd") + ".txt";
                    // Append mode keeps the day's earlier entries in the same file.
                    StreamWriter sw = new StreamWriter(path, true);
                    // The time is written to ten-thousandths of a second with the UTC offset, so
                    // lines within one day's file can be told apart and ordered.
                    sw.WriteLine("时间: " + dt.ToString("HH:mm:ss.ffffzzz") + "  操作为: " + strTimeDescription);
                    sw.Close();
                }
                catch (Exception)
                {
                }
            }
        }
        //创建log文件夹
        public static void m_CreateDebugLogTxt(string strTimeDescription, bool SetTakeLogConfig = true)
        {
            string path;
            DateTime dt = DateTime.Now;
            try
            {
                path = @"C:\temp\DebugLog";
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                path = path + "\\" + dt.ToString("yyyyMM");
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                path = path + "\\" + dt.ToString("dd") + ".txt";
                StreamWriter sw = new StreamWriter(path, true);
                sw.WriteLine("时间: " + dt.ToString("HH:mm:ss.ffffzzz") + "  操作为: " + strTimeDescription);
                sw.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs SettingsDocuments with type "Compare". fname1 and fname2 are attachment UNIDs or,
        /// when no attachment matches, URLs.
        /// </summary>
        public static void CompareDoctments(string fname1,string fname2, ControlObject co)
        {
            SettingsDocuments(fname1, fname2, "Compare", co);
        }
        /// <summary>
        /// Resolves both inputs to a local path and a download URL. When both files are already
        /// local it compares or merges at once; otherwise it downloads both and defers to
        /// _downloadfiles_CompareFinished. The type string is stored in each download's Extension
        /// so the handler knows what to run, and only "Compare" and "Merge" act.
        /// </summary>
        public static void SettingsDocuments(string fname1,string fname2, string type,ControlObject co)
        {
            try
            {
                // Clearing first keeps the two entries added below at indices 0 and 1, where the
                // finish handler expects them.
                co._downloadfiles.Clear();
                //不清除会导致不会重新下载新文件
                IndiFileInfo fi1 =null;
                IndiFileInfo fi2=null;
                string fpath = string.Empty;
                string fpath1 =string.Empty;
                string fname = string.Empty;
                string fileurl = string.Empty;
                string fileurl1 = string.Empty;
                // When getFileByUnid yields null, the input string itself is treated as the URL
                // and its file name is derived by the same fileName rules as in ActionFile.
                fi1 = co._files.getFileByUnid(fname1);
                fi2 = co._files.getFileByUnid(fname2);
                if (fi1 != null)
                {
                    fpath = co.temp_dir + "\\" + fi1.FileName;
                    fileurl = string.IsNullOrEmpty(fi1.FileServerUrl) ? co.base_host + "/" + co.DbPath + "/0/" + fi1.DocUnid + "/$file/" + fi1.Unid + fi1.Type : fi1.FileServerUrl;
                }
                else
                {
                    if (string.IsNullOrEmpty(co.GRCUploadUrl))
                        fname = System.IO.Path.GetFileName(fname1);
                    else
                    {
                        //onlyoffice 取得表单文件名应为p1606191541333757
                        fname = fname1.Split((new string[] { "fileName" }), StringSplitOptions.RemoveEmptyEntries)[1];
                        fname = System.IO.Path.GetFileName(fname.Substring(1, fname.Length - 1));
                    }
                    fpath = co.temp_dir + "\\" + fname;
                    fileurl = fname1;
                }
                if (fileurl.IndexOf("http://") == -1 && fileurl.IndexOf("https://") == -1) fileurl = co.base_host + fileurl;
                if (fi2 != null)
                {
                    fpath1 = co.temp_dir + "\\" + fi2.FileName;

                    fileurl1 = string.IsNullOrEmpty(fi2.FileServerUrl) ? co.base_host + "/" + co.DbPath + "/0/" + fi2.DocUnid + "/$file/" + fi2.Unid + fi2.Type : fi2.FileServerUrl;
                }
                else
                {
                    if (string.IsNullOrEmpty(co.GRCUploadUrl))
                        fname = System.IO.Path.GetFileName(fname2);
                    else
                    {
                        //onlyoffice 取得表单文件名应为p1606191541333757
                        fname = fname2.Split((new string[] { "fileName" }), StringSplitOptions.RemoveEmptyEntries)[1];
                        fname = System.IO.Path.GetFileName(fname.Substring(1, fname.Length - 1));
                    }
                    fpath1 = co.temp_dir + "\\" + fname;
                    fileurl1 = fname2;
                }
                if (fileurl1.IndexOf("http://") == -1 && fileurl1.IndexOf("https://") == -1) fileurl1 = co.base_host + fileurl1;
                // If either file is missing, both are downloaded again. FileMode.Create truncates
                // any existing copy, so the pair always comes from the same run.
                if (!System.IO.File.Exists(fpath) || !System.IO.File.Exists(fpath1))
                {
                    System.IO.Stream output = new System.IO.FileStream(fpath, System.IO.FileMode.Create);
                    HttpDownloadFile hdf = new HttpDownloadFile(fileurl, output,co);
                    hdf.SavePath = fpath;
                    hdf.Extension = type;
                    hdf.co = co;
                    co._downloadfiles.Add(hdf);
                    System.IO.Stream output1 = new System.IO.FileStream(fpath1, System.IO.FileMode.Create);
                    HttpDownloadFile hdf1 = new HttpDownloadFile(fileurl1, output1,co);
                    hdf1.SavePath = fpath1;
                    hdf1.Extension = type;
                    hdf1.co = co;
                    co._downloadfiles.Add(hdf1);
                }
                else
                {
                    // With both files already local, the operation runs synchronously here.
                    if (type == "Compare")
                        CompareDOC(fpath, fpath1, co);
                    else if (type == "Merge")
                        MergeDOC(fpath, fpath1, co);
                }

                co._downloadfiles.AllFilesFinished += _downloadfiles_CompareFinished;
                co._downloadfiles.StartDownload(co.Cookie);

            }
            catch (Exception e)
            {
                // Errors are written to the debug log with message, stack trace, inner exception
                // and Data, and are not rethrown.
                m_CreateDebugLogTxt("比较错误=" + e.Message + e.StackTrace + e.InnerException + e.Data?.ToString(), true);
            }
        }
        /// <summary>
        /// Needs at least two entries. It reads the operation from entry 0's Extension and passes
        /// entry 0's co, so the result goes to the requesting ControlObject, then empties the list
        /// and unsubscribes.
        /// </summary>
        private static void _downloadfiles_CompareFinished(object sender, EventArgs e)
        {
            DownloadCollection dlc = (DownloadCollection)sender;
            if (dlc.co._downloadfiles.Count > 1)
            {
                string fname1 = dlc.co._downloadfiles[0].SavePath;
                string fname2 = dlc.co._downloadfiles[1].SavePath;
                string type = dlc.co._downloadfiles[0].Extension;
                if (type == "Compare")
                    CompareDOC(fname1, fname2, dlc.co._downloadfiles[0].co);
                else if (type == "Merge")
                    MergeDOC(fname1, fname2, dlc.co._downloadfiles[0].co);
                // Clearing before unsubscribing leaves the collection empty for the next
                // SettingsDocuments call, which also clears it first.
                dlc.co._downloadfiles.Clear();
                dlc.co._downloadfiles.AllFilesFinished -= _downloadfiles_CompareFinished;
            }
        }
    }
}
