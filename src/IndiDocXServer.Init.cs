/*
 * Sets up the form's static server state from the request parameter table param, and provides
 * helpers that use this state. initFTPClient decrypts the upload-server list and reads the size
 * limits. initFileinfo copies request keys into a ControlObject's fileoperation dictionary and
 * watermark settings, then calls LoadFileInfo. Other helpers read Word bookmark names, write a
 * Base64 image to a PNG file, hash a local file, build read-link URLs and exit the process during
 * a nightly window. Caught exceptions go to getError, which writes them to the debug log instead
 * of rethrowing them.
 */
using NetCoreServer;
using System;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Web;

namespace SelreTo
{
    public partial class IndiDocXServer : Form
    {
        public static string getDocLables(string filepath, ControlObject co)
        {
            // Both COM references start as null so that the catch block can tell which of them
            // were created before the failure.
            dynamic objWord = null;
            dynamic objDoc = null;
            var str = "";
            objWord = CreateWordObject(co);
            objDoc = OpenWordDocument(co.savepath, objWord);
            try
            {
                // Documents.Open loads the file at filepath into objDoc, and the bookmark names
                // are read from this document.
                objDoc = objWord.Documents.Open(filepath);
                int intCount = objDoc.Bookmarks.Count;
                // Word collections are indexed from 1, so the loop runs from 1 to Count. Every
                // name is followed by "|", so bookmarks "a" and "b" give "a|b|", and a document
                // with no bookmarks gives "".
                for (var i = 1; i <= intCount; i++)
                {
                    str += objDoc.Bookmarks[i].Name + "|";
                }
                objDoc.close(0);
                objWord.Quit(0);
            }
            catch (Exception ex)
            {
                //读取失败时不返回部分书签
                getError(ex);
                // Because the result is reset to "", a caller cannot tell a failure apart from a
                // document that has no bookmarks.
                str = "";
                if (objDoc != null)
                {
                    objDoc.close(0);
                }
                //word未能启动时CreateWordObject已提示
                if (objWord != null)
                    objWord.Quit(0);
            }
            return str;
        }

        /// <summary>
        /// Decodes the Base64 text, loads it as a bitmap and saves it in PNG format at filepath,
        /// whatever format the encoded image had. Bad Base64 or image data is logged through
        /// getError, and nothing is thrown to the caller.
        /// </summary>
        protected static void Base64StringToImage(string strbase64, string filepath)
        {
            try
            {
                byte[] arr = Convert.FromBase64String(strbase64);
                using (MemoryStream ms = new MemoryStream(arr))
                using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(ms))
                    bmp.Save(filepath, System.Drawing.Imaging.ImageFormat.Png);
            }
            catch (Exception ex)
            {
                getError(ex);
            }
        }

