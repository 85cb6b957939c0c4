// 替身: stands in for the NetCoreServer package (not served here): an HTTP session over TLS.
namespace NetCoreServer
{
    public class HttpsSession : HttpSession
    {
    }
}
