/*
 * Saves server attachments to the user's disk and reports each result back to the browser session
 * as a "name&&path" string. SaveMultiFiles asks for a folder, parses a pipe-separated file list,
 * copies files already in the temp directory and queues the rest as downloads on the control
 * object's collection. When that collection raises AllFilesFinished, _downloadfilesFinished
 * reports the result and, if a zip name is set, bundles the downloads with CreateZipFile and
 * deletes the loose copies. SaveFileToLocalSilent fetches one file into the temp directory without
 * any dialog. Replies go out on the SSL session if set, otherwise on the HTTP session.
 */
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NetCoreServer;
using Renci.SshNet;
using Renci.SshNet.Common;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization.Formatters;
using System.Security.Authentication;
using System.Text;
using System.Windows.Forms;


namespace SelreTo
{
    public partial class IndiDocXServer : Form
    {
        /// <summary>
        /// Reads "downloadtype" and "files" from co.fileoperation. Downloads are only queued inside
        /// the loop and all start together once it ends.
        /// </summary>
        public static void SaveMultiFiles(ControlObject co)
        {
            try
            {
                if (!string.IsNullOrEmpty(co.fileoperation["downloadtype"])) co.DownloadType = co.fileoperation["downloadtype"];
                string files = co.fileoperation["files"];
                string savepath = string.Empty;
                FolderBrowserDialog dialog = new FolderBrowserDialog();
                if (dialog.ShowDialog(ForegroundWindow.Instance) == DialogResult.OK)
                {
                    savepath = dialog.SelectedPath;
                    if (savepath != null)
                    {
                        string[] filearr = files.Split("|".ToArray());
                        string filename = string.Empty;
                        string fileurl = string.Empty;
                        foreach (string file in filearr)
                        {
                            // Empty entries, which come from leading, trailing or doubled "|", are
                            // skipped.
                            if (!string.IsNullOrEmpty(file))
                            {
                                filename = file;
                                //每个文件用自己的链接，没有链接时不沿用上一个文件的
                                fileurl = string.Empty;
                                bool issave = true;
                                if (file.IndexOf("^") > 0)
                                {
                                    if (file.Split("^".ToArray())[0].IndexOf(".") > 0)
                                    {
                                        filename = file.Split("^".ToArray())[0];
                                        fileurl = file.Split("^".ToArray())[1];
                                        if (fileurl.IndexOf("http://") == -1 && fileurl.IndexOf("https://") == -1)
                                            fileurl = co.base_host + fileurl;
                                    }
                                }
                                // An existing target needs confirmation. Any answer other than OK
                                // skips the file, and any language other than "en" gets the
                                // Chinese prompt.
                                if (File.Exists(Path.Combine(savepath, filename)))
                                {
                                    DialogResult dr = DialogResult.No;
                                    switch (co.Languages)
                                    {
                                        case "zh-cn":
                                            dr = MessageBox.Show(ForegroundWindow.Instance, "是否覆盖" + filename + "?", "确认", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
                                            break;
                                        case "en":
                                            dr = MessageBox.Show(ForegroundWindow.Instance, "Whether the coverage" + filename + "?", "OK", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
                                            break;
                                        default:
                                            dr = MessageBox.Show(ForegroundWindow.Instance, "是否覆盖" + filename + "?", "确认", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
                                            break;
                                    }
                                    if (dr != DialogResult.OK) issave = false;
                                }
                                if (issave)
                                {
                                    m_CreateDebugLogTxt("下载附件名称=" + filename, true);
                                    // A copy already in temp_dir is copied over the target with
                                    // overwrite on, and no download is made.
                                    string srcpath = co.temp_dir + "\\" + filename;
                                    if (File.Exists(srcpath))
                                    {
                                        File.Copy(srcpath, Path.Combine(savepath, filename), true);
                                    }
                                    else
                                    {
                                        m_CreateDebugLogTxt("下载附件链接=" + fileurl, true);
                                        string url = fileurl;
                                        // Opening with FileMode.Create creates or truncates the
                                        // target right away, before any data arrives. The stream
                                        // then belongs to the HttpDownloadFile.
                                        FileStream fs = new FileStream(Path.Combine(savepath, filename), FileMode.Create);
                                        HttpDownloadFile httpdownload = new HttpDownloadFile(url, fs, co);
                                        httpdownload.downloadtype = co.DownloadType;
                                        httpdownload.LocalFilePath = Path.Combine(savepath, filename);
                                        httpdownload.FileName = filename;
                                        httpdownload.SavePath = Path.Combine(savepath, filename);
                                        co._downloadfiles.Add(httpdownload);
                                    }
                                }
                            }
                        }
                        // With nothing queued, the reply is sent at once using the last non-empty
                        // entry's name, or an empty name if the list had none.
                        if (co._downloadfiles.Count > 0)
                        {
                            co._downloadfiles.AllFilesFinished += _downloadfilesFinished;
                            co._downloadfiles.StartDownload(co.Cookie);
                        }
                        else
                            closeSaveFileProcess(filename + "&&" + Path.Combine(savepath, filename), co);
                    }
                }
                else
                {
                    // A cancelled folder dialog sends the "closeDiv()" script back instead of a
                    // file result.
                    string myscript = "closeDiv()";
                    if (co.sslsession != null) co.sslsession.SendResponseAsync(co.Response.MakeGetResponse(myscript));
                    else if (co.httpsession != null) co.httpsession.SendResponseAsync(co.Response.MakeGetResponse(myscript));
                }
            }
            catch (Exception ex)
            {
                // Errors go to getError, and no reply is sent from here.
                getError(ex);
            }
        }
        /// <summary>
        /// Runs once the whole download collection finishes. The reply uses the collection's
        /// fileNames together with the first download's SavePath.
        /// </summary>
        static void _downloadfilesFinished(object sender, EventArgs e)
        {
            try
            {
                DownloadCollection info = (DownloadCollection)sender;
                string filename = info.fileNames;
                filename = filename + "&&" + info[0].SavePath;
                closeSaveFileProcess(filename, info.co);
                // The reply is sent before zipping, so the caller hears back before the zip
                // exists. Zipping happens only when more than one download was queued and ZipName
                // is set.
                if (info.co._downloadfiles.Count > 1 && !string.IsNullOrEmpty(info.co.ZipName))
                {//如果有压缩文件的话
                    List<string> filenames = new List<string>();
                    foreach (HttpDownloadFile httpdownload in info.co._downloadfiles)
                    {
                        // Paths containing "ICSharpCode.SharpZipLib.dll" are neither zipped nor
                        // deleted.
                        if (!httpdownload.SavePath.Contains("ICSharpCode.SharpZipLib.dll"))
                            filenames.Add(httpdownload.SavePath);
                    }
                    // The zip goes beside the first download. For example, "D:\out\a.pdf" with
                    // FileName "a.pdf" and ZipName "all.zip" becomes "D:\out\all.zip".
                    CreateZipFile(filenames, info[0].SavePath.Replace(info[0].FileName, info.co.ZipName));
                    // Deletion runs only after CreateZipFile returns, so the loose files are
                    // removed only once the zip has been written.
                    foreach (HttpDownloadFile httpdownload in info.co._downloadfiles)
                    {
                        if (!httpdownload.SavePath.Contains("ICSharpCode.SharpZipLib.dll"))
                            System.IO.File.Delete(httpdownload.SavePath);
                    }
                }
            }
            catch (Exception ex)
            {
                getError(ex);
            }
        }
        /// <summary>
        /// Writes each listed file into a new zip at maximum compression. Entries are named by file
        /// name alone, without directories.
        /// </summary>
        static void CreateZipFile(List<string> filenames, string zipFilePath)
        {
            try
            {
                using (var s = new ZipOutputStream(File.Create(zipFilePath)))
                {

                    s.SetLevel(9); // 0 - store only to 9 - means best compression
                    byte[] buffer = new byte[4096];
                    foreach (string file in filenames)
                    {

                        // Each entry is stamped with the current time, not the source file's time.
                        ZipEntry entry = new ZipEntry(System.IO.Path.GetFileName(file));
                        entry.DateTime = DateTime.Now;
                        s.PutNextEntry(entry);
                        using (FileStream fs = File.OpenRead(file))
                        {

                            // Copies in 4096-byte chunks. The last read returns 0, writes nothing
                            // and ends the loop.
                            int sourceBytes;
                            do
                            {
                                sourceBytes = fs.Read(buffer, 0, buffer.Length);
                                s.Write(buffer, 0, sourceBytes);

                            } while (sourceBytes > 0);


                        }
                    }
                    // Finish writes the zip's central directory; without it the archive would be
                    // incomplete.
                    s.Finish();
                    s.Close();
                }
            }
            catch (Exception exc)
            {
                // Logs to the console first, so the failure is visible even if the caller's
                // handler drops it.
                Console.WriteLine("Exception during processing {0}", exc);
                //压缩失败时抛出，调用方不删除已下载的文件
                throw;
            }
        }
        /// <summary>
        /// Uses "fileunid" to look up the file in co._files. It either replies at once with a
        /// cached temp copy or downloads the file into temp_dir.
        /// </summary>
        public static void SaveFileToLocalSilent(ControlObject co)
        {
            try
            {
                IndiFileInfo file = co._files.getFileByUnid(co.fileoperation["fileunid"]);
                if (!string.IsNullOrEmpty(co.fileoperation["downloadtype"])) co.DownloadType = co.fileoperation["downloadtype"];
                file.NeedUpdate = true;
                string url = !string.IsNullOrEmpty(file.FileServerUrl) ? file.FileServerUrl : co.base_host + "/" + co.DbPath + "/0/" + file.DocUnid + "/$file/" + file.Unid + file.Type;
                co.savepath = co.temp_dir + "\\" + file.FileName;
                file.LocalFilePath = co.savepath;
                // The path is cleared when it does not contain temp_dir. File.Exists then fails on
                // the empty path and a fresh download starts.
                if (!string.IsNullOrEmpty(file.LocalFilePath))
                {
                    if (file.LocalFilePath.IndexOf(co.temp_dir) < 0)
                        file.LocalFilePath = "";
                }
                // A copy already in the temp directory is reported without downloading again.
                if (File.Exists(file.LocalFilePath))
                {
                    closeSaveFileSilendProcess(file.FileName + "&&" + file.LocalFilePath, co);
                }
                else
                {
                    System.IO.FileInfo tempfile = new System.IO.FileInfo(co.temp_dir + "\\" + file.FileName);
                    FileStream fs = new FileStream(tempfile.FullName, FileMode.Create);
                    HttpDownloadFile httpdownload = new HttpDownloadFile(url, fs, co);
                    httpdownload.downloadtype = co.DownloadType;
                    httpdownload.LocalFilePath = tempfile.FullName;
                    httpdownload.TargetFilePath = "";
                    httpdownload.downloadfileinfo = file;
                    // The completion handler is attached before StartDownload so that the finish
                    // event is not missed.
                    httpdownload.DownloadComplete += SaveFileSilendFinished;
                    httpdownload.StartDownload(co.Cookie);
                }
            }
            catch (Exception ex)
            {
                getError(ex);
            }
        }
        /// <summary>
        /// Runs when the single silent download completes and reports "name&amp;&amp;local path".
        /// </summary>
        private static void SaveFileSilendFinished(object sender, System.EventArgs e)
        {
            HttpDownloadFile info = (HttpDownloadFile)sender;
            string filename = info.downloadfileinfo.FileName;
            filename = filename + "&&" + info.LocalFilePath;
            try
            {
                // Records the downloaded file's MD5 only if none is stored yet. Hashing errors are
                // swallowed so that the reply is still sent.
                if (string.IsNullOrEmpty(info.downloadfileinfo.OldMd5))
                    info.downloadfileinfo.OldMd5 = ReadLocalFileMd5(info.LocalFilePath);
            }
            catch
            {
            }
            closeSaveFileProcess(filename, info.co);
        }
        /// <summary>
        /// Doubles every backslash so that Windows paths survive inside the JSON. For example,
        /// "a.doc&amp;&amp;C:\t\a.doc" becomes "a.doc&amp;&amp;C:\\t\\a.doc" before being wrapped
        /// as Callback(json).
        /// </summary>
        public static void closeSaveFileSilendProcess(string filename, ControlObject co)
        {
            filename = filename.Replace("\\", "\\\\");
            string fileinfo = JsonHepler.StrinToJson(filename, "fileinfo");
            // Round-trips the script through Encoding.Default, which replaces characters that code
            // page cannot represent.
            byte[] bytes = Encoding.Default.GetBytes(co.Callback + "(" + fileinfo + ")");
            fileinfo = Encoding.Default.GetString(bytes, 0, bytes.Length);
            // co.isWork is cleared before the reply is queued.
            co.isWork = false;
            if (co.sslsession != null) co.sslsession.SendResponseAsync(co.Response.MakeGetResponse(fileinfo));
            else if (co.httpsession != null) co.httpsession.SendResponseAsync(co.Response.MakeGetResponse(fileinfo));

        }


    }
}
