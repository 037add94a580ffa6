/*
 * Extension helpers that test a CertificateCheck value for the AcceptAll flag and convert it to
 * Rebex certificate validation options.
 */
using Rebex.Security.Certificates;
using Rebex.TlsProxy.Configuration.Model;

namespace Rebex.TlsProxy;

public static class CertificateCheckExtensions
{
    private const CertificateCheck ValidationOptionsMask = (CertificateCheck) 0xFFFFFFFFL;

    public static bool AcceptsAll (this CertificateCheck value)
    {
        return (value & CertificateCheck.AcceptAll) != 0;
    }

    public static CertificateValidationOptions ToValidationOptions (this CertificateCheck value)
    {
        // Only the low 32 bits carry over, so any flags above them are dropped.
        return (CertificateValidationOptions) (int) ((long) value & 0xFFFFFFFFL);
    }
}
