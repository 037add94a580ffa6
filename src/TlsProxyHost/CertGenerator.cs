/*
 * Creates a self-signed certificate chain and its private key from a distinguished-name subject, a
 * key algorithm and size, a hash, a validity in months and a comma-separated alternative-name
 * list. GenerateCertificate first parses and checks the subject and months and builds the name
 * list. It then picks and checks key parameters for the chosen algorithm and generates the key.
 * Finally it fills a CertificateRequestInfo and self-signs it. Every rejected input is thrown as a
 * NotSupportedException passed through ExceptionExtensions.LogAsError.
 */
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;
using Rebex.TlsProxy;
using Serilog;


namespace TlsProxyHost;

internal static class CertGenerator
{
    /// <summary>
    /// Validity ceiling: larger month counts are clamped rather than rejected, so 1500 becomes 1200
    /// (100 years).
    /// </summary>
    private const int MaxMonths = 1200;
    private const string OidNistP256 = "1.2.840.10045.3.1.7";
    private const string OidNistP384 = "1.3.132.0.34";
    private const string OidNistP521 = "1.3.132.0.35";
    private const string OidBrainpoolP256 = "1.3.36.3.3.2.8.1.1.7";
    private const string OidBrainpoolP384 = "1.3.36.3.3.2.8.1.1.11";
    private const string OidBrainpoolP512 = "1.3.36.3.3.2.8.1.1.13";
    private const string OidEd25519 = "1.3.101.112";

