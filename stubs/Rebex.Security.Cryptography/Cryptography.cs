// Stand-in for the key and signature types of the Rebex.Security.Cryptography library (not available here),
// written from the callers in this tree; the real work is done by System.Security.Cryptography.
#pragma warning disable SYSLIB5006 // ML-DSA APIs of .NET 10 are marked experimental
using System.Security.Cryptography;

namespace Rebex.Security.Cryptography
{
	/// <summary>Hash algorithms used for signatures (certgen, licences).</summary>
	public enum HashingAlgorithmId
	{
		None = 0,
		MD5 = 1,
		SHA1 = 2,
		SHA256 = 3,
		SHA384 = 4,
		SHA512 = 5,
	}

	/// <summary>Kinds of asymmetric keys.</summary>
	public enum AsymmetricKeyAlgorithmId
	{
		RSA = 0,
		ECDsa = 1,
		EdDsa = 2,
		MLDsa = 3,
	}

	/// <summary>Formats a private key file can be written in.</summary>
	public enum PrivateKeyFormat
	{
		/// <summary>PKCS #8 PEM ("PRIVATE KEY", or "ENCRYPTED PRIVATE KEY" with a password).</summary>
		Pkcs8 = 0,
	}

	/// <summary>RSA signature padding.</summary>
	public enum SignaturePaddingScheme
	{
		Default = 0,
		Pss = 2,
	}

	/// <summary>Parameters of a signature made with a certificate's private key.</summary>
	public class SignatureParameters
	{
		public SignaturePaddingScheme PaddingScheme { get; set; }
	}

	/// <summary>Generates asymmetric keys.</summary>
	public class AsymmetricKeyAlgorithm : IDisposable
	{
		private IDisposable? key;

		/// <summary>
		/// Registers a factory of post-quantum algorithms. .NET provides ML-KEM and ML-DSA by itself
		/// where the platform (OpenSSL 3.5+, recent Windows) has them, so nothing needs registering.
		/// </summary>
		public static void Register(Func<string, IDisposable> factory)
		{
		}

		/// <summary>Generates an RSA key of the given size.</summary>
		public void GenerateKey(AsymmetricKeyAlgorithmId algorithm, int keySize)
		{
			if (algorithm != AsymmetricKeyAlgorithmId.RSA)
				throw new NotSupportedException($"Key algorithm {algorithm} needs a curve or parameter set.");
			Replace(RSA.Create(keySize));
		}

		/// <summary>Generates an ECDSA key on the curve with the given OID, or an ML-DSA key of the given parameter set.</summary>
		public void GenerateKey(AsymmetricKeyAlgorithmId algorithm, string curveOrParameterSet)
		{
			switch (algorithm)
			{
				case AsymmetricKeyAlgorithmId.ECDsa:
					ECCurve curve;
					try { curve = ECCurve.CreateFromValue(curveOrParameterSet); Replace(ECDsa.Create(curve)); }
					catch (Exception ex) when (ex is PlatformNotSupportedException || ex is CryptographicException)
					{
						throw new PlatformNotSupportedException($"ECDSA curve {curveOrParameterSet} is not supported on this platform.", ex);
					}
					break;
				case AsymmetricKeyAlgorithmId.EdDsa:
					throw new PlatformNotSupportedException("Ed25519 keys are not supported by .NET on this platform.");
				case AsymmetricKeyAlgorithmId.MLDsa:
					if (!System.Security.Cryptography.MLDsa.IsSupported)
						throw new PlatformNotSupportedException("ML-DSA keys are not supported on this platform (.NET needs OpenSSL 3.5 or later for them).");
					Replace(MLDsa.Create(curveOrParameterSet));
					break;
				default:
					throw new NotSupportedException($"Key algorithm {algorithm} needs a key size.");
			}
		}

		/// <summary>Returns an independent copy of the generated private key.</summary>
		public PrivateKeyInfo GetPrivateKey()
		{
			if (key == null)
				throw new InvalidOperationException("No key has been generated.");
			return PrivateKeyInfo.FromPkcs8(key is AsymmetricAlgorithm a ? a.ExportPkcs8PrivateKey() : ((System.Security.Cryptography.MLDsa)key).ExportPkcs8PrivateKey());
		}

