/*
 * A plain HTTP listener on an address and port that gives each connection a session bound to the
 * same IndiDocXServer.
 */
using System.Net;
using NetCoreServer;

namespace SelreTo
{
    public class HttpCacheServer : HttpServer
    {
        private readonly IndiDocXServer form;

        public HttpCacheServer(IndiDocXServer form, IPAddress address, int port) : base(address, port)
        {
            this.form = form;
        }

        protected override HttpSession CreateSession()
        {
            return new HttpCacheSession(form);
        }
    }
}
