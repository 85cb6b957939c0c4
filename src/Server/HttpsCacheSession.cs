/*
 * Passes each request's URL and response to IndiDocXServer.DispatchRequest, with this session in
 * the HTTPS slot and null for HTTP.
 */
using NetCoreServer;

namespace SelreTo
{
    //https会话：把请求地址交给主窗体分发
    public class HttpsCacheSession : HttpsSession
    {
        private readonly IndiDocXServer form;

        public HttpsCacheSession(IndiDocXServer form)
        {
            this.form = form;
        }

        protected override void OnReceivedRequest(HttpRequest request)
        {
            form.DispatchRequest(request.Url, Response, null, this);
        }
    }
}
