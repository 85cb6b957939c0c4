// 替身: stands in for the NetCoreServer package (not served here): the server certificate and protocols.
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace NetCoreServer
{
    public class SslContext
    {
        public SslProtocols Protocols { get; }
        public X509Certificate2 Certificate { get; }

        public SslContext(SslProtocols protocols, X509Certificate2 certificate)
        {
            Protocols = protocols;
            Certificate = certificate;
        }
    }
}
