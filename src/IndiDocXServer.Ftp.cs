/*
 * Lets a web page drive local file transfers: a file picker adds files to the shared static
 * filelist, and each file is hashed and then uploaded on its own thread to an FTP or SFTP server.
 * A save dialog starts a download on a background thread. Replies go back to the page as text of
 * the form name(json), sent through the ControlObject's SSL session if set, otherwise its plain
 * HTTP session; the text is either the whole list wrapped in the page's callback or a
 * ShowFTPErrorMessage call carrying a message code. The dialog methods and the transfer threads
 * update the same FtpFile objects (FileState, Downloading, ErrorMsg). Port 22 selects SFTP and any
 * other port selects the FTP client.
 */
using Newtonsoft.Json;
using NetCoreServer;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Security;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web;
using System.Windows.Forms;

namespace SelreTo
{
    public partial class IndiDocXServer : System.Windows.Forms.Form
    {
        /// <summary>
        /// Each picked file either goes into one of three rejection lists or is added. Only one
        /// error is reported, in this priority: unreadable, then size, then name characters.
        /// Uploads start only when nothing was rejected. Files accepted before a rejection stay in
        /// filelist with their streams open but are not uploaded by this call.
        /// </summary>
        public static void ChooseFile(ControlObject co)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Multiselect = true;
            if (dialog.ShowDialog(ForegroundWindow.Instance) == DialogResult.OK)
            {
                List<string> relist = new List<string>();
                List<string> sizelimitlist = new List<string>();
                List<string> sizedownlimitlist = new List<string>();
                List<string> regexErrorlist = new List<string>();
                foreach (var fileName in dialog.FileNames)
                {
                    try
                    {
                        FileInfo file = new FileInfo(fileName);
                        // The stream is opened only to test that the file can be read and is
                        // closed at once; an exception here counts the file as unreadable.
                        Stream stream = file.OpenRead();
                        if (stream.CanRead)
                        {
                            stream.Close();
                            //判断文件名格式
                            if (file.Name.IndexOf(',') > -1 || file.Name.IndexOf('\'') > -1)
                            {
                                regexErrorlist.Add(file.Name);
                            }
                            else if (file.Length < minsizebyte || file.Length > maxsizebyte)
                            {
                                sizedownlimitlist.Add(file.Name);
                            }
                            else
                            {
                                AddFile(file);
                            }

                        }
                        else
                        {
                            relist.Add(file.Name);
                        }
                    }
                    catch (Exception ex)
                    {
                        //无法打开或读取的文件按已打开提示
                        getError(ex);
                        // Only the path string is available in this handler, so the bare name is
                        // taken from it for the message.
                        relist.Add(Path.GetFileName(fileName));
                    }
                }
                if (relist.Count != 0)
                {
                    // Each rejection list is joined into one comma-separated argument, for example
                    // "a.doc,b.doc".
                    closeFTPProcess(co, "WJYJDK", string.Join(",", relist));
                }
                else if (sizedownlimitlist.Count != 0)
                {
                    closeFTPProcess(co, "WJDXXZ", string.Join(",", sizedownlimitlist));
                }
                else if (regexErrorlist.Count != 0)
                {
                    closeFTPProcess(co, "TSFH", string.Join(",", regexErrorlist));
                }
                else
                if (filelist.Count > 0)
                    StartUploadEx(co);

            }
            else
            {
                // Cancelling the dialog still answers the page so it gets a reply.
                closeSeletProcess(co, "", "");
            }
        }
        public static void RemoveAllFiles()
        {
            //清空前关闭未上传文件的读取流
            foreach (FtpFile file in filelist)
                if (file.FileStream != null) file.FileStream.Close();
            filelist.Clear();
        }
        /// <summary>
        /// The JSON holds querystring, messageno and messageargs and is wrapped in a
        /// ShowFTPErrorMessage(...) call. If neither session is set, nothing is sent.
        /// </summary>
        public static void closeFTPProcess(ControlObject co, string messageno, string messageargs)
        {
            string strjson = JsonHepler.StrinToJson("", "querystring", messageno, "messageno", messageargs, "messageargs");
            // The round trip through Encoding.Default replaces any character the system code page
            // cannot represent before the text is sent.
            byte[] bytesdata = Encoding.Default.GetBytes("ShowFTPErrorMessage(" + strjson + ")");
            strjson = Encoding.Default.GetString(bytesdata, 0, bytesdata.Length);
            if (co.sslsession != null)
                co.sslsession.SendResponseAsync(co.Response.MakeGetResponse(strjson));
            else if (co.httpsession != null)
                co.httpsession.SendResponseAsync(co.Response.MakeGetResponse(strjson));
        }
        /// <summary>
        /// Registers a file already stored on the server without transferring it. The server fields
        /// come from decrypting serverinfos, while the encrypted form is kept as EncryptStr. The
        /// entry is marked completed with state 5, so StartUploadEx never picks it up, and the JSON
        /// of this single entry is returned.
        /// </summary>
        public static string AddExistFile(string filename, string md5code, int filesize, string newfilename, string serverinfos)
        {
            FtpFile file = new FtpFile();
            string infos = AesEncrypt.Decrypt(serverinfos);
            FtpServer ftpServer = CreateServerObject(infos);
            file.Server = ftpServer.Server;
            file.Port = ftpServer.Port;
            file.EncryptStr = serverinfos;
            file.UserName = ftpServer.UserName;
            file.Password = ftpServer.Password;
            file.Directory = ftpServer.Directory;
            file.SourceFileName = filename;
            file.Md5Code = md5code;
            file.FileSize = filesize;
            file.NewFileName = newfilename;
            file.FileState = 5;
            file.Completed = true;
            filelist.Add(file);

            return GetFileJson(file);
        }
        /// <summary>
        /// filepos is first matched against each Md5Code, and the last match wins; if nothing
        /// matches, it is parsed as a list index. A non-numeric or out-of-range value throws and
        /// ends in the catch. Returns true only when a download thread was started.
        /// </summary>
        public static bool DownloadFTPFile(string filepos, ControlObject co)
        {
            try
            {
                GC.Collect();
                downloadftpfile = null;
                foreach (FtpFile file in filelist)
                {
                    if (filepos == file.Md5Code)
                        downloadftpfile = file;
                }
                if (downloadftpfile == null)
                    downloadftpfile = filelist[Convert.ToInt32(filepos)];
                if (downloadftpfile != null && (!downloadftpfile.Downloading))
                {
                    SaveFileDialog saveFileDialog = new SaveFileDialog();
                    string extension = Path.GetExtension(downloadftpfile.SourceFileName);
                    saveFileDialog.FileName = downloadftpfile.SourceFileName;
                    saveFileDialog.Filter = "下载文件(*" + extension + ")|*" + extension;
                    if (saveFileDialog.ShowDialog(ForegroundWindow.Instance) == DialogResult.OK)
                    {
                        UpdateFTPFile(filelist, co);
                        closeSeletProcess(co, "", "");
                        // Downloading is set before the thread starts, so a second request for the
                        // same entry fails the check above and returns false.
                        downloadftpfile.Downloading = true;
                        DownloadDelegate dd = new DownloadDelegate();
                        dd.DownloadFile = downloadftpfile;
                        dd.LocalStream = saveFileDialog.OpenFile();
                        dd.Start += dd_Start;
                        // The thread runs StartDownload on the delegate object that holds the
                        // entry and the stream opened from the save dialog, with dd_Start attached
                        // as its Start handler.
                        System.Threading.Thread t = new System.Threading.Thread(dd.StartDownload);
                        t.Start();
                        return true;
                    }
                    closeSeletProcess(co, "", "");
                    return false;
                }
                closeSeletProcess(co, "", "");
                return false;
            }
            catch (Exception ex)
            {
                //找不到要下载的文件时也答复页面
                getError(ex);
                closeSeletProcess(co, "", "");
                return false;
            }

        }
        /// <summary>
        /// Runs the transfer into the stream chosen in the save dialog. If the transfer throws,
        /// Downloading is cleared so the same entry can be requested again.
        /// </summary>
        static void dd_Start(object sender, EventArgs e)
        {
            DownloadDelegate dd = (DownloadDelegate)sender;
            try
            {
                FtpFile ff = dd.DownloadFile;
                if (ff.Port == 22)
                {
                    SFTPHelper.SFTPOperation sftp = new SFTPHelper.SFTPOperation(ff.Server, ff.Port.ToString(), ff.UserName, ff.Password, ff.Directory, null, ff);
                    sftp.DownloadSignleFile(dd.DownloadFile.NewFileName, dd.LocalStream);
                }
                else
                {
                    FTPClient fc = new FTPClient(ff.Server, ff.Directory, ff.UserName, ff.Password, ff.Port, null, ff);
                    fc.DownloadSignleFile(dd.DownloadFile.NewFileName, dd.LocalStream);
                }
            }
            catch (Exception ex)
            {
                dd.DownloadFile.Downloading = false;
            }
        }

