using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace SelreTo.Tests
{
    // Starts SelreTo once, as Program.Main does, on two free loopback ports, and the Domino stand-in beside it.
    public class ProgramFixture
    {
        public int HttpPort { get; }
        public int HttpsPort { get; }
        public DominoServer.DominoServer Domino { get; }
        public string DominoFolder { get; }
        public string BaseHost { get; }
        /// <summary>
        /// Every seeded fileinfo string starts with this 32-character unid.
        /// </summary>
        public const string MainDocUnid = "0123456789ABCDEF0123456789ABCDEF";

        public ProgramFixture()
        {
            // A GUID-named folder keeps stored documents from mixing with other runs.
            DominoFolder = Path.Combine(Path.GetTempPath(), "domino-" + Guid.NewGuid().ToString("N"));
            int dominoPort = FreePort();
            BaseHost = "http://127.0.0.1:" + dominoPort;
            Domino = new DominoServer.DominoServer(dominoPort, DominoFolder);
            Domino.Start();
            HttpPort = FreePort();
            HttpsPort = FreePort();
            // Process-wide: any certificate the local HTTPS listener presents is accepted, so
            // Get(..., true) can reach it.
            ServicePointManager.ServerCertificateValidationCallback = (s, c, ch, e) => true;
            // The default limit of 2 connections per host would queue the 16 parallel requests in
            // StartTests.
            ServicePointManager.DefaultConnectionLimit = 64;
            // 测试宿主里System.Drawing会先按名字找user32.dll；先从程序目录加载替身libuser32.so
            IntPtr foreground = IndiDocXServer.ForegroundWindow.Instance.Handle;
            // STA is set before Start because the apartment can't change once the thread runs; as
            // a background thread it doesn't keep the test process alive.
            var main = new Thread(() => Program.Main(new[] { HttpPort.ToString(), HttpsPort.ToString() })) { IsBackground = true };
            main.SetApartmentState(ApartmentState.STA);
            main.Start();
            // Polls for up to 100 × 100 ms = 10 s; if the port never opens, the constructor
            // returns anyway and later requests fail.
            for (int i = 0; i < 100 && !Listening(HttpsPort); i++)
                Thread.Sleep(100);
        }

        public string Get(string pathAndQuery, bool https = false)
        {
            string url = https ? "https://127.0.0.1:" + HttpsPort : "http://127.0.0.1:" + HttpPort;
            // A non-success status makes GetResponse throw a WebException instead of returning a
            // body.
            var request = (HttpWebRequest)WebRequest.Create(url + "/" + pathAndQuery);
            request.Timeout = 60000;
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }

        // 页面参数：sid、回调和Domino地址
        public string Page(string sid)
        {
            // The cookie is escaped because its ';', '=' and space would otherwise split the query
            // string.
            return "sid=" + sid + "&callback=cb&base_host=" + BaseHost + "&DbPath=db.nsf&DocForm=frmAttach&MainDocUNID=" + MainDocUnid + "&UserName=tester&cookie=" + Uri.EscapeDataString("DomAuthSessId=ABC; lang=zh");
        }

        // 在Domino里建一个附件，并在页面sid上加载它，返回附件的DocUnid
        public string Seed(string sid, string fileUnid, string fileName, string content)
        {
            return Seed(sid, fileUnid, fileName, Encoding.UTF8.GetBytes(content));
        }

        public string Seed(string sid, string fileUnid, string fileName, byte[] content)
        {
            // The same tagged string is stored in Domino and then resent in the init call;
            // file_size is the byte count, so "good" seeds 4.
            string qs = MainDocUnid + "<file_unid>" + fileUnid + "</file_unid><file_name>" + fileName + "</file_name><file_size>" + content.Length
                + "</file_size><file_create>2020-01-02 03:04:05</file_create><CatNum>0</CatNum><UpdateInfo>seeded</UpdateInfo>";
            string docUnid = Domino.AddDocument(qs, content);
            // The fileinfo is wrapped in "<b>!>…</b>" with the doc_unid returned by Domino
            // appended, which loads the attachment on the control object of this sid.
            Get("init?" + Page(sid) + "&fileinfo=" + Uri.EscapeDataString("<b>!>" + qs + "<doc_unid>" + docUnid + "</doc_unid></b>"));
            return docUnid;
        }

        // 每次运行用新的sid，临时文件夹里的缓存附件不会被下次运行用到
        public string NewSid(string name)
        {
            return name + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        public ControlObject Co(string sid)
        {
            // First throws if no control object has this sid yet, so a request with the sid must
            // come first.
            return IndiDocXServer.controls.First(c => c.sid == sid);
        }

        public string DominoFile(string docUnid, string name = "file")
        {
            string path = Path.Combine(Domino.DocFolder(docUnid), name);
            // Gives null instead of throwing when the document has no such file.
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        // 像用户一样回答对话框：等它出现，输入路径回车；text为空时按Esc取消
        public void AnswerDialog(string title, string text)
        {
            Xdo("windowfocus " + WaitWindow(title));
            // The pause lets the focus change take effect before keys are sent.
            Thread.Sleep(500);
            if (text == null)
                Xdo("key Escape");
            else
            {
                // The quotes keep a path with spaces as one xdotool argument; the 20 ms per key
                // gives the dialog time to take each character.
                Xdo("type --delay 20 \"" + text + "\"");
                Xdo("key Return");
            }
        }

        // 文件夹对话框里点"Personal"(用户目录)，再点确定
        public void ChoosePersonalFolder()
        {
            Xdo("mousemove --window " + WaitWindow("Browse For Folder") + " 100 86 click 1");
            Thread.Sleep(500);
            ClickOk();
        }

        // 打开对话框里进入文件夹，点选第一个文件，按住Shift按下箭头加选第二个，回车
        public void ChooseTwoFiles(string folder)
        {
            string id = WaitWindow("Open");
            Xdo("windowfocus " + id);
            Thread.Sleep(500);
            Xdo("type --delay 20 \"" + folder + "\"");
            Xdo("key Return");
            Thread.Sleep(1000);
            Xdo("mousemove --window " + id + " 138 46 click 1");
            Thread.Sleep(300);
            // Shift分开按下和松开，mono才认出是加选
            Xdo("keydown shift");
            Thread.Sleep(200);
            Xdo("key Down");
            Thread.Sleep(200);
            Xdo("keyup shift");
            Thread.Sleep(300);
            Xdo("key Return");
        }

        // 点消息框的确定按钮，返回消息框是否出现
        public bool ClickOk()
        {
            // When no "OK" window shows up within the wait, the id is empty and the method returns
            // false.
            string id = WaitWindow("OK");
            Xdo("mousemove --window " + id + " 10 10 click 1");
            return id != "";
        }

        private static string WaitWindow(string title)
        {
            string id = "";
            // Up to 150 tries × 100 ms = 15 s; the ^…$ anchors make the title an exact match, and
            // only the first matching window id is kept.
            for (int i = 0; i < 150 && id == ""; i++)
            {
                id = Xdo("search --onlyvisible --name \"^" + title + "$\"").Split('\n')[0].Trim();
                if (id == "") Thread.Sleep(100);
            }
            return id;
        }

        private static string Xdo(string args)
        {
            var psi = new System.Diagnostics.ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var proc = System.Diagnostics.Process.Start(psi))
            {
                // Standard output is read to the end before WaitForExit so a full pipe cannot
                // block the child.
                string output = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
                return output;
            }
        }

        private static int FreePort()
        {
            // Port 0 lets the OS pick a free port; it is released again before the server binds
            // it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static bool Listening(int port)
        {
            try
            {
                using (var c = new TcpClient()) { c.Connect(IPAddress.Loopback, port); return true; }
            }
            catch (SocketException) { return false; }
        }
    }

    /// <summary>
    /// The collection name ties every [Collection("program")] class to one fixture instance, and
    /// xUnit doesn't run tests of the same collection in parallel.
    /// </summary>
    [CollectionDefinition("program")]
    public class ProgramCollection : ICollectionFixture<ProgramFixture> { }
}