        //读取本地文件md5
        public static string ReadLocalFileMd5(string file)
        {
            // Stays empty when the file does not exist, so callers get "" rather than an exception
            // for a missing path.
            string fileMD5 = string.Empty;
            //获取文件
            if (System.IO.File.Exists(file))
            {
                MD5 md5er = new MD5();
                //获取文件信息
                System.IO.FileInfo fileInfo = new System.IO.FileInfo(file);
                long fileLength = fileInfo.Length;
                FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read);
                Byte[] fileContent = new Byte[fileLength];
                // The whole file is read into one buffer, sized from FileInfo.Length, before it is
                // hashed.
                fs.Read(fileContent, 0, (int)fileLength);
                Byte[] computeValue = md5er.ComputeHash(fileContent);
                // BitConverter gives uppercase hex pairs joined by dashes, so "0A-1B" becomes
                // "0A1B".
                fileMD5 = BitConverter.ToString(computeValue).Replace("-", "");
                fs.Close();
                fs.Dispose();
            }
            return fileMD5;
        }

        /// <summary>
        /// 定时检查，在夜间时段退出程序
        /// </summary>
        /// <param name="stateInfo"></param>
        private static void timerCheck(object stateInfo)
        {
            // The exit window is strictly between the two times. At exactly 01:00:00 or 01:10:00
            // the process keeps running, and at 01:05 it exits with code 0.
            string st = "01:00";
            string et = "01:10";

            TimeSpan startTime = DateTime.Parse(st).TimeOfDay;
            TimeSpan endTime = DateTime.Parse(et).TimeOfDay;

            DateTime dt = DateTime.Now;
            TimeSpan nowTime = dt.TimeOfDay;
            if (nowTime > startTime && nowTime < endTime)
            {
                System.Environment.Exit(0);
            }
            // When the time is outside the window, each call also forces a garbage collection.
            GC.Collect();
        }

        public IDictionary<string, string> Initparams { get; set; }

        /// <summary>
        /// 初始化FTP客户端
        /// </summary>
        private static void initFTPClient()
        {

            try
            {
                // Both collections are replaced first. After a failure later in this method, the
                // server list is empty or holds only the servers parsed before the error.
                filelist = new FtpFileCollection();
                uploadservers = new List<FtpServer>();
                if (!string.IsNullOrEmpty(param["UploadServers"]))
                {
                    // Each ';'-separated entry is an encrypted record. The decrypted text is
                    // parsed by CreateServerObject, and the original encrypted string is kept on
                    // the server in EncryptStr.
                    var servers = param["UploadServers"].Split(';').ToArray();
                    for (var i = 0; i < servers.Length; i++)
                    {
                        var encryptstr = servers[i];
                        string result = AesEncrypt.Decrypt(servers[i]);
                        FtpServer server = CreateServerObject(result);
                        server.EncryptStr = encryptstr;
                        uploadservers.Add(server);
                    }
                }
                // An exception in the server loop jumps to the catch block, so the size limits and
                // Md5CheckUrl are then not read.
                if (!string.IsNullOrEmpty(param["MinSizeMB"]))
                {
                    minsizemb = int.Parse(param["MinSizeMB"]);
                }
                if (!string.IsNullOrEmpty(param["MaxSizeMB"]))
                {
                    maxsizemb = int.Parse(param["MaxSizeMB"]);
                }
                // The limits are converted from megabytes to bytes; for example, MinSizeMB "5"
                // gives 5 * 1024 * 1024 = 5242880. If a key is empty, the value already held in
                // the field is used.
                minsizebyte = (minsizemb * 1024 * 1024);
                maxsizebyte = (maxsizemb * 1024 * 1024);
                if (!string.IsNullOrEmpty(param["Md5CheckUrl"]))
                {
                    Md5CheckUrl = param["Md5CheckUrl"];
                }
            }
            catch (Exception ex)
            {
                getError(ex);
            }
        }


        /// <summary>
        /// 解密字符串生成服务器对象
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        private static FtpServer CreateServerObject(string result)
        {
            // The decrypted text must hold at least six comma-separated fields, in the order host,
            // port, directory, user name, password, SID. Fewer fields throw
            // IndexOutOfRangeException and a non-numeric port throws FormatException, and
            // initFTPClient catches both.
            var arr = result.Split(',');
            var server = new FtpServer();
            server.Server = arr[0];
            server.Port = int.Parse(arr[1]);
            server.Directory = arr[2];
            server.UserName = arr[3];
            server.Password = arr[4];
            server.SID = arr[5];
            return server;
        }

        public static void initFileinfo(ref ControlObject co)
        {
            try
            {
                // An existing file collection is kept; a new one is created only when it is
                // missing.
                if (co._files == null) co._files = new FileCollection();
                // fileoperation is rebuilt on every call, so the Add calls below cannot hit
                // duplicate keys left by an earlier call.
                co.fileoperation = new Dictionary<string, string>();
                // An empty filetype parameter falls back to "default", which is stored both in the
                // dictionary and in FileType.
                if (!string.IsNullOrEmpty(param["filetype"]))
                {
                    co.fileoperation.Add("filetype", param["filetype"]);
                    co.FileType = param["filetype"];
                }
                else
                {
                    co.fileoperation.Add("filetype", "default");
                    co.FileType = "default";
                }
                // model_url and olddocname are added only when they are non-empty, so later
                // readers must check that these keys are present.
                if (!string.IsNullOrEmpty(param["model_url"]))
                {
                    co.fileoperation.Add("model_url", param["model_url"]);
                    co.model_url = param["model_url"];
                }
                if (!string.IsNullOrEmpty(param["olddocname"]))
                {
                    co.fileoperation.Add("olddocname", param["olddocname"]);
                }
                // These keys are added unconditionally, so each key is present but its value may
                // be null or empty.
                co.fileoperation.Add("filepaths", param["filepaths"]);
                co.fileoperation.Add("files", param["files"]);
                co.fileoperation.Add("tempfilepath", param["tempfilepath"]);
                co.fileoperation.Add("catnum", param["catnum"]);
                co.fileoperation.Add("fileunid", param["fileunid"]);
                co.fileoperation.Add("downloadtype", param["downloadtype"]);
                co.fileoperation.Add("fname", param["fname"]);
                co.fileoperation.Add("fileurl", param["fileurl"]);
                co.fileoperation.Add("newname", param["newname"]);
                co.fileoperation.Add("fileinfo", param["fileinfo"]);
                co.fileoperation.Add("status", param["status"]);
                co.fileoperation.Add("showword", param["showword"]);
                co.fileoperation.Add("showselect", param["showselect"]);
                co.fileoperation.Add("saveolddoc", param["saveolddoc"]);
                co.fileoperation.Add("contentfieldname", param["contentfieldname"]);
                // Only fieldvalues is URL-decoded here; the other values are stored as received.
                co.fileoperation.Add("fieldvalues", HttpUtility.UrlDecode(param["fieldvalues"]));
                co.fileoperation.Add("picvalues", param["picvalues"]);
                co.fileoperation.Add("callback", param["callback"]);
                co.fileoperation.Add("selectprinter", param["selectprinter"]);  
                co.fileoperation.Add("printcount", param["printcount"]);
                co.fileoperation.Add("printname", param["printname"]);
                co.fileoperation.Add("openfiledir", param["openfiledir"]);
                co.fileoperation.Add("needlock", param["needlock"]);
                co.fileoperation.Add("needupdate", param["needupdate"]);
                co.fileoperation.Add("multitext", param["multitext"]);
                co.fileoperation.Add("fileinfoa", param["fileinfoa"]);
                co.fileoperation.Add("fileinfob", param["fileinfob"]);
                // LoadFileInfo runs after the dictionary is filled because it is given the
                // fileinfo entry, and it works on the same ControlObject passed by ref.
                LoadFileInfo(co.fileoperation["fileinfo"], ref co);
                // When the parameter is missing or empty, the watermark and page number fall back
                // to an empty string, and watermarkparam falls back to a fixed pipe-separated
                // default.
                if (!string.IsNullOrEmpty(param["WaterMark"]))
                {
                    co.watermark = param["WaterMark"];
                }
                else
                {
                    co.watermark = "";
                }
                if (!string.IsNullOrEmpty(param["WaterMarkParam"]))
                {
                    co.watermarkparam = param["WaterMarkParam"];
                }
                else
                {
                    co.watermarkparam = "宋体|1|12566463|315";
                }
                if (!string.IsNullOrEmpty(param["PageNum"]))
                {
                    co.pagenum = param["PageNum"];
                }
                else
                {
                    co.pagenum = "";
                }
            }
            catch (Exception ex)
            {
                // An exception anywhere above stops the remaining assignments, so co may be left
                // with a partly filled dictionary and unset watermark fields.
                getError(ex);
            }
        }

        public static void getError(Exception e)
        {
            // The log entry holds the message, source, stack trace, inner exception and the line
            // number of the first stack frame. That number is 0 when the stack trace has no file
            // information.
            m_CreateDebugLogTxt("出现异常\r\n:e.Message=" + e.Message + "\r\n"
                          + "e.Source=" + e.Source + "\r\n" + "e.StackTrace="

                          + e.StackTrace + "\r\n" + "e.InnerException=" + e.InnerException + "\r\n行号="
                          + new StackTrace(e, true).GetFrame(0).GetFileLineNumber() + "\r\n", true);


        }

        /// <summary>
        /// 定义只读链接
        /// </summary>
        /// <param name="ifi"></param>
        /// <param name="co"></param>
        public static void CreateReadDocUnidUrl(ref IndiFileInfo ifi, ControlObject co)
        {

            // The link is base_host, then co.DbPath, then the agtFindDocUnid agent with
            // maindocunid and fileunid query values. For example, host H, path P, main document M
            // and unid U give "H/P/agtFindDocUnid?openagent&maindocunid=M&fileunid=U".
            var url = co.base_host + "/" + co.DbPath + "/agtFindDocUnid?openagent&maindocunid=" + ifi.MainDocUnid + "&fileunid=" + ifi.Unid;
            ifi.ReadFileDocUrl = url;
        }

        public static void CreateReadEditorDocUnidUrl(ref IndiFileInfo ifi, ControlObject co)
        {

            // Builds the same link as CreateReadDocUnidUrl, except that the database path comes
            // from the file info's own DbPath instead of the ControlObject. The result goes to the
            // same ReadFileDocUrl field.
            var url = co.base_host + "/" + ifi.DbPath + "/agtFindDocUnid?openagent&maindocunid=" + ifi.MainDocUnid + "&fileunid=" + ifi.Unid;
            ifi.ReadFileDocUrl = url;
        }
    }
}
