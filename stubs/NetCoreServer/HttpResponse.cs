// 替身: stands in for the NetCoreServer package (not served here). Only the members SelreTo calls.
namespace NetCoreServer
{
    public class HttpResponse
    {
        public string Body { get; private set; }

        public HttpResponse MakeGetResponse(string body)
        {
            return new HttpResponse { Body = body };
        }
    }
}