		/// <summary>The algorithm a parameter set names, e.g. "mlkem768" is MLKemAlgorithm.MLKem768, "mldsa65" MLDsaAlgorithm.MLDsa65.</summary>
		internal static T ParameterSet<T>(string parameterSet) where T : class =>
			typeof(T).GetProperty(parameterSet, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.IgnoreCase)?.GetValue(null) as T
			?? throw new NotSupportedException($"Unknown parameter set {parameterSet}.");

		private void Replace(IDisposable newKey)
		{
			key?.Dispose();
			key = newKey;
		}

		public void Dispose()
		{
			key?.Dispose();
			key = null;
		}
	}

	/// <summary>ML-KEM factory for <see cref="AsymmetricKeyAlgorithm.Register"/>.</summary>
	public static class MLKem
	{
		public static IDisposable Create(string parameterSet) => System.Security.Cryptography.MLKem.GenerateKey(AsymmetricKeyAlgorithm.ParameterSet<MLKemAlgorithm>(parameterSet));
	}

	/// <summary>ML-DSA factory for <see cref="AsymmetricKeyAlgorithm.Register"/>.</summary>
	public static class MLDsa
	{
		public static IDisposable Create(string parameterSet) => System.Security.Cryptography.MLDsa.GenerateKey(AsymmetricKeyAlgorithm.ParameterSet<MLDsaAlgorithm>(parameterSet));
	}

	/// <summary>A private key (RSA or ECDSA) that can be saved to a file and attached to a certificate.</summary>
	public class PrivateKeyInfo
	{
		private readonly byte[] pkcs8;

		private PrivateKeyInfo(byte[] pkcs8)
		{
			this.pkcs8 = pkcs8;
		}

		internal static PrivateKeyInfo FromPkcs8(byte[] pkcs8) => new PrivateKeyInfo(pkcs8);

		/// <summary>Creates a new .NET key object (RSA, ECDsa or ML-DSA) holding this key; the caller disposes it.</summary>
		public IDisposable CreateKey()
		{
			foreach (Func<AsymmetricAlgorithm> create in new Func<AsymmetricAlgorithm>[] { () => RSA.Create(), () => ECDsa.Create() })
			{
				AsymmetricAlgorithm key = create();
				try
				{
					key.ImportPkcs8PrivateKey(pkcs8, out _);
					return key;
				}
				catch (CryptographicException)
				{
					key.Dispose();
				}
			}
			if (System.Security.Cryptography.MLDsa.IsSupported)
				return System.Security.Cryptography.MLDsa.ImportPkcs8PrivateKey(pkcs8);
			throw new CryptographicException("Unsupported private key algorithm.");
		}

		/// <summary>Writes the key as PEM, encrypted (PBES2, AES-256, SHA-256) when a password is given.</summary>
		public void Save(string path, string? password, PrivateKeyFormat format)
		{
			if (format != PrivateKeyFormat.Pkcs8)
				throw new NotSupportedException($"Private key format {format} is not supported.");
			var pbe = new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 100000);
			using IDisposable key = CreateKey();
			string pem = string.IsNullOrEmpty(password)
				? new string(PemEncoding.Write("PRIVATE KEY", pkcs8))
				: key is AsymmetricAlgorithm a ? a.ExportEncryptedPkcs8PrivateKeyPem(password, pbe)
				: ((System.Security.Cryptography.MLDsa)key).ExportEncryptedPkcs8PrivateKeyPem(password, pbe);
			File.WriteAllText(path, pem + Environment.NewLine);
		}
	}
}

namespace Rebex.Security.Cryptography
{
	internal static class HashingAlgorithms
	{
		/// <summary>Maps a hash id to its .NET name; None gives the default given.</summary>
		public static HashAlgorithmName ToName(HashingAlgorithmId id, HashAlgorithmName noneValue) => id switch
		{
			HashingAlgorithmId.None => noneValue,
			HashingAlgorithmId.MD5 => HashAlgorithmName.MD5,
			HashingAlgorithmId.SHA1 => HashAlgorithmName.SHA1,
			HashingAlgorithmId.SHA256 => HashAlgorithmName.SHA256,
			HashingAlgorithmId.SHA384 => HashAlgorithmName.SHA384,
			HashingAlgorithmId.SHA512 => HashAlgorithmName.SHA512,
			_ => throw new NotSupportedException($"Unknown hash algorithm {id}."),
		};
	}
}
