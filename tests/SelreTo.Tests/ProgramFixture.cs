using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace SelreTo.Tests
{
    // Starts SelreTo once, as Program.Main does, on two free loopback ports.
    public class ProgramFixture
    {
        public int HttpPort { get; }
        public int HttpsPort { get; }

        public ProgramFixture()
        {
            HttpPort = FreePort();
            HttpsPort = FreePort();
            ServicePointManager.ServerCertificateValidationCallback = (s, c, ch, e) => true;
            var main = new Thread(() => Program.Main(new[] { HttpPort.ToString(), HttpsPort.ToString() })) { IsBackground = true };
            main.SetApartmentState(ApartmentState.STA);
            main.Start();
            for (int i = 0; i < 100 && !Listening(HttpsPort); i++)
                Thread.Sleep(100);
        }

        public string Get(string pathAndQuery, bool https = false)
        {
            string url = https ? "https://127.0.0.1:" + HttpsPort : "http://127.0.0.1:" + HttpPort;
            var request = (HttpWebRequest)WebRequest.Create(url + "/" + pathAndQuery);
            request.Timeout = 60000;
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }

        private static int FreePort()
        {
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

    [CollectionDefinition("program")]
    public class ProgramCollection : ICollectionFixture<ProgramFixture> { }
}
