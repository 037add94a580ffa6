/*
 * Creates a certificate chain and private key from the command options and writes them next to one
 * base path as .pfx, .crt and .key files. The .pfx and .crt paths are checked before and after
 * generation, and existing files are kept unless overwrite is set. Ed25519 output skips the
 * PKCS#12 file and removes any old one, so the PEM .crt becomes the certificate file that is
 * reported.
 */
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;
using Rebex.TlsProxy;
using Rebex.TlsProxy.ConsoleApp.Cli;
using Serilog;
using TlsProxyHost;

namespace Rebex.TlsProxy.ConsoleApp;

/// <summary>
/// CLI verb handler for certificate generation.
/// </summary>
internal class GenerateCertVerbHandler
{
    /// <summary>
    /// Generates a certificate and exports it to a file.
    /// </summary>
    public void Generate(CertGenCliOptions options)
    {
        // One base name gives all three output paths; e.g. "site" becomes "<cwd>/site.pfx", ".crt"
        // and ".key".
        string baseName = Path.GetFullPath(options.FileName);
        string pfx = baseName + ".pfx";
        string crt = baseName + ".crt";
        string key = baseName + ".key";

        // Checking before generating avoids the key-generation work when the files already exist.
        if (!options.Overwrite && IsExistingFile(pfx, crt))
            return;

        CertificateChain bundle;
        PrivateKeyInfo privateKey;
        try
        {
            bundle = CertGenerator.GenerateCertificate(options.Subject, options.KeyAlgorithm, options.KeySize, options.Hash, options.Months, options.AlternativeHostnames, out privateKey);
        }
        catch (NotSupportedException ex) when (!ex.UpdateIsReported(false))
        {
            // what .NET cannot make here (Ed25519, ML-DSA without OpenSSL 3.5, MD5/SHA-1 signatures) ends in one error line
            throw ex.LogAsError();
        }

        // A second check after generation keeps a file that appeared in the meantime from being
        // overwritten. Only .pfx and .crt are checked; the .key file is written over without a
        // check.
        if (!options.Overwrite && IsExistingFile(pfx, crt))
            return;

        string certFile = crt;
        // Removing an old .pfx stops a stale certificate from staying beside the new Ed25519 .crt
        // and .key.
        if (options.KeyAlgorithm == KeyAlgorithmType.Ed25519)
        {
            // ED25519 keys are stored in .crt, not .pfx
            if (File.Exists(pfx)) File.Delete(pfx);
        }
        else
        {
            bundle.Save(pfx, CertificateFormat.Pkcs12, options.Password);
            certFile = pfx;
        }
        bundle.Save(crt, CertificateFormat.Pem);
        // The key file uses the same password as the .pfx, in the key format chosen in the
        // options.
        privateKey.Save(key, options.Password, options.KeyFormat);

        Log.Information("Generated {KeyAlgorithm} certificate and saved to {Path}.", GetKeyAlgorithmName(options.KeyAlgorithm), certFile);
    }

    private string GetKeyAlgorithmName(KeyAlgorithmType type)
    {
        // Unknown enum values are shown in quotes by their name.
        return type switch
        {
            KeyAlgorithmType.Rsa => "RSA",
            KeyAlgorithmType.NistP => "ECDSA (NIST-P)",
            KeyAlgorithmType.Brainpool => "ECDSA (Brainpool)",
            KeyAlgorithmType.Ed25519 => "Ed25519",
            KeyAlgorithmType.MlDsa => "ML-DSA",
            _ => $"'{type}'"
        };
    }

    private bool IsExistingFile(string pfx, string crt)
    {
        // The .pfx is checked first, so when both exist only the .pfx path is named in the error.
        string? existingFile = File.Exists(pfx) ? pfx : (File.Exists(crt) ? crt : null);
        if (existingFile != null)
        {
            Log.Error("File {Path} already exists. Use {option} to overwrite files.", existingFile, "--overwrite true");
            return true;
        }

        return false;
    }
}
