// 替身: stands in for the NetCoreServer package (not served here): the HTTP server over TLS (SslStream).
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;

namespace NetCoreServer
{
    public class HttpsServer : HttpServer
    {
        public SslContext Context { get; }

        public HttpsServer(SslContext context, IPAddress address, int port) : base(address, port)
        {
            Context = context;
        }

        protected override HttpSession CreateSession()
        {
            return new HttpsSession();
        }

        protected override Stream OpenStream(TcpClient client)
        {
            var ssl = new SslStream(client.GetStream(), false);
            ssl.AuthenticateAsServer(Context.Certificate, false, Context.Protocols, false);
            return ssl;
        }
    }
}
