/*
 * Downloads one file over HTTP(S) on a background thread into a local stream, raising start,
 * progress and completion events as it goes. StartDownload saves the cookie string and starts
 * ExecuteDownload, which builds the request with those cookies and hands the response to
 * ReadHttpResponseCallback asynchronously. The callback copies the body in 4 KB blocks. If a local
 * copy path is set, it then copies the file and routes it by extension to ChangeProtectStatu or
 * AddPDFWaterMark, or raises DownloadComplete itself. If the request or transfer fails, the
 * partial file at SavePath is deleted and DownloadComplete is still raised, so listeners hear
 * about failures as well as successes.
 */
using Renci.SshNet;
using System;
using System.IO;
using System.Net;
using System.Windows.Forms;
using System.IO.Compression;
using System.Threading;
using System.Runtime.InteropServices;
using static SelreTo.IndiDocXServer;

namespace SelreTo
{
    public partial class HttpDownloadFile
    {
        /// <summary>
        /// Gets the foreground window so error message boxes shown from the worker thread have an
        /// owner.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]

        private static extern IntPtr GetForegroundWindow();
        /// <summary>
        /// 原文件URL
        /// </summary>
        public string DownloadUrl { get; set; }

        /// <summary>
        /// 保存文件路径
        /// </summary>
        public string SavePath { get; set; }

        /// <summary>
        /// 文件名
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// 附件信息对象
        /// </summary>
        public IndiFileInfo downloadfileinfo { get; set; }

       /// <summary>
       /// 是添加水印还是脱密
       /// </summary>
        public string downloadtype { get; set; }

        /// <summary>
        /// 下载的本地文件路径
        /// </summary>
        public string LocalFilePath { get; set; }

        public string TargetFilePath { get; set; }

        public ControlObject co { get; set; }

        /// <summary>
        /// 已下载字节
        /// </summary>
        private int downloadbyte;
        /// <summary>
        /// Each set raises DownloadProgress with null event args. It runs on the thread doing the
        /// response callback, not the thread that created this object.
        /// </summary>
        public int DowloadBytes
        {
            get { return downloadbyte; }
            set
            {
                downloadbyte = value;
                if (DownloadProgress != null)
                    DownloadProgress(this, null);
            }
        }

        /// <summary>
        /// 是否下载完成
        /// </summary>
        public bool Completed { get; set; }

        /// <summary>
        /// 文件类型
        /// </summary>
        public string Extension { get; set; }

        /// <summary>
        /// 下载的文件大小
        /// </summary>
        public int FileSize { get; set; }
        /// <summary>
        ///  是否需要报送
        /// </summary>
        public bool NeedReport { get; set; }
        /// <summary>
        ///  是否需要明文
        /// </summary>
        public bool NeedPlain { get; set; }
        /// <summary>
        ///  是否需要加锁
        /// </summary>
        public bool NeedLock { get; set; }
        /// <summary>
        ///  是否需要解锁
        /// </summary>
        public bool NeedUnLock { get; set; }

        /// <summary>
        /// 开始下载后触发的事件
        /// </summary>
        public event EventHandler DownloadStart;

        /// <summary>
        /// 下载进度改变后触发的事件
        /// </summary>
        public event EventHandler DownloadProgress;

        /// <summary>
        /// 完成下载后触发的事件
        /// </summary>
        public event EventHandler DownloadComplete;

        public string Cookie { get; set; }
        Stream localStream = null;

        /// <summary>
        /// When keep is false, any existing file at savepath is replaced by a new empty file that
        /// this object writes into. When keep is true, no stream is opened and the object starts
        /// out marked completed.
        /// </summary>
        public HttpDownloadFile(string url, string savepath, bool keep)
        {
            DownloadUrl = url;
            SavePath = savepath;
            if (!keep)
            {
                if (File.Exists(SavePath))
                {
                    File.Delete(SavePath);
                }
                localStream = File.Create(savepath);
            }
            else
            {
                Completed = true;
            }
        }

        /// <summary>
        /// The caller provides the destination stream, but this class closes it when the transfer
        /// ends, whether it succeeds or fails.
        /// </summary>
        public HttpDownloadFile(string url, Stream filestream, ControlObject co)
        {
            DownloadUrl = url;
            this.co = co;
            localStream = filestream;
            Completed = false;
        }
        ///<summary>
        ///开始下载
        ///</summary>
        public void StartDownload(string cookie)
        {
            // Only failures to create or start the thread are swallowed here. Errors during the
            // request are handled inside ExecuteDownload.
            try
            {
                Cookie = cookie;
                Thread thread = new Thread(new ThreadStart(ExecuteDownload));
                thread.Start();
            }
            catch { }
        }

