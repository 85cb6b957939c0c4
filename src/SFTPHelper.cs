/*
 * Wraps an SSH.NET SftpClient so that each operation opens the connection if needed, makes one
 * SFTP call and disconnects again. Any failure is rethrown as a new Exception that carries only
 * the original message. Uploads and downloads report progress through ActionUpdate and
 * ActionDownload, which SSH.NET calls with the bytes moved so far. These callbacks share the
 * instance's counter fields, so InitFile must reset them before each upload, and two transfers at
 * once on one instance would mix their counters. Progress goes into the FtpFile given to the
 * longer constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Renci.SshNet;
using Renci.SshNet.Sftp;

namespace SelreTo
{
    public class SFTPHelper
    {
        /// <summary>
        /// SFTP操作类
        /// </summary>
        public class SFTPOperation
        {
            /// <summary>
            /// SFTP客户端
            /// </summary>
            private SftpClient sftp;
            /// <summary>
            /// Holds the caller's output stream for the current download, so ActionDownload can
            /// flush and close it when the last byte arrives.
            /// </summary>
            private Stream LocalStream;

            double uploaded = 0;//已上传文件大小
            /// <summary>
            /// InitFile sets this for uploads, and the remote file's attributes set it for
            /// downloads; both progress callbacks divide by it.
            /// </summary>
            long length;//文件总长度

            /// <summary>
            /// Holds the exact percentage at the last progress report; the callbacks report again
            /// only once progress moves more than one point past it.
            /// </summary>
            double lastpercent = 0;
            double percent = 0;
            double exactpercent = 0;
            double lengthmb = 0;
            double totalMb = 0;
            double speed = 0;
            double lefttime = 0;
            /// <summary>
            /// Reference time for speed. InitFile resets it for uploads, while downloads measure
            /// from the last reset or from construction.
            /// </summary>
            DateTime start = DateTime.Now;
            double exactspeed = 0;
            /// <summary>
            /// 获取SFTP连接状态
            /// </summary>
            public bool Connected
            {
                get { return sftp.IsConnected; }
            }

            private FtpFile UploadFile { get; set; }
            private string Dir { get; set; }
            public ControlObject co { get; set; }
            /// <summary>
            /// SFTP操作类构造函数
            /// </summary>
            /// <param name="ip">服务器IP</param>
            /// <param name="user">账号</param>
            /// <param name="pwd">密码</param>
            /// <param name="port">端口</param>
            public SFTPOperation(string ip, string port, string user, string pwd)
            {
                // int.Parse throws on a non-numeric port, and the client only connects later in
                // Connect. Here Dir stays null, so Dir-based paths reduce to "/" plus the name,
                // and upload progress is kept only in the fields.
                this.sftp = new SftpClient(ip, int.Parse(port), user, pwd);
            }

            public SFTPOperation(string ip, string port, string user, string pwd, string dir, ControlObject co, FtpFile file)
            {
                this.sftp = new SftpClient(ip, int.Parse(port), user, pwd);
                this.Dir = dir;
                this.co = co;
                UploadFile = file;
            }


            /// <summary>
            /// 上传文件
            /// </summary>
            /// <param name="strFileName">本地文件绝对路径</param>
            /// <param name="fileId">上传后的文件名字（ID）</param>

            public void UploadSingleFile(string strFileName, string fileId)
            {
                try
                {
                    Action<ulong> uploadCallback = ActionUpdate;
                    using (FileStream fs = File.OpenRead(strFileName))
                    {
                        // InitFile runs before the upload so that length and start belong to this
                        // file when the first callback arrives. The remote name is Dir, a slash
                        // and fileId, e.g. Dir "/data" and fileId "a1" give "/data/a1".
                        InitFile(fs);
                        this.Connect();
                        this.sftp.UploadFile(fs, Dir + "/" + fileId, uploadCallback);
                        // Reached only on success; the using block still disposes the local stream
                        // if the upload throws.
                        this.Disconnect();
                    }
                }
                catch (Exception ex)
                {
                    //上传中途失败时也断开连接
                    this.Disconnect();
                    throw new Exception(string.Format("SFTP文件上传失败，原因：{0}", ex.Message));
                }
            }

            /// <summary>
            /// Runs the same steps as UploadSingleFile, with the same path, progress and error
            /// handling.
            /// </summary>
            public void UploadSingleFileApp(string strFileName, string fileId)
            {
                try
                {
                    Action<ulong> uploadCallback = ActionUpdate;
                    using (FileStream fs = File.OpenRead(strFileName))
                    {
                        InitFile(fs);
                        this.Connect();
                        this.sftp.UploadFile(fs, Dir + "/" + fileId, uploadCallback);
                        this.Disconnect();
                    }
                }
                catch (Exception ex)
                {
                    //上传中途失败时也断开连接
                    this.Disconnect();
                    throw new Exception(string.Format("SFTP文件上传失败，原因：{0}", ex.Message));
                }
            }


            /// <summary>
            /// 下载文件
            /// </summary>
            /// <param name="strRemoteFileName">服务器商文件名</param>
            /// <param name="output">本地文件绝对路径</param>
            public void DownloadSignleFile(string strRemoteFileName, Stream output)
            {
                try
                {
                    // Stored so ActionDownload can close it, which means the caller's stream is
                    // closed once the whole file has arrived.
                    LocalStream = output;
                    Action<ulong> uploadCallback = ActionDownload;
                    this.Connect();
                    // Reads the remote file's attributes first so that length is known before
                    // DownloadFile starts calling back. The path joins Dir and the name with two
                    // slashes, e.g. "/data" and "x.bin" give "/data//x.bin".
                    Renci.SshNet.Sftp.SftpFile file = sftp.Get(Dir + "//" + strRemoteFileName);
                    length = file.Length;
                    sftp.DownloadFile(Dir + "//" + strRemoteFileName, output, uploadCallback);
                    this.Disconnect();
                }
                catch (Exception ex)
                {
                    throw new Exception(string.Format("SFTP文件获取失败，原因：{0}", ex.Message));
                }
            }

            /// <summary>
            /// Resets every shared progress field from the stream's length and restarts the clock.
            /// It is called before connecting, so no callback sees values left from an earlier
            /// transfer.
            /// </summary>
            public void InitFile(FileStream us)
            {
                uploaded = 0;//已上传文件大小
                length = us.Length;//文件总长度

                lastpercent = 0;
                percent = 0;
                exactpercent = 0;
                lengthmb = length / 1024 / 1024;
                totalMb = Math.Round(lengthmb, 3);
                speed = 0;
                lefttime = 0;
                start = DateTime.Now;
                exactspeed = 0;
            }


            /// <summary>
            /// 连接FTP
            /// </summary>
            /// <returns></returns>
            public bool Connect()
            {
                try
                {
                    // Connects only when not already connected, so repeated calls are harmless; it
                    // returns true or throws, never false.
                    if (!this.Connected)
                    {
                        this.sftp.Connect();
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    throw new Exception(string.Format("连接SFTP失败，原因：{0}", ex.Message));
                }
            }


            /// <summary>
            /// 断开FTP
            /// </summary>
            public void Disconnect()
            {
                try
                {
                    // Skips the call when the client is absent or already disconnected, so it can
                    // run from catch blocks after a partial failure.
                    if (this.sftp != null && this.Connected)
                    {
                        this.sftp.Disconnect();
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(string.Format("断开SFTP失败，原因：{0}", ex.Message));
                }
            }


            /// <summary>
            /// 上传文件
            /// </summary>
            /// <param name="localPath">文件本地绝对路径</param>
            /// <param name="remotePath">文件上传后服务器绝对路径（包括文件名）</param>
            public void Put(string localPath, string remotePath, Action<ulong> uploadCallback = null)
            {
                try
                {
                    // Unlike the Dir-based uploads, remotePath is used as given, so it must
                    // include the file name.
                    using (FileStream fs = File.OpenRead(localPath))
                    {
                        //进度按本文件长度计算，调用方给了回调时用调用方的
                        InitFile(fs);
                        this.Connect();
                        sftp.UploadFile(fs, remotePath, uploadCallback ?? ActionUpdate);
                        this.Disconnect();
                    }
                }
                catch (Exception ex)
                {
                    this.Disconnect();
                    throw new Exception(string.Format("SFTP文件上传失败，原因：{0}", ex.Message));
                }
            }
            public void ActionDownload(ulong s)
            {

                //开始时间和上次进度用下载开始时的字段，不在每次回调时重置
                double size = 0d;
                double percent = 0d;
                double exactpercent = 0d;
                double lengthmb = length / 1024 / 1024;
                double totalMb = Math.Round(lengthmb, 3);
                double speed = 0d;
                double lefttime = 0d;
                double exactspeed = 0d;
                double seconds = 0d;

                // The parameter is the byte count received so far. Progress is reported only when
                // it has moved more than one point past lastpercent or reaches exactly 100. With
                // length 1000, 15 bytes gives 1.5 and reports; 20 bytes then gives 2.0, only 0.5
                // more, and is skipped.
                size = s;

                exactpercent = size / length * 100;
                if (exactpercent - lastpercent > 1 || exactpercent == 100)
                {
                    percent = UtilTool.CreatePercent(exactpercent);
                    TimeSpan ts = DateTime.Now.Subtract(start);
                    seconds = ts.TotalSeconds;
                    exactspeed = UtilTool.ConvertByteToMB(size) / seconds;
                    speed = UtilTool.CreatePercent(exactspeed);
                    lefttime = UtilTool.ConvertByteToMB((length - size)) / exactspeed;
                    lefttime = Math.Round(lefttime, 0);
                    UploadFile.DownloadPercent = percent;
                    UploadFile.DownloadSpeed = speed;
                    UploadFile.DownloadLeftTime = lefttime;

                    lastpercent = exactpercent;
                }
                // Completion is detected when the byte count equals length; this flushes and
                // closes the caller's stream and clears Downloading on the record.
                if (size == length)
                {
                    LocalStream.Flush();
                    LocalStream.Close();
                    UploadFile.Downloading = false;
                    GC.Collect();
                }
            }

            public void ActionUpdate(ulong s)
            {
                // SSH.NET passes the total bytes uploaded so far, not the size of the latest
                // chunk.
                uploaded = Convert.ToDouble(s);

                exactpercent = uploaded / length * 100;
                // Uses the same throttle as downloads: with a 2000-byte file, callbacks at 30 and
                // 40 bytes give 1.5 and 2.0, so only the first updates the record.
                if (exactpercent - lastpercent > 1 || exactpercent == 100)
                {
                    percent = Math.Round(exactpercent, 0);
                    TimeSpan ts = DateTime.Now.Subtract(start);
                    double seconds = ts.TotalSeconds;
                    exactspeed = UtilTool.ConvertByteToMB(uploaded) / seconds;
                    //速度保留两位小数，剩余时间按未取整的速度计算
                    speed = Math.Round(exactspeed, 2);
                    lefttime = UtilTool.ConvertByteToMB((length - uploaded)) / exactspeed;
                    lefttime = Math.Round(lefttime, 0);
                    // UploadFile is null when the four-argument constructor was used, so the
                    // results then stay in the fields.
                    if (UploadFile != null)
                    {
                        UploadFile.UploadPercent = percent;
                        UploadFile.Speed = speed;
                        UploadFile.LeftTime = lefttime;
                    }
                    lastpercent = exactpercent;
                }
                // This check runs on every callback, outside the throttle, so FileState becomes 3
                // as soon as the rounded percent has reached 100.
                if (percent == 100 && UploadFile != null)
                {
                    UploadFile.FileState = 3;
                }
            }
            /// <summary>
            /// 获取文件，下载
            /// </summary>
            /// <param name="remotePath">服务器商文件绝对路径（包括文件名）</param>
            /// <param name="localPath">本地文件绝对路径</param>
            public void Get(string remotePath, string localPath)
            {
                try
                {
                    this.Connect();
                    // Reads the whole remote file into memory and disconnects before the local
                    // write. WriteAllBytes replaces any existing local file.
                    byte[] file = sftp.ReadAllBytes(remotePath);
                    this.Disconnect();
                    File.WriteAllBytes(localPath, file);
                }
                catch (Exception ex)
                {
                    throw new Exception(string.Format("SFTP文件获取失败，原因：{0}", ex.Message));
                }
            }


            /// <summary>
            /// 删除文件
            /// </summary>
            /// <param name="remoteFile">服务器商文件绝对路径（包括文件名）</param>
            public void Delete(string remoteFile)
            {
                try
                {
                    this.Connect();
                    // remoteFile is a full path and is not joined with Dir.
                    sftp.Delete(remoteFile);
                    this.Disconnect();
                }
                catch (Exception ex)
                {
                    throw new Exception(string.Format("SFTP文件删除失败，原因：{0}", ex.Message));
                }
            }


            /// <summary>
            /// 获取文件目录
            /// </summary>
            public IEnumerable<SftpFile> GetDir()
            {
                try
                {
                    IEnumerable<SftpFile> files = null;
                    this.Connect();
                    // Lists the Dir set by the longer constructor; the overload below takes any
                    // path.
                    files = sftp.ListDirectory(Dir);
                    this.Disconnect();
                    return files;
                }
                catch (Exception ex)
                {
                    throw new Exception(string.Format("获取文件目录，原因：{0}", ex.Message));
                }
            }
            /// <summary>
            /// 获取文件目录
            /// </summary>
            public IEnumerable<SftpFile> GetDir(string path)
            {
                try
                {
                    IEnumerable<SftpFile> files = null;
                    this.Connect();
                    files = sftp.ListDirectory(path);
                    this.Disconnect();
                    return files;
                }
                catch (Exception ex)
                {
                    throw new Exception(string.Format("获取文件目录，原因：{0}", ex.Message));
                }
            }

            /// <summary>
            /// 移动文件
            /// </summary>
            /// <param name="oldRemotePath">旧的文件绝对路径（包括文件名），下同</param>
            /// <param name="newRemotePath">新的文件绝对路径</param>
            public void Move(string oldRemotePath, string newRemotePath)
            {
                try
                {
                    this.Connect();
                    // RenameFile changes the full path, so the same call either renames a file or
                    // moves it to another directory on the server.
                    sftp.RenameFile(oldRemotePath, newRemotePath);
                    this.Disconnect();
                }
                catch (Exception ex)
                {
                    throw new Exception(string.Format("SFTP文件移动失败，原因：{0}", ex.Message));
                }
            }
        }
    }
}
