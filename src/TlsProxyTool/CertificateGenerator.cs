/*
 * Creates a new key pair and a certificate for TLS server use from a subject string, a key
 * algorithm, a size, a hash and a validity in months. Generate first checks the subject and the
 * months value and builds the list of alternative names. It then turns the size and hash for the
 * chosen algorithm into a generator argument, creating the private key, which is returned through
 * the out parameter. Finally it fills a CertificateTemplate, has CertificateIssuer issue it with
 * that key, and attaches the key to the result. Each invalid input is passed to
 * ErrorReporter.Report, and the exception it returns is thrown.
 */
namespace TlsProxyTool;

using System;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;
using Serilog;

/// <summary>
/// Creates certificate and key pair for server authentication.
/// </summary>
internal static class CertificateGenerator
{
    /// <summary>
    /// Upper bound for the validity period: 1200 months is 100 years. Larger requests are silently
    /// clamped rather than rejected.
    /// </summary>
    private const int MaxMonths = 1200;
    private const string NistP256Oid = "1.2.840.10045.3.1.7";
    private const string NistP384Oid = "1.3.132.0.34";
    private const string NistP521Oid = "1.3.132.0.35";
    private const string BrainpoolP256Oid = "1.3.36.3.3.2.8.1.1.7";
    private const string BrainpoolP384Oid = "1.3.36.3.3.2.8.1.1.11";
    private const string BrainpoolP512Oid = "1.3.36.3.3.2.8.1.1.13";
    private const string Ed25519Oid = "1.3.101.112";

