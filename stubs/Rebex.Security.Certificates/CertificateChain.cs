// Stand-in for the certificate chain and chain validation of the Rebex.Security.Certificates library
// (not available here), written from the callers in this tree; it works through X509Certificate2 and X509Chain.
#pragma warning disable SYSLIB5006 // ML-DSA APIs of .NET 10 are marked experimental
using System.Collections;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Rebex.Security.Cryptography;

namespace Rebex.Security.Certificates
{
	/// <summary>File formats a chain can be saved in.</summary>
	public enum CertificateFormat
	{
		Pkcs12 = 0,
		Pem = 1,
	}

	/// <summary>Options of chain validation (the low bits of the configuration's CertificateCheck copy them).</summary>
	[Flags]
	public enum CertificateValidationOptions
	{
		None = 0,
		SkipRevocationCheck = 0x1,
		IgnoreInvalidTime = 0x2,
		IgnoreCommonNameMismatch = 0x4,
		/// <summary>The leaf must be usable for TLS server authentication.</summary>
		ServerAuthentication = 0x10000,
	}

	/// <summary>Problems found by chain validation (bit flags).</summary>
	[Flags]
	public enum ValidationStatus : long
	{
		TimeNotValid = 0x1,
		Revoked = 0x4,
		SignatureNotValid = 0x8,
		UsageNotValid = 0x10,
		RootNotTrusted = 0x20,
		IncompleteChain = 0x10000,
		CnNotMatch = 0x1000000,
		UnknownError = 0x100000000,
		RevocationStatusUnknown = 0x10000000000,
	}

	/// <summary>Outcome of chain validation.</summary>
	public class ValidationResult
	{
		public ValidationResult(ValidationStatus status)
		{
			Status = status;
		}

		public ValidationStatus Status { get; }

		public bool Valid => Status == 0;
	}

	/// <summary>A leaf certificate followed by its issuers.</summary>
	public class CertificateChain : IDisposable, IEnumerable<Certificate>
	{
		private const string OidServerAuthentication = "1.3.6.1.5.5.7.3.1";

		private readonly List<Certificate> certificates = new List<Certificate>();

		public CertificateChain()
		{
		}

		public CertificateChain(IEnumerable<Certificate> certificates)
		{
			this.certificates.AddRange(certificates);
		}

		/// <summary>The first (end-entity) certificate, or null for an empty chain.</summary>
		public Certificate? LeafCertificate => certificates.Count > 0 ? certificates[0] : null;

		public int Count => certificates.Count;

		public Certificate this[int index] => certificates[index];

		public void Add(Certificate certificate)
		{
			certificates.Add(certificate);
		}

		/// <summary>Attaches the private key to the leaf certificate.</summary>
		public void AssociatePrivateKey(PrivateKeyInfo privateKey)
		{
			Certificate leaf = LeafCertificate ?? throw new InvalidOperationException("The chain is empty.");
			using IDisposable key = privateKey.CreateKey();
			X509Certificate2 withKey = key switch
			{
				RSA rsa => leaf.X509.CopyWithPrivateKey(rsa),
				ECDsa ecdsa => leaf.X509.CopyWithPrivateKey(ecdsa),
				System.Security.Cryptography.MLDsa mldsa => leaf.X509.CopyWithPrivateKey(mldsa),
				_ => throw new NotSupportedException("Unsupported private key algorithm."),
			};
			certificates[0] = new Certificate(withKey);
			leaf.Dispose();
		}

		/// <summary>Saves the chain as PKCS #12 (with the leaf's private key, protected by the password) or as PEM certificates.</summary>
		public void Save(string path, CertificateFormat format, string? password = null)
		{
			switch (format)
			{
				case CertificateFormat.Pkcs12:
					var collection = new X509Certificate2Collection(certificates.Select(c => c.X509).ToArray());
					File.WriteAllBytes(path, collection.ExportPkcs12(Pkcs12ExportPbeParameters.Pbes2Aes256Sha256, password) ?? throw new CryptographicException("Cannot export the certificate."));
					break;
				case CertificateFormat.Pem:
					File.WriteAllText(path, string.Concat(certificates.Select(c => c.X509.ExportCertificatePem() + Environment.NewLine)));
					break;
				default:
					throw new NotSupportedException($"Certificate format {format} is not supported.");
			}
		}