        ///<summary>
        ///开始文件下载
        ///</summary>
        private void ExecuteDownload()
        {
            System.GC.Collect();
            //请求URL地址
            try
            {
                // These ServicePointManager settings apply to the whole process, not just this
                // request. The callback accepts a certificate only when there are no SSL policy
                // errors, and only TLS 1.2 is enabled.
                if (DownloadUrl.Contains("https:"))//有时候会报错
                {
                    ServicePointManager.ServerCertificateValidationCallback =
                            delegate (object s, System.Security.Cryptography.X509Certificates.X509Certificate certificate,
                            System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors) { return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None; };
                    ServicePointManager.CheckCertificateRevocationList = false;
                    ServicePointManager.Expect100Continue = false;
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                }
                // This limit applies to service points created after it is set.
                ServicePointManager.DefaultConnectionLimit = 512;
                HttpWebRequest myrequest = (HttpWebRequest)HttpWebRequest.Create(DownloadUrl);
                myrequest.Headers["Cache-Control"] = "no-cache";
                myrequest.KeepAlive = false;
                myrequest.Proxy = HttpWebRequest.DefaultWebProxy;
                CookieContainer objCookieCollection = new CookieContainer(); //加入cookies
                // A null Cookie makes Split throw, which lands in the catch below. Entries without
                // an '=' are skipped.
                string[] cookiepairs = Cookie.Split(';');
                foreach (string pair in cookiepairs)
                {
                    string[] nameandvalue = pair.Split('=');
                    if (nameandvalue.Length < 2)
                        continue;
                    string val = nameandvalue[1].Trim();
                    // Only the first '=' separates name from value. For " b=x=y" the name is "b"
                    // and the value is "x=y".
                    if (nameandvalue.Length > 2)
                        val = pair.Substring(nameandvalue[0].Length + 1, pair.Length - nameandvalue[0].Length - 1).Trim();
                    // Commas are encoded as %2C and spaces as '+' because a raw comma or space
                    // would not be accepted as a cookie value. Every cookie is scoped to the host
                    // of DownloadUrl.
                    System.Net.Cookie mycookie = new System.Net.Cookie(nameandvalue[0].Trim(), val.Replace(",", "%2C").Replace(" ", "+"));
                    mycookie.Domain = new Uri(DownloadUrl).Host;
                    objCookieCollection.Add(mycookie);
                }

                myrequest.CookieContainer = objCookieCollection;
                myrequest.Method = "get";//使用get方式请求
                // This returns at once. The response is read later in ReadHttpResponseCallback on
                // another thread, so this thread ends here.
                myrequest.BeginGetResponse(new AsyncCallback(ReadHttpResponseCallback), myrequest);
            }
            catch (Exception ex)
            {
                //请求无法创建时与下载出错一样提示并触发完成事件
                MessageBox.Show(GetWindowHandle(), "下载附件异常:" + ex.Message);
                m_CreateTimeLogTxt("创建下载请求报错了，直接触发完成事件+" + ex.Message + ex.StackTrace);
                if (localStream != null) localStream.Close();
                // The partially created file is removed before listeners are told the download is
                // finished.
                if (!string.IsNullOrEmpty(SavePath)) File.Delete(SavePath);
                if (DownloadComplete != null)
                {
                    DownloadComplete(this, null);
                }
            }
        }
        /// <summary>
        /// The foreground window handle is wrapped in IndiFileInfo.WindowWrapper so MessageBox.Show
        /// can take it as an IWin32Window owner.
        /// </summary>
        public static IWin32Window GetWindowHandle()
        {
            //Returns a handle to the foreground window.
            IntPtr mWindowHandle = GetForegroundWindow();

            //Represents an unmanaged object of type ... you guessed it!
            return new IndiFileInfo.WindowWrapper(mWindowHandle);

        }
        /// <summary>
        ///  回调函数
        /// </summary>
        /// <param name="asynchronousResult"></param>
        private void ReadHttpResponseCallback(IAsyncResult asynchronousResult)
        {
            // The same process-wide TLS settings are applied again before EndGetResponse completes
            // the handshake result.
            if (DownloadUrl.Contains("https:"))//有时候会报错
            {
                ServicePointManager.ServerCertificateValidationCallback =
                        delegate (object s, System.Security.Cryptography.X509Certificates.X509Certificate certificate,
                        System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors) { return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None; };
                ServicePointManager.DefaultConnectionLimit = 512;
                ServicePointManager.CheckCertificateRevocationList = false;
                ServicePointManager.Expect100Continue = false;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }
            HttpWebRequest myrequest = null;
            HttpWebResponse myresponse = null;
            Stream responseStream = null;

            try
            {
                myrequest = (HttpWebRequest)asynchronousResult.AsyncState;
                myresponse = (HttpWebResponse)myrequest.EndGetResponse(asynchronousResult);
                // ContentLength is -1 when the server sends no length, so FileSize can be -1 when
                // DownloadStart fires.
                FileSize = (int)myresponse.ContentLength;
                if (DownloadStart != null)
                    DownloadStart(this, null);
                //获取下载文件大小
                responseStream = myresponse.GetResponseStream();

                byte[] bArr = new byte[4096];
                int size;
                int downedbytes = 0;
                // The loop stops on the first 0-byte read, and that read still sets DowloadBytes,
                // raising one last progress event with an unchanged total. For 10000 bytes, reads
                // of 4096, 4096, 1808 and 0 report 4096, 8192, 10000 and 10000.
                do
                {
                    size = responseStream.Read(bArr, 0, (int)bArr.Length);
                    localStream.Write(bArr, 0, size);
                    downedbytes = downedbytes + size;
                    DowloadBytes = downedbytes;
                }
                while (size > 0);
            }
            catch (Exception exp)
            {
                MessageBox.Show(GetWindowHandle(),"下载附件异常:" + exp.Message);
                m_CreateTimeLogTxt("下载单个附件报错了，直接触发完成事件+"+exp.Message+ exp.Data?.ToString()+ exp.StackTrace);
                if (myresponse != null) myresponse.Close();
                if (responseStream != null) responseStream.Close();
                if (localStream != null) localStream.Close();
                // Completed stays false on this path, and the finally block below still runs
                // before the return.
                if (!string.IsNullOrEmpty(SavePath)) File.Delete(SavePath);
                if (DownloadComplete != null)
                {
                    DownloadComplete(this, null);
                }
                //已触发完成事件，不再处理未下载完整的文件
                return;
            }
            finally
            {
                if (myresponse != null) myresponse.Close();
                if (responseStream != null) responseStream.Close();
                if (localStream != null) localStream.Close();
            }
            //释放资源
            Completed = true;

            FileInfo file = null;
            // When LocalFilePath is empty or the file is missing, the download is reported
            // complete with no post-processing.
            if (!string.IsNullOrEmpty(LocalFilePath) && File.Exists(LocalFilePath))
            {
                if (string.IsNullOrEmpty(TargetFilePath))
                    TargetFilePath = LocalFilePath;

                if (File.Exists(LocalFilePath))
                {
                    // The copy happens only for files under co.temp_dir whose target differs, and
                    // it overwrites any existing target.
                    if(LocalFilePath.Contains(co.temp_dir) && TargetFilePath != LocalFilePath)
                    File.Copy(LocalFilePath, TargetFilePath, true);
                }
                // The file type is taken from LocalFilePath, but processing acts on
                // TargetFilePath.
                file = new FileInfo(LocalFilePath);
                //是否需要改状态
                if (downloadtype == "0"&& string.IsNullOrEmpty(co.watermark))
                {
                    //下载无需改状态
                    if (DownloadComplete != null)
                    {
                        m_CreateTimeLogTxt("不需要，直接触发完成事件");
                        DownloadComplete(this, null);
                    }
                }
                else if (file.Extension.ToLower().Equals(".doc") || file.Extension.ToLower().Equals(".docx") || file.Extension.ToLower().Equals(".wps"))
                {
                    m_CreateTimeLogTxt("更改附件状态="+ TargetFilePath);
                    // This method does not raise DownloadComplete on this branch or the PDF
                    // branch.
                    ChangeProtectStatu(TargetFilePath, downloadtype);
                }
                else if (file.Extension.ToLower().Equals(".pdf"))
                {
                    m_CreateTimeLogTxt("更改附件状态="+ TargetFilePath);
                    AddPDFWaterMark(TargetFilePath);
                }
                else
                {
                    if (DownloadComplete != null)
                    {
                        m_CreateTimeLogTxt("不支持改状态直接触发完成事件=" + TargetFilePath);
                        DownloadComplete(this, null);
                    }
                }

            }
            else
            {
                if (DownloadComplete != null)
                {
                    DownloadComplete(this, null);
                }
            }
        }

    }

}
