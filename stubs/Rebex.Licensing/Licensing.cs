// Stand-in for the licence signing and verification types of the Rebex.Licensing library (not available here),
// written from the callers in 003_RebexTlsProxyLicensing; the work is done by System.Security.Cryptography and
// System.Text.Json. A licence text is its comment ("# " lines), the licence's public properties as JSON and a
// signature over both made with the issuer's RSA or ECDSA key; any text the given key did not sign is refused.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using HashingAlgorithmId = Rebex.Security.Cryptography.HashingAlgorithmId;

namespace Rebex.Licensing
{
	/// <summary>Options of licence signatures.</summary>
	public class LicenseIssuerOptions
	{
		public HashingAlgorithmId Hash { get; set; } = HashingAlgorithmId.SHA256;

		internal HashAlgorithmName HashName => Hash == HashingAlgorithmId.None ? throw new NotSupportedException("No hash algorithm given.") : new HashAlgorithmName(Hash.ToString());
	}

	/// <summary>An RSA or ECDSA key given as PEM (public or private, optionally encrypted) or as RSA XML text.</summary>
	public class AsymmetricKeySigner
	{
		private readonly AsymmetricAlgorithm key;

		public AsymmetricKeySigner(byte[] key) : this(key, null)
		{
		}

		internal AsymmetricKeySigner(byte[] key, string? password)
		{
			string text = Encoding.UTF8.GetString(key).Trim('\uFEFF', ' ', '\t', '\r', '\n');
			if (text.StartsWith('<'))
			{
				var rsa = RSA.Create();
				rsa.FromXmlString(text);
				this.key = rsa;
				return;
			}
			foreach (AsymmetricAlgorithm candidate in new AsymmetricAlgorithm[] { RSA.Create(), ECDsa.Create() })
			{
				try
				{
					if (password == null) candidate.ImportFromPem(text); else candidate.ImportFromEncryptedPem(text, password);
					this.key = candidate;
					return;
				}
				catch (Exception ex) when (ex is ArgumentException || ex is CryptographicException)
				{
					candidate.Dispose();
				}
			}
			throw new CryptographicException("The key is no RSA or ECDSA key in PEM or XML format.");
		}

		internal byte[] Sign(byte[] data, HashAlgorithmName hash)
		{
			try
			{
				return key is RSA rsa ? rsa.SignData(data, hash, RSASignaturePadding.Pkcs1) : ((ECDsa)key).SignData(data, hash);
			}
			catch (CryptographicException ex)
			{
				throw new CryptographicException("The key cannot sign; a private key is needed.", ex);
			}
		}

		public AsymmetricKeyVerifier GetVerifier() => new AsymmetricKeyVerifier(key);
	}

	/// <summary>Verifies signatures with the public part of a key.</summary>
	public class AsymmetricKeyVerifier
	{
		private readonly AsymmetricAlgorithm key;

		internal AsymmetricKeyVerifier(AsymmetricAlgorithm key)
		{
			this.key = key;
		}

		internal bool Verify(byte[] data, byte[] signature, HashAlgorithmName hash) => key is RSA rsa
			? rsa.VerifyData(data, signature, hash, RSASignaturePadding.Pkcs1)
			: ((ECDsa)key).VerifyData(data, signature, hash);
	}

	/// <summary>A key that licences are verified with.</summary>
	public class LicenseVerificationKey(AsymmetricKeyVerifier verifier, LicenseIssuerOptions options)
	{
		internal bool Verify(byte[] data, byte[] signature) => verifier.Verify(data, signature, options.HashName);
	}

	/// <summary>Signs licences with a private key.</summary>
	public class LicenseIssuer
	{
		private const string SignatureBegin = "-----BEGIN SIGNATURE-----\n";
		private const string SignatureEnd = "\n-----END SIGNATURE-----\n";

		// The comment lines and the JSON are signed; only one base64 signature may follow them.
		internal static readonly Regex Format = new Regex(@"\A(?<body>(# [^\n]*\n)*\{[\s\S]*\}\n)" + SignatureBegin + @"(?<signature>[A-Za-z0-9+/]+=*)" + SignatureEnd + @"?\z");

		private readonly AsymmetricKeySigner signer;
		private readonly LicenseIssuerOptions options;

		public LicenseIssuer(byte[] key, LicenseIssuerOptions options, string? password)
		{
			this.signer = new AsymmetricKeySigner(key, password);
			this.options = options;
		}

		public LicenseIssuer(string masterKeyLocation, LicenseIssuerOptions options, string? password)
			: this(File.ReadAllBytes(masterKeyLocation), options, password)
		{
		}

		public string Serialize(object license, string comment)
		{
			string body = string.Concat(comment.Replace("\r\n", "\n").Split('\n').Select(line => "# " + line + "\n"))
				+ JsonSerializer.Serialize(license, license.GetType(), new JsonSerializerOptions { WriteIndented = true }).Replace("\r\n", "\n") + "\n";
			return body + SignatureBegin + Convert.ToBase64String(signer.Sign(Encoding.UTF8.GetBytes(body), options.HashName)) + SignatureEnd;
		}

		public void Serialize(object license, Stream output, string comment)
		{
			output.Write(Encoding.UTF8.GetBytes(Serialize(license, comment)));
			output.Flush();
		}
	}

	/// <summary>Reads licences signed by one of the given keys.</summary>
	public class LicenseValidator(params LicenseVerificationKey[] keys)
	{
		public T Parse<T>(string serializedLicense)
		{
			var match = LicenseIssuer.Format.Match(serializedLicense.Replace("\r\n", "\n"));
			string body = match.Groups["body"].Value;
			string signatureText = match.Groups["signature"].Value;
			byte[] signature = match.Success ? Convert.FromBase64String(signatureText) : [];
			if (!match.Success || Convert.ToBase64String(signature) != signatureText || !keys.Any(key => key.Verify(Encoding.UTF8.GetBytes(body), signature)))
				throw new InvalidOperationException("The license is not signed by a known key.");
			return JsonSerializer.Deserialize<T>(body.Substring(body.IndexOf("\n{", StringComparison.Ordinal) + 1))
				?? throw new InvalidOperationException("The license is empty.");
		}
	}
}