    /// <summary>
    /// The privateKey out parameter is assigned in each algorithm branch that does not throw, which
    /// lets the template step use it.
    /// </summary>
    public static ProxyCertificate Generate
        (string subject, KeyAlgorithmType keyAlgorithm, int keySize, HashingAlgorithmId hashAlgorithm,
            int months, string alternativeNames, out PrivateKeyInfo privateKey)
    {
        SubjectName subjectName = ParseSubject(subject);
        string commonName = subjectName.GetCommonName();
        if (string.IsNullOrWhiteSpace(commonName))
            throw ErrorReporter.Report(new NotSupportedException("Invalid subject - missing Common Name (CN)."));

        if (months < 1)
            throw ErrorReporter.Report(new NotSupportedException($"Invalid months - must be positive number: {months}."));

        if (months > MaxMonths)
            months = MaxMonths;

        System.Collections.Generic.List<string> names = new();
        // With no alternative-names argument, the common name becomes the only alternative name.
        // An empty string instead yields no names, so SetAlternativeNames is skipped below.
        if (alternativeNames == null)
        {
            names.Add(commonName);
        }
        else
        {
            // Entries are comma-separated, trimmed, and dropped if blank. For example, "host1,
            // ,host2" gives two names.
            foreach (string part in alternativeNames.Split(','))
            {
                string name = part.Trim();
                if (name.Length > 0) names.Add(name);
            }
        }

        switch (keyAlgorithm)
        {
            case KeyAlgorithmType.rsa:
                switch (keySize)
                {
                    // A size of 0 means the caller chose no size. For RSA this becomes 4096, and a
                    // missing hash becomes SHA256.
                    case 0: keySize = 4096; break;
                    case 512 or 1024: Log.Warning("Key size lower than 2048 is insecure - consider using higher key size, such as 4096."); break;
                    case 2048 or 4096: break;
                    case 8192 or 16384: Log.Warning("Generating key with key size higher than usual can take up to several minutes."); break;
                    default: throw ErrorReporter.Report(new NotSupportedException("Invalid key size - RSA keys only accept the following key sizes: 512, 1024, 2048, 4096, 8192, 16384 bits."));
                }
                if (hashAlgorithm == HashingAlgorithmId.None) hashAlgorithm = HashingAlgorithmId.SHA256;
                using (AsymmetricKeyAlgorithm akRSA = new())
                {
                    akRSA.GenerateKey(AsymmetricKeyAlgorithmId.RSA, keySize);
                    privateKey = akRSA.GetPrivateKey();
                }
                break;
            case KeyAlgorithmType.ecdsa:
            case KeyAlgorithmType.ecdsa_sha2:
                // The ecdsa type selects the NIST curve constants and ecdsa_sha2 selects the
                // Brainpool ones. The key size only picks which constant is used, so 0 and 256
                // both map to the 256 curve.
                bool isNistCurve = keyAlgorithm == KeyAlgorithmType.ecdsa;
                string curve;
                switch (keySize)
                {
                    case 0 or 256: curve = isNistCurve ? NistP256Oid : BrainpoolP256Oid; break;
                    case 384: curve = isNistCurve ? NistP384Oid : BrainpoolP384Oid; break;
                    case 521: curve = isNistCurve ? NistP521Oid : BrainpoolP512Oid; break;
                    default: throw ErrorReporter.Report(new NotSupportedException("Invalid key size - ECDSA keys only accept the following key sizes: 256, 384, 521 bits."));
                }
                // For ECDSA only MD5 is refused, and any other hash value, None included, is
                // passed to the template unchanged.
                if (hashAlgorithm == HashingAlgorithmId.MD5) throw ErrorReporter.Report(new NotSupportedException("Invalid hash algorithm - ECDSA keys cannot be used with MD-5 hashing algorithm."));
                using (AsymmetricKeyAlgorithm akEC = new())
                {
                    akEC.GenerateKey(AsymmetricKeyAlgorithmId.ECDsa, curve);
                    privateKey = akEC.GetPrivateKey();
                }
                break;
            case KeyAlgorithmType.ed25519:
                string edCurve;
                switch (keySize)
                {
                    case 0 or 256: edCurve = Ed25519Oid; break;
                    default: throw ErrorReporter.Report(new NotSupportedException("Invalid key size - Ed25519 keys only accept the following key sizes: 256 bits."));
                }
                // Ed25519 accepts only None or SHA512 as the hash, and None is not replaced before
                // it reaches the template.
                if (hashAlgorithm is not (HashingAlgorithmId.None or HashingAlgorithmId.SHA512))
                    throw ErrorReporter.Report(new NotSupportedException("Invalid hash algorithm - Ed25519 keys can be used with SHA-512 hashing algorithm only."));
                using (AsymmetricKeyAlgorithm akEd = new())
                {
                    akEd.GenerateKey(AsymmetricKeyAlgorithmId.EdDsa, edCurve);
                    privateKey = akEd.GetPrivateKey();
                }
                break;
            case KeyAlgorithmType.mldsa:
                string parameterSet;
                switch (keySize)
                {
                    // For ML-DSA the size names the parameter set, for example 65 gives "mldsa65",
                    // and 0 falls back to "mldsa44". Any hash other than None is refused.
                    case 0: parameterSet = "mldsa44"; break;
                    case 44 or 65 or 87: parameterSet = "mldsa" + keySize; break;
                    default: throw ErrorReporter.Report(new NotSupportedException("Invalid key size - ML-DSA keys only accept the following key sizes: 44, 65, 87 bits."));
                }
                if (hashAlgorithm != HashingAlgorithmId.None) throw ErrorReporter.Report(new NotSupportedException($"Invalid use of hash algorithm for ML-DSA key."));

                using (AsymmetricKeyAlgorithm akML = new())
                {
                    akML.GenerateKey(AsymmetricKeyAlgorithmId.MLDsa, parameterSet);
                    privateKey = akML.GetPrivateKey();
                }
                break;
            default: throw ErrorReporter.Report(new NotSupportedException($"Invalid key algorithm ({keyAlgorithm})."));
        }

        CertificateTemplate template = new();
        template.Subject = subjectName;
        template.SignatureHashAlgorithm = hashAlgorithm;
        // The start date is backdated by one day, while the end date counts from now. Both use
        // local time.
        template.EffectiveDate = DateTime.Now.AddDays(-1);
        template.ExpirationDate = DateTime.Now.AddMonths(months);
        if (names.Count > 0) template.SetAlternativeNames(names.ToArray());
        // The serial number is the 16 bytes of a fresh random GUID.
        template.SetSerialNumber(Guid.NewGuid().ToByteArray());
        template.SetExtendedUsage(["1.3.6.1.5.5.7.3.1"]);
        template.KeyUsage = CertificateKeyUsage.TlsServer;
        // The same private key is used to issue the certificate and is then attached to the issued
        // certificate before it is returned.
        ProxyCertificate cert = CertificateIssuer.Issue(template, privateKey);
        cert.AttachPrivateKey(privateKey);
        return cert;
    }

    /// <summary>
    /// Any exception from the SubjectName constructor is replaced by a NotSupportedException that
    /// quotes the subject text. The original exception is not kept.
    /// </summary>
    private static SubjectName ParseSubject(string subject)
    {
        try
        {
            return new SubjectName(subject);
        }
        catch
        {
            throw ErrorReporter.Report(new NotSupportedException("Invalid subject - cannot parse distinguished name: " + subject + "."));
        }
    }
}