        /// <summary>
        /// A file whose full path matches an unfinished entry is ignored, which stops a second
        /// selection from queuing it twice; completed entries do not block re-adding it.
        /// </summary>
        private static void AddFile(FileInfo file)
        {
            foreach (var f in filelist)
            {
                if (f.Completed == false)
                {
                    if (f.FilePath.Equals(file.FullName))
                    {
                        return;
                    }
                }
            }
            var ff = new FtpFile();
            ff.SourceFileName = file.Name;
            var filebytes = file.Length;
            // Integer division gives whole megabytes: 3,500,000 bytes becomes 3,417 KB and then 3
            // MB, and anything under 1 MB gives 0, so FileSizeByte keeps the exact size.
            var filesizemb = filebytes / 1024 / 1024;

            ff.FileSize = filesizemb;
            ff.FileSizeByte = filebytes;
            // This stream stays open until StartUploadEx has hashed the file; state -2 marks a new
            // entry and is below zero, so it is eligible for upload.
            ff.FileStream = file.OpenRead();
            ff.Completed = false;
            ff.FileState = -2;
            ff.FilePath = file.FullName;
            filelist.Add(ff);
        }
        /// <summary>
        /// Sends the current list to the page first. It then starts an upload for every unfinished
        /// entry with a negative state, which means new (-2) or failed (-1). The one-second pause
        /// runs on the calling thread, so starting n uploads delays the final reply by about n
        /// seconds.
        /// </summary>
        public static void StartUploadEx(ControlObject co)
        {
            UpdateFTPFile(filelist, co);

            foreach (var file in filelist)
            {
                if (file.Completed == false && file.FileState < 0)
                {
                    // A failed entry keeps its MD5 from the first pass, so a retry skips hashing;
                    // its stream was already closed then. State 0 marks the hashing step.
                    if (string.IsNullOrEmpty(file.Md5Code))
                    {
                        file.FileState = 0;
                        string filemd5 = ReadFileMd5(file);
                        file.Md5Code = filemd5;
                        // GetExtension includes the dot, so report.pdf becomes the hash followed
                        // by ".pdf" on the server.
                        file.NewFileName = file.Md5Code + Path.GetExtension(file.SourceFileName);
                        file.FileStream.Close();
                    }

                    UploadFile(file);
                    Thread.Sleep(1000);
                }

            }
            closeSeletProcess(co, "", "");
        }
        static void UploadFile(FtpFile file)
        {
            Thread thread = new Thread(UploadFileEx);
            thread.Start(file);
        }
        /// <summary>
        /// Runs on its own thread per file. State 2 is set even when the file is paused, in which
        /// case nothing is transferred. Any exception sets state -1 and stores the message, which
        /// makes the entry eligible again in the next StartUploadEx.
        /// </summary>
        static void UploadFileEx(object _file)
        {
            FtpFile file = (FtpFile)_file;
            file.FileState = 2;
            try
            {
                //上载该文件
                if (!file.Paused)
                {
                    FtpServer ftpServer = getUploadServer();
                    // The chosen server's details are copied onto the entry so later downloads of
                    // this file reach the same server.
                    file.EncryptStr = ftpServer.EncryptStr;
                    file.Server = ftpServer.Server;
                    file.Directory = ftpServer.Directory;
                    file.UserName = ftpServer.UserName;
                    file.Password = ftpServer.Password;
                    file.Port = ftpServer.Port;
                    file.SID = ftpServer.SID;
                    if (ftpServer.Port == 22)
                    {
                        SFTPHelper.SFTPOperation sftp = new SFTPHelper.SFTPOperation(ftpServer.Server, ftpServer.Port.ToString(), ftpServer.UserName, ftpServer.Password, ftpServer.Directory, ftpco, file);
                        file.sfc = sftp;
                        sftp.UploadSingleFile(file.FilePath, file.NewFileName);
                    }
                    else
                    {
                        FTPClient fc = new FTPClient(ftpServer.Server, ftpServer.Directory, ftpServer.UserName, ftpServer.Password, ftpServer.Port, ftpco, file);
                        file.fc = fc;
                        // An entry with upload progress above zero is sent through
                        // UploadSingleFileApp, while a fresh entry goes through UploadSingleFile.
                        double localsize = file.UploadPercent;
                        if (localsize > 0)
                        {
                            fc.UploadSingleFileApp(file.FilePath, file.NewFileName);
                        }
                        else
                            fc.UploadSingleFile(file.FilePath, file.NewFileName);

                    }

                    m_CreateDebugLogTxt("EncryptStr=" + ftpServer.EncryptStr + "|Server=" + ftpServer.Server + "|Directory=" + ftpServer.Directory + "|UserName=" + ftpServer.UserName + "|Port=" + ftpServer.Port.ToString(), true);
                }
            }
            catch (Exception ex)
            {
                file.FileState = -1;
                file.ErrorMsg = ex.Message;
            }
        }
        /// <summary>
        /// With several servers, each call picks one uniformly at random: with three servers,
        /// Next(3) returns 0, 1 or 2. An empty list gives null.
        /// </summary>
        private static FtpServer getUploadServer()
        {
            if (uploadservers.Count == 1)
            {
                return uploadservers[0];
            }
            else if (uploadservers.Count == 0)
            {
                return null;
            }
            else
            {
                Random ra = new Random();
                int c = ra.Next(uploadservers.Count);
                return uploadservers[c];
            }
        }
        private static string ReadFileMd5(FtpFile file)
        {MD5 md5 = new MD5();
            byte[] output = md5.ComputeHash(file);
            // BitConverter produces upper-case pairs joined by dashes, such as "0A-1B"; removing
            // the dashes leaves two hex characters per hash byte.
            string filemd5 = System.BitConverter.ToString(output).Replace("-", "");
            return filemd5;
        }
        /// <summary>
        /// The page's callback name from param["callback"] wraps the JSON of the whole list, and
        /// the reply uses the same session choice and code-page round trip as closeFTPProcess.
        /// </summary>
        public static void UpdateFTPFile(FtpFileCollection filelist, ControlObject co)
        {
            string strjson = GetFileJson(filelist);
            byte[] bytesdata = Encoding.Default.GetBytes(param["callback"] + "(" + strjson + ")");
            strjson = Encoding.Default.GetString(bytesdata, 0, bytesdata.Length);
            if (co.sslsession != null)
                co.sslsession.SendResponseAsync(co.Response.MakeGetResponse(strjson));
            else if (co.httpsession != null)
                co.httpsession.SendResponseAsync(co.Response.MakeGetResponse(strjson));

        }
        public static string GetFileJson(FtpFileCollection file)
        {
            string jsonstr = string.Empty;
            // The serializer is built for the runtime type and writes UTF-8 by default, which is
            // why the bytes are decoded as UTF-8.
            DataContractJsonSerializer js = new DataContractJsonSerializer(file.GetType());
            using (MemoryStream stream = new MemoryStream())
            {
                js.WriteObject(stream, file);
                jsonstr = Encoding.UTF8.GetString(stream.ToArray());
            }
            return jsonstr;
        }
        /// <summary>
        /// Same serialization as the collection overload, applied to one entry; AddExistFile
        /// returns its result to the caller.
        /// </summary>
        public static string GetFileJson(FtpFile file)
        {
            string jsonstr = string.Empty;
            DataContractJsonSerializer js = new DataContractJsonSerializer(file.GetType());
            using (MemoryStream stream = new MemoryStream())
            {
                js.WriteObject(stream, file);
                jsonstr = Encoding.UTF8.GetString(stream.ToArray());
            }
            return jsonstr;
        }
        public static string getVersion()
        {
            return "6.0.2020.1010.1";
        }
    }
}
