/*
 * The TLS listener: it serves on an address and port using the given SslContext, with each session
 * tied to the same IndiDocXServer.
 */
using System.Net;
using NetCoreServer;

namespace SelreTo
{
    public class HttpsCacheServer : HttpsServer
    {
        private readonly IndiDocXServer form;

        public HttpsCacheServer(IndiDocXServer form, SslContext context, IPAddress address, int port) : base(context, address, port)
        {
            this.form = form;
        }

        protected override HttpSession CreateSession()
        {
            return new HttpsCacheSession(form);
        }
    }
}
