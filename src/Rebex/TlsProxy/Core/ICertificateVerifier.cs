using Rebex.Net;
using Rebex.Security.Certificates;

namespace Rebex.TlsProxy.Core
{
    /// <summary>
    /// Verifies the certificate chain a TLS peer sent (or null when it sent none); anything but
    /// <see cref="TlsCertificateAcceptance.Accept"/> refuses the peer.
    /// </summary>
    public interface ICertificateVerifier
    {
        TlsCertificateAcceptance Verify(TunnelChannel connection, string hostName, CertificateChain chain);
    }
}
