using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using NetCoreServer;

namespace SelreTo
{
    public partial class IndiDocXServer : Form
    {
        //主文档UNID的长度
        public const int MainDocUnidLength = 32;

        //每个请求线程各自的页面参数
        [ThreadStatic]
        public static NameValueCollection param;
        /// <summary>
        /// Unlike param, these fields are shared by every request thread.
        /// </summary>
        public static string Referer;
        public static ControlObject activeco;
        public static ControlObject ftpco;
        public static string addoredit;
        public static bool CanUpload = true;
        public static string FilesStatus;
        public static int needuploadcount;
        public static INIClass ini;
        //升级程序的配置文件，放在程序目录下
        public static string iniPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update.ini");
        public static FtpFileCollection filelist = new FtpFileCollection();
        public static List<FtpServer> uploadservers = new List<FtpServer>();
        public static FtpFile downloadftpfile;
        public static long minsizemb = 0;
        public static long maxsizemb = 2048;
        public static long minsizebyte = 0;
        /// <summary>
        /// The L keeps this in long: 2048 * 1024 * 1024 = 2147483648 exceeds int.MaxValue.
        /// </summary>
        public static long maxsizebyte = 2048L * 1024 * 1024;
        public static string Md5CheckUrl;
        //base64字符表
        public static string base64chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/=";
        //页面控件集合，按sid区分
        public static ControlObjectCollection controls = new ControlObjectCollection();

        /// <summary>
        /// FindWindow is declared under another name here, taking a window caption.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "FindWindow", SetLastError = true)]
        static extern IntPtr FindWindowByCaption(IntPtr ZeroOnly, string lpWindowName);

        private HttpCacheServer httpserver;
        private HttpsCacheServer httpsserver;
        private System.Threading.Timer checktimer;

        /// <summary>
        /// Both servers listen on loopback only. A failure inside the try leaves any server already
        /// started still running. The check timer is created regardless; it first fires after 60 s
        /// and then every 60 s.
        /// </summary>
        public IndiDocXServer(int httpport, int httpsport)
        {
            Text = "SelreTo " + getVersion();
            try
            {
                httpserver = new HttpCacheServer(this, IPAddress.Loopback, httpport);
                httpserver.Start();
                X509Certificate2 cert = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SelreTo.pfx"), "SelreTo");
                // Only TLS 1.2 is accepted.
                SslContext context = new SslContext(SslProtocols.Tls12, cert);
                httpsserver = new HttpsCacheServer(this, context, IPAddress.Loopback, httpsport);
                httpsserver.Start();
                m_CreateDebugLogTxt("服务启动 http=" + httpport + " https=" + httpsport, true);
            }
            catch (Exception ex)
            {
                getError(ex);
            }
            checktimer = new System.Threading.Timer(timerCheck, null, 60000, 60000);
        }

        /// <summary>
        /// Owner for dialogs shown from this server. The handle is read fresh each time, so dialogs
        /// belong to whichever window is in front at that moment.
        /// </summary>
        public class ForegroundWindow : IWin32Window
        {
            [DllImport("user32.dll")]
            private static extern IntPtr GetForegroundWindow();

            private static readonly ForegroundWindow _window = new ForegroundWindow();

            public static IWin32Window Instance
            {
                get { return _window; }
            }

            public IntPtr Handle
            {
                get { return GetForegroundWindow(); }
            }
        }
    }
}
