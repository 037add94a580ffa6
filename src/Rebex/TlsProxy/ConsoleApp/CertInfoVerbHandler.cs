using System.Security.Cryptography.X509Certificates;
using Rebex.Security.Certificates;
using Rebex.TlsProxy;
using Rebex.TlsProxy.ConsoleApp.Cli;

namespace Rebex.TlsProxy.ConsoleApp;

/// <summary>
/// CLI verb handler that shows the certificate at a certificate location.
/// </summary>
internal class CertInfoVerbHandler
{
    /// <summary>
    /// Loads the certificate chain (the private key is not required) and prints each certificate and
    /// the result of the validation for TLS server use. A load error ends in one error line.
    /// </summary>
    public void Show(CertInfoCliOptions options)
    {
        CertificateChain chain;
        try
        {
            // relative paths given on the command line are relative to the current folder
            chain = CertificateLocation.Parse(options.Uri, Environment.CurrentDirectory).LoadChain(new CertificateLoadOptions { RequirePrivateKey = false });
        }
        catch (CertificateLoadException ex)
        {
            throw ex.Report("{Code}: {Message:l}", ex.ErrorCode, ex.Message);
        }

        using (chain)
        {
            for (int i = 0; i < chain.Count; i++)
            {
                Certificate certificate = chain[i];
                Console.WriteLine(i == 0 ? "Certificate:" : $"Issuer certificate {i}:");
                Console.WriteLine($"  Subject:           {certificate.GetSubjectName()}");
                Console.WriteLine($"  Issuer:            {certificate.GetIssuerName()}");
                Console.WriteLine($"  Thumbprint:        {certificate.Thumbprint}");
                Console.WriteLine($"  Valid from:        {certificate.GetEffectiveDate():yyyy-MM-dd HH:mm:ss}");
                Console.WriteLine($"  Valid to:          {certificate.GetExpirationDate():yyyy-MM-dd HH:mm:ss}");
                Console.WriteLine($"  Key algorithm:     {certificate.KeyAlgorithm}{GetKeySize(certificate)}");
                Console.WriteLine($"  Alternative names: {string.Join(", ", certificate.GetAlternativeNames())}");
                Console.WriteLine($"  Private key:       {(certificate.HasPrivateKey() ? "yes" : "no")}");
            }

            ValidationResult result = chain.ValidateNoThrow(CertificateValidationOptions.ServerAuthentication);
            Console.WriteLine($"Validation:          {(result.Valid ? "valid" : $"not valid ({result.Status})")}");
        }
    }

    private static string GetKeySize(Certificate certificate)
    {
        using var rsa = certificate.X509.GetRSAPublicKey();
        using var ecdsa = certificate.X509.GetECDsaPublicKey();
        int size = rsa?.KeySize ?? ecdsa?.KeySize ?? 0;
        return size > 0 ? $" ({size} bits)" : "";
    }
}