    /// <summary>
    /// A keySize of 0 selects the algorithm's default size, while a hashAlgorithm of 0 is replaced
    /// only for RSA and otherwise passed on as is. The key comes back both through privateKey and
    /// attached to the returned chain.
    /// </summary>
    public static CertificateChain GenerateCertificate(string subjectText, KeyAlgorithmType keyAlgorithm, int keySize, HashingAlgorithmId hashAlgorithm, int months, string alternativeNames, out PrivateKeyInfo privateKey)
    {
        SubjectName subject = ParseSubject(subjectText);
        string commonName = subject.GetCommonName();
        // The common name is required even when alternative names are given, because it is the
        // fallback alternative name.
        if (string.IsNullOrWhiteSpace(commonName)) throw ExceptionExtensions.LogAsError(new NotSupportedException("Invalid subject - missing Common Name (CN)."));
        if (months < 1) throw ExceptionExtensions.LogAsError(new NotSupportedException($"Invalid months - must be positive number: {months}."));
        if (months > MaxMonths) months = MaxMonths;
        List<string> names = new List<string>();
        // A null list falls back to the common name alone. An empty or all-blank string yields no
        // names, so no alternative-name extension is set. " a.com, ,b.com" gives a.com and b.com.
        if (alternativeNames is null) names.Add(commonName);
        else
        {
            foreach (string part in alternativeNames.Split(',')) { string name = part.Trim(); if (name.Length > 0) names.Add(name); }
        }
        switch (keyAlgorithm)
        {
            case KeyAlgorithmType.Rsa:
                switch (keySize)
                {
                    // RSA defaults to 4096 bits.
                    case 0: keySize = 4096; break;
                    case 512:
                    // 512 and 1024 are still accepted; only a warning is logged.
                    case 1024: Log.Warning("Key size lower than 2048 is insecure - consider using higher key size, such as 4096."); break;
                    case 2048:
                    case 4096: break;
                    case 8192:
                    case 16384: Log.Warning("Generating key with key size higher than usual can take up to several minutes."); break;
                    default: throw ExceptionExtensions.LogAsError(new NotSupportedException("Invalid key size - RSA keys only accept the following key sizes: 512, 1024, 2048, 4096, 8192, 16384 bits."));
                }
                if (hashAlgorithm == 0) { hashAlgorithm = HashingAlgorithmId.SHA256; }
                using (AsymmetricKeyAlgorithm rsa = new AsymmetricKeyAlgorithm())
                {
                    rsa.GenerateKey(AsymmetricKeyAlgorithmId.RSA, keySize);
                    privateKey = rsa.GetPrivateKey();
                }
                break;
            case KeyAlgorithmType.NistP:
            case KeyAlgorithmType.Brainpool:
                {
                    bool nist = keyAlgorithm == KeyAlgorithmType.NistP;
                    string curve;
                    // The size picks the curve within the family chosen by nist, and 0 means the
                    // 256 curve.
                    switch (keySize)
                    {
                        case 0:
                        case 256: curve = nist ? OidNistP256 : OidBrainpoolP256; break;
                        case 384: curve = nist ? OidNistP384 : OidBrainpoolP384; break;
                        case 521: curve = nist ? OidNistP521 : OidBrainpoolP512; break;
                        default: throw ExceptionExtensions.LogAsError(new NotSupportedException("Invalid key size - ECDSA keys only accept the following key sizes: 256, 384, 521 bits."));
                    }
                    // Only MD5 is rejected here; any other hash, including 0, goes into the
                    // request unchanged.
                    if (hashAlgorithm == HashingAlgorithmId.MD5) throw ExceptionExtensions.LogAsError(new NotSupportedException("Invalid hash algorithm - ECDSA keys cannot be used with MD-5 hashing algorithm."));
                    using (AsymmetricKeyAlgorithm ec = new AsymmetricKeyAlgorithm())
                    {
                        ec.GenerateKey(AsymmetricKeyAlgorithmId.ECDsa, curve);
                        privateKey = ec.GetPrivateKey();
                    }
                    break;
                }
            case KeyAlgorithmType.Ed25519:
                switch (keySize)
                {
                    case 0:
                    case 256: break;
                    default: throw ExceptionExtensions.LogAsError(new NotSupportedException("Invalid key size - Ed25519 keys only accept the following key sizes: 256 bits."));
                }
                // Only 0 or SHA-512 pass, and 0 is kept as 0 rather than replaced.
                if (hashAlgorithm != 0 && hashAlgorithm != HashingAlgorithmId.SHA512) throw ExceptionExtensions.LogAsError(new NotSupportedException("Invalid hash algorithm - Ed25519 keys can be used with SHA-512 hashing algorithm only."));
                using (AsymmetricKeyAlgorithm ed = new AsymmetricKeyAlgorithm())
                {
                    ed.GenerateKey(AsymmetricKeyAlgorithmId.EdDsa, OidEd25519);
                    privateKey = ed.GetPrivateKey();
                }
                break;
            case KeyAlgorithmType.MlDsa:
                {
                    string parameterSet;
                    switch (keySize)
                    {
                        // For ML-DSA the "size" is the parameter-set number, so 65 becomes
                        // "mldsa65" and 0 becomes "mldsa44".
                        case 0: parameterSet = "mldsa44"; break;
                        case 44:
                        case 65:
                        case 87: parameterSet = $"mldsa{keySize}"; break;
                        default: throw ExceptionExtensions.LogAsError(new NotSupportedException("Invalid key size - ML-DSA keys only accept the following key sizes: 44, 65, 87 bits."));
                    }
                    // ML-DSA takes no separate hash, so any non-zero value is refused.
                    if (hashAlgorithm != 0) throw ExceptionExtensions.LogAsError(new NotSupportedException("Invalid use of hash algorithm for ML-DSA key."));
                    using (AsymmetricKeyAlgorithm ml = new AsymmetricKeyAlgorithm())
                    {
                        ml.GenerateKey(AsymmetricKeyAlgorithmId.MLDsa, parameterSet);
                        privateKey = ml.GetPrivateKey();
                    }
                    break;
                }
            default: throw ExceptionExtensions.LogAsError(new NotSupportedException($"Invalid key algorithm ({keyAlgorithm})."));
        }
        CertificateRequestInfo info = new CertificateRequestInfo();
        info.Subject = subject;
        info.HashAlgorithm = hashAlgorithm;
        // NotBefore is set a day back in local time, while NotAfter is counted forward from now.
        info.NotBefore = DateTime.Now.AddDays(-1);
        info.NotAfter = DateTime.Now.AddMonths(months);
        if (names.Count > 0) info.SetAlternativeNames(names.ToArray());
        // The serial number is the 16 bytes of a fresh random GUID.
        info.SetSerialNumber(Guid.NewGuid().ToByteArray());
        info.SetExtendedKeyUsage(new string[] { "1.3.6.1.5.5.7.3.1" });
        info.KeyUsage = KeyUsageFlags.DigitalSignature | KeyUsageFlags.KeyEncipherment | KeyUsageFlags.DataEncipherment;
        CertificateChain chain = CertificateFactory.CreateSelfSigned(info, privateKey);
        // The self-signed chain is given the private key as well, so callers can use the chain
        // alone.
        chain.AssociatePrivateKey(privateKey);
        return chain;
    }

    #region Helper functions

    private static SubjectName ParseSubject(string subjectText)
    {
        // Any parse failure is replaced by a NotSupportedException that quotes the input, and the
        // original exception is dropped.
        try { return new SubjectName(subjectText); }
        catch { throw ExceptionExtensions.LogAsError(new NotSupportedException($"Invalid subject - cannot parse distinguished name: {subjectText}.")); }
    }
    #endregion
}

/// <summary>
/// Key algorithms of generated certificates.
/// </summary>
public enum KeyAlgorithmType
{
    /// <summary>
    /// The meaning of keySize differs per member: RSA bits, NistP and Brainpool curve size, Ed25519
    /// only 256, and the ML-DSA parameter-set number.
    /// </summary>
    Rsa,
    NistP,
    Brainpool,
    Ed25519,
    MlDsa
}
