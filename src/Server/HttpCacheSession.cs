/*
 * Passes each request's URL and response, with this session in the HTTP slot and null for HTTPS,
 * to IndiDocXServer.DispatchRequest.
 */
using NetCoreServer;

namespace SelreTo
{
    //http会话：把请求地址交给主窗体分发
    public class HttpCacheSession : HttpSession
    {
        private readonly IndiDocXServer form;

        public HttpCacheSession(IndiDocXServer form)
        {
            this.form = form;
        }

        protected override void OnReceivedRequest(HttpRequest request)
        {
            form.DispatchRequest(request.Url, Response, this, null);
        }
    }
}
