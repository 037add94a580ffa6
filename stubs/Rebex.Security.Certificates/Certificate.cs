// Stand-in for the certificate type of the Rebex.Security.Certificates library (not available here),
// written from the callers in this tree; it wraps System.Security.Cryptography.X509Certificates.X509Certificate2.
#pragma warning disable SYSLIB5006 // ML-DSA APIs of .NET 10 are marked experimental
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Rebex.Security.Cryptography;

namespace Rebex.Security.Certificates
{
	/// <summary>Algorithm of a certificate's public key.</summary>
	public enum KeyAlgorithm
	{
		RSA = 0,
		DSA = 1,
		ECDsa = 2,
		EdDsa = 3,
		MLDsa = 4,
		Unsupported = -1,
	}

	/// <summary>An X.509 certificate, possibly with its private key.</summary>
	public class Certificate : IDisposable
	{
		private const string OidCommonName = "2.5.4.3";
		private const string OidEnhancedUsage = "2.5.29.37";

		public Certificate(X509Certificate2 certificate)
		{
			X509 = certificate ?? throw new ArgumentNullException(nameof(certificate));
			Thumbprint = certificate.Thumbprint;
		}

		/// <summary>The .NET certificate (for SslStream and the like).</summary>
		public X509Certificate2 X509 { get; }

		/// <summary>SHA-1 thumbprint as upper-case hex (still readable after Dispose).</summary>
		public string Thumbprint { get; }

		public KeyAlgorithm KeyAlgorithm => X509.PublicKey.Oid.Value switch
		{
			"1.2.840.113549.1.1.1" => KeyAlgorithm.RSA,
			"1.2.840.10040.4.1" => KeyAlgorithm.DSA,
			"1.2.840.10045.2.1" => KeyAlgorithm.ECDsa,
			"1.3.101.112" or "1.3.101.113" => KeyAlgorithm.EdDsa,
			"2.16.840.1.101.3.4.3.17" or "2.16.840.1.101.3.4.3.18" or "2.16.840.1.101.3.4.3.19" => KeyAlgorithm.MLDsa,
			_ => KeyAlgorithm.Unsupported,
		};

		public bool HasPrivateKey() => X509.HasPrivateKey;

		public string GetSubjectName() => X509.Subject;

		public string GetIssuerName() => X509.Issuer;

		public DateTime GetEffectiveDate() => X509.NotBefore;

		public DateTime GetExpirationDate() => X509.NotAfter;

		/// <summary>All common names (CN) of the subject.</summary>
		public string[] GetCommonNames()
		{
			return X509.SubjectName.EnumerateRelativeDistinguishedNames()
				.Where(rdn => !rdn.HasMultipleElements && rdn.GetSingleElementType().Value == OidCommonName)
				.Select(rdn => rdn.GetSingleElementValue() ?? "")
				.ToArray();
		}

		/// <summary>OIDs of the enhanced key usage extension, or null when the certificate has none.</summary>
		public string[]? GetEnhancedUsage()
		{
			if (X509.Extensions[OidEnhancedUsage] is not X509EnhancedKeyUsageExtension usage)
				return null;
			return usage.EnhancedKeyUsages.Cast<Oid>().Select(oid => oid.Value!).ToArray();
		}

		/// <summary>DNS names and IP addresses of the subject alternative name extension.</summary>
		public string[] GetAlternativeNames()
		{
			if (X509.Extensions.OfType<X509SubjectAlternativeNameExtension>().FirstOrDefault() is not { } san)
				return Array.Empty<string>();
			return san.EnumerateDnsNames().Concat(san.EnumerateIPAddresses().Select(ip => ip.ToString())).ToArray();
		}

		/// <summary>Signs data with the private key (throws when there is none or it cannot sign).</summary>
		public byte[] Sign(byte[] data, SignatureParameters parameters)
		{
			HashAlgorithmName hash = HashAlgorithmName.SHA256;
			switch (KeyAlgorithm)
			{
				case KeyAlgorithm.RSA:
					using (RSA rsa = X509.GetRSAPrivateKey() ?? throw NoKey())
						return rsa.SignData(data, hash, parameters.PaddingScheme == SignaturePaddingScheme.Pss ? RSASignaturePadding.Pss : RSASignaturePadding.Pkcs1);
				case KeyAlgorithm.ECDsa:
					using (ECDsa ecdsa = X509.GetECDsaPrivateKey() ?? throw NoKey())
						return ecdsa.SignData(data, hash);
				case KeyAlgorithm.DSA:
					using (DSA dsa = X509.GetDSAPrivateKey() ?? throw NoKey())
						return dsa.SignData(data, hash);
				case KeyAlgorithm.MLDsa:
					using (System.Security.Cryptography.MLDsa mldsa = X509.GetMLDsaPrivateKey() ?? throw NoKey())
						return mldsa.SignData(data);
				default:
					throw new NotSupportedException($"Key algorithm {X509.PublicKey.Oid.FriendlyName ?? X509.PublicKey.Oid.Value} is not supported on this platform.");
			}
		}

		private static CryptographicException NoKey() => new CryptographicException("The certificate has no private key.");

		public override string ToString() => X509.Subject;

		public void Dispose()
		{
			X509.Dispose();
		}
	}
}
