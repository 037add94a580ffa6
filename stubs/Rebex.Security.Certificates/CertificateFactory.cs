// Stand-in for the certificate-issuing types of the Rebex.Security.Certificates library (not available here),
// written from the callers in this tree; it works through System.Security.Cryptography.X509Certificates.CertificateRequest.
#pragma warning disable SYSLIB5006 // ML-DSA APIs of .NET 10 are marked experimental
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Rebex.Security.Cryptography;

namespace Rebex.Security.Certificates
{
	/// <summary>A distinguished name such as "CN=example.com, O=Example".</summary>
	public class SubjectName
	{
		public SubjectName(string name)
		{
			Name = new X500DistinguishedName(name);
		}

		public X500DistinguishedName Name { get; }

		/// <summary>The first common name (CN), or null.</summary>
		public string? GetCommonName()
		{
			return Name.EnumerateRelativeDistinguishedNames()
				.Where(rdn => !rdn.HasMultipleElements && rdn.GetSingleElementType().Value == "2.5.4.3")
				.Select(rdn => rdn.GetSingleElementValue())
				.FirstOrDefault();
		}

		public override string ToString() => Name.Name;
	}

	/// <summary>Key usage bits (the values of X.509).</summary>
	[Flags]
	public enum KeyUsageFlags
	{
		None = 0,
		DataEncipherment = 0x10,
		KeyEncipherment = 0x20,
		DigitalSignature = 0x80,
	}

	/// <summary>What a new certificate is to contain.</summary>
	public class CertificateRequestInfo
	{
		private string[]? alternativeNames;
		private byte[]? serialNumber;
		private string[]? extendedKeyUsage;

		public SubjectName Subject { get; set; }

		public HashingAlgorithmId HashAlgorithm { get; set; }

		public DateTime NotBefore { get; set; }

		public DateTime NotAfter { get; set; }

		public KeyUsageFlags KeyUsage { get; set; }

		/// <summary>DNS names or IP addresses.</summary>
		public void SetAlternativeNames(string[] names) => alternativeNames = names;

		public void SetSerialNumber(byte[] serial) => serialNumber = serial;

		public void SetExtendedKeyUsage(string[] oids) => extendedKeyUsage = oids;

		internal CertificateRequest CreateRequest(IDisposable key)
		{
			CertificateRequest request = key switch
			{
				RSA rsa => new CertificateRequest(Subject.Name, rsa, SignatureHash(HashAlgorithmName.SHA256), RSASignaturePadding.Pkcs1),
				ECDsa ecdsa => new CertificateRequest(Subject.Name, ecdsa, SignatureHash(ecdsa.KeySize > 384 ? HashAlgorithmName.SHA512 : ecdsa.KeySize > 256 ? HashAlgorithmName.SHA384 : HashAlgorithmName.SHA256)),
				System.Security.Cryptography.MLDsa mldsa => new CertificateRequest(Subject.Name, mldsa),
				_ => throw new NotSupportedException("Unsupported private key algorithm."),
			};
			if (KeyUsage != 0)
				request.CertificateExtensions.Add(new X509KeyUsageExtension((X509KeyUsageFlags)KeyUsage, true));
			if (extendedKeyUsage != null)
				request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection().AddAll(extendedKeyUsage), false));
			if (alternativeNames != null)
			{
				var san = new SubjectAlternativeNameBuilder();
				foreach (string name in alternativeNames)
				{
					if (IPAddress.TryParse(name, out IPAddress? address)) san.AddIpAddress(address);
					else san.AddDnsName(name);
				}
				request.CertificateExtensions.Add(san.Build());
			}
			return request;
		}

		internal byte[] GetSerialNumber() => serialNumber;

		private HashAlgorithmName SignatureHash(HashAlgorithmName noneValue)
		{
			if (HashAlgorithm == HashingAlgorithmId.MD5 || HashAlgorithm == HashingAlgorithmId.SHA1)
				throw new NotSupportedException($"Invalid hash algorithm - {HashAlgorithm} signatures are not supported on this platform.");
			return HashingAlgorithms.ToName(HashAlgorithm, noneValue);
		}
	}

	/// <summary>Issues certificates.</summary>
	public static class CertificateFactory
	{
		/// <summary>Creates a certificate signed by its own key (the chain holds it without the key).</summary>
		public static CertificateChain CreateSelfSigned(CertificateRequestInfo info, PrivateKeyInfo privateKey)
		{
			using IDisposable key = privateKey.CreateKey();
			CertificateRequest request = info.CreateRequest(key);
			X509SignatureGenerator generator = key switch
			{
				RSA rsa => X509SignatureGenerator.CreateForRSA(rsa, RSASignaturePadding.Pkcs1),
				ECDsa ecdsa => X509SignatureGenerator.CreateForECDsa(ecdsa),
				_ => X509SignatureGenerator.CreateForMLDsa((System.Security.Cryptography.MLDsa)key),
			};
			X509Certificate2 certificate = request.Create(info.Subject.Name, generator, info.NotBefore, info.NotAfter, info.GetSerialNumber());
			return new CertificateChain(new[] { new Certificate(certificate) });
		}
	}

	internal static class OidCollectionExtensions
	{
		public static OidCollection AddAll(this OidCollection collection, IEnumerable<string> oids)
		{
			foreach (string oid in oids) collection.Add(new Oid(oid));
			return collection;
		}
	}
}