		public ValidationResult Validate(CertificateValidationOptions options)
		{
			return Validate(null, options);
		}

		/// <summary>Validates the chain against the system's trusted roots, and the leaf against the server name when one is given.</summary>
		public ValidationResult Validate(string? serverName, CertificateValidationOptions options)
		{
			Certificate leaf = LeafCertificate ?? throw new InvalidOperationException("The chain is empty.");
			using var chain = new X509Chain();
			chain.ChainPolicy.RevocationMode = (options & CertificateValidationOptions.SkipRevocationCheck) != 0 ? X509RevocationMode.NoCheck : X509RevocationMode.Online;
			chain.ChainPolicy.ExtraStore.AddRange(certificates.Skip(1).Select(c => c.X509).ToArray());
			if ((options & CertificateValidationOptions.ServerAuthentication) != 0)
				chain.ChainPolicy.ApplicationPolicy.Add(new Oid(OidServerAuthentication));

			ValidationStatus status = 0;
			chain.Build(leaf.X509);
			foreach (X509ChainStatus s in chain.ChainStatus)
				status |= ToStatus(s.Status);
			if ((options & CertificateValidationOptions.IgnoreInvalidTime) != 0)
				status &= ~ValidationStatus.TimeNotValid;
			if (serverName != null && (options & CertificateValidationOptions.IgnoreCommonNameMismatch) == 0 && !leaf.X509.MatchesHostname(serverName))
				status |= ValidationStatus.CnNotMatch;
			return new ValidationResult(status);
		}

		private static ValidationStatus ToStatus(X509ChainStatusFlags flags)
		{
			ValidationStatus status = 0;
			if ((flags & (X509ChainStatusFlags.NotTimeValid | X509ChainStatusFlags.NotTimeNested)) != 0)
				status |= ValidationStatus.TimeNotValid;
			if ((flags & X509ChainStatusFlags.Revoked) != 0)
				status |= ValidationStatus.Revoked;
			if ((flags & (X509ChainStatusFlags.NotSignatureValid | X509ChainStatusFlags.Cyclic | X509ChainStatusFlags.InvalidBasicConstraints | X509ChainStatusFlags.InvalidExtension | X509ChainStatusFlags.HasNotSupportedCriticalExtension)) != 0)
				status |= ValidationStatus.SignatureNotValid;
			if ((flags & (X509ChainStatusFlags.NotValidForUsage | X509ChainStatusFlags.InvalidPolicyConstraints | X509ChainStatusFlags.NoIssuanceChainPolicy | X509ChainStatusFlags.InvalidNameConstraints | X509ChainStatusFlags.HasNotPermittedNameConstraint | X509ChainStatusFlags.HasExcludedNameConstraint)) != 0)
				status |= ValidationStatus.UsageNotValid;
			if ((flags & X509ChainStatusFlags.UntrustedRoot) != 0)
				status |= ValidationStatus.RootNotTrusted;
			if ((flags & X509ChainStatusFlags.PartialChain) != 0)
				status |= ValidationStatus.IncompleteChain;
			if ((flags & (X509ChainStatusFlags.RevocationStatusUnknown | X509ChainStatusFlags.OfflineRevocation)) != 0)
				status |= ValidationStatus.RevocationStatusUnknown;
			if (flags != X509ChainStatusFlags.NoError && status == 0)
				status |= ValidationStatus.UnknownError;
			return status;
		}

		public IEnumerator<Certificate> GetEnumerator() => certificates.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

		public void Dispose()
		{
			foreach (Certificate certificate in certificates)
				certificate.Dispose();
			certificates.Clear();
		}
	}
}
