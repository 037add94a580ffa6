using System;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Reflection;
using Rebex.Licensing;
using Rebex.Security.Cryptography;
# nullable enable


namespace Rebex.TlsProxy.Licensing
{
	/// <summary>
	/// License data.
	/// </summary>
	[Obfuscation(Exclude = true, Feature = "applyToPrivate;applyToChildren")]
	public abstract class LicenseData
	{
		/// <summary>
		/// The default number of years of support.
		/// </summary>
		public const int DefaultSupportPeriodYears = 1;

		/// <summary>
		/// Product name of TLS Proxy.
		/// </summary>
		public const string ProductName = "Rebex TLS Proxy";

		/// <summary>
		/// Product name of TLS Proxy Free Edition.
		/// </summary>
		public const string ProductNameFreeEdition = "Rebex TLS Proxy Free Edition";

		/// <summary>
		/// Product name of TLS Proxy Pro Edition.
		/// </summary>
		public const string ProductNameProEdition = "Rebex TLS Proxy Pro Edition";

		/// <summary>
		/// Product name of TLS Proxy Trial Edition.
		/// </summary>
		public const string ProductNameTrialEdition = "Rebex TLS Proxy Trial Edition";

		/// <summary>
		/// creates a comment to be placed in the license file.
		/// </summary>
		/// <returns></returns>
		protected abstract string CreateLicenseFileComment();

		/// <summary>
		/// Date and time when the license was created.
		/// </summary>
		public DateTime Issued { get; set; }

		/// <summary>
		/// Product name. See constants defined in this class.
		/// </summary>
		public string? Product { get; set; }

		/// <summary>
		/// Product version.
		/// </summary>
		public Version? Version { get; set; }


		/// <summary>
		/// A hook for embedding the license into the implementation for
		/// assemblies distributed to customers. Set to the serialized license.
		/// </summary>
		public static string? LicenseOverride { get; set; }

		/// <summary>
		/// Checks the license in the current directory.
		/// </summary>
		/// <param name="probingLocations">Full path to license files</param>
		/// <param name="context">Context object for licensing</param>
		/// <exception cref="FileNotFoundException">If none of the files in probingLocations exists.</exception>
		/// <exception cref="InvalidOperationException">If loading the license fails or license is not valid.</exception>
		public static void CheckLicense(string[] probingLocations, LicenseCheckContext context)
		{
			// Load never returns null: it either returns a parsed license or throws, so the null
			// check is only a guard.
			var license = Load(probingLocations);
			if (license == null)
				throw new InvalidOperationException();
			license.Check(context);
		}

		/// <summary>
		/// Loads a license from the given location.
		/// </summary>
		/// <param name="licenseProbingPaths">Locations where the license is going to be searched for (with license.xml file name)</param>
		/// <exception cref="FileNotFoundException">If none of the files in probingLocations exists.</exception>
		/// <exception cref="InvalidOperationException">If loading the license fails or license is not valid.</exception>
		public static LicenseData? Load(string[] licenseProbingPaths)
		{
			// An embedded override wins over every file on disk, even when a probed file exists.
			if (LicenseOverride is not null)
				return Parse(LicenseOverride);

			// Paths are tried in order and the first existing file is used; a file that fails to
			// parse throws instead of falling through to the next path.
			foreach (var licenseFile in licenseProbingPaths)
			{
				if (!File.Exists(licenseFile))
					continue;
				try
				{
					string license = File.ReadAllText(licenseFile);
					return Parse(license);
				}
				catch (FileNotFoundException)
				{
					continue;
				}
			}

			throw new FileNotFoundException("License file not found in any probing location.");
		}
		/// <summary>
		/// Parses license string.
		/// </summary>
		/// <param name="serializedLicense">Serialized license string</param>
		/// <param name="hashAlg">Hashing algorithm used.</param>
		/// <exception cref="InvalidOperationException">License cannot be decoded or is not valid.</exception>
		public static LicenseData Parse(string serializedLicense, HashingAlgorithmId hashAlg = HashingAlgorithmId.SHA256)
		{
			// The verification key is an embedded resource, so renaming the resource or its
			// default namespace breaks every Parse call.
			using (var keyStream = Assembly.GetExecutingAssembly()!.GetManifestResourceStream("Rebex.TlsProxy.Licensing.masterkey.pub"))
			{
				if (keyStream is null) throw new InvalidOperationException("Master key not found.");

				var reader = new StreamReader(keyStream);
				// The key text is passed on as ASCII bytes, which suits OpenSSH or XML public
				// keys.
				byte[] masterKey = System.Text.Encoding.ASCII.GetBytes(reader.ReadToEnd());
				return Parse(serializedLicense, masterKey, hashAlg);
			}
		}

		/// <summary>
		/// Parses license string.
		/// </summary>
		/// <param name="serializedLicense">Serialized license string</param>
		/// <param name="key">Public key in OpenSSH or XML format.</param>
		/// <param name="hashAlg">Hashing algorithm to verify signature.</param>
		/// <exception cref="InvalidOperationException">License cannot be decoded or is not valid.</exception>
		public static LicenseData Parse(string serializedLicense, byte[] key, HashingAlgorithmId hashAlg = HashingAlgorithmId.SHA256)
		{
			LicenseValidator validator;

			// Key or validator setup failures are reported as ERR0300, separately from ERR0301 for
			// a bad license body.
			try
			{
				var signer = new AsymmetricKeySigner(key);
				validator = new LicenseValidator(new[] { new LicenseVerificationKey(signer.GetVerifier(), new LicenseIssuerOptions() { Hash = hashAlg }) });
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException("Invalid license (ERR0300).", ex);
			}

			try
			{
				// The signature is verified here once to read the product name, then the license
				// is parsed again as the concrete type named by that product.
				LicenseData license = validator.Parse<LicenseDataMinimal>(serializedLicense);

				switch (license.Product)
				{
					case ProductNameFreeEdition:
						license = validator.Parse<FreeLicense>(serializedLicense);
						break;
					case ProductNameProEdition:
						var pro = validator.Parse<ProLicense>(serializedLicense);
						// Licenses issued without EndOfSupport get one year from Issued, for
						// example issued 2020-03-15 gives support until 2021-03-15.
						if (pro.EndOfSupport == default)
							pro.EndOfSupport = pro.Issued.AddYears(DefaultSupportPeriodYears);

						license = pro;
						break;
					case ProductNameTrialEdition:
						license = validator.Parse<TrialLicense>(serializedLicense);
						break;
					default:
						// A missing product name gets its own code; any other unknown name is
						// reported by name.
						if (license.Product is null) throw new InvalidOperationException("Invalid license (ERR0304).");

						throw new InvalidOperationException("This is a license for " + license.Product + ", which is not valid for this product.");
				}

				if (license.Issued == default)
					throw new InvalidOperationException("Invalid license (ERR0302).");

				// One day of tolerance allows for clock skew between issuer and verifier; an
				// Issued value later than that is rejected.
				if (license.Issued >= DateTime.Now.AddDays(1))
					throw new InvalidOperationException("Invalid license (ERR0303).");

				return license;
			}
			catch (Exception ex)
			{
				// Every failure in this block, including the specific ERR0302-ERR0304 and product
				// mismatch errors, is wrapped here, so callers see ERR0301 with the detail in
				// InnerException.
				throw new InvalidOperationException("Invalid license (ERR0301).", ex);
			}
		}

		/// <summary>
		/// Parses license string.
		/// </summary>
		/// <param name="serializedLicense">Serialized license string.</param>
		/// <param name="license">Parsed license or null if false is returned.</param>
		public static bool TryParse(string serializedLicense, out LicenseData? license)
		{
			try
			{
				license = Parse(serializedLicense);
				return true;
			}
			catch
			{
				license = null;
				return false;
			}
		}

		/// <summary>
		/// Checks the license for product, version and issue date correctness.
		/// </summary>
		/// <exception cref="ValidationException">When the license is not valid</exception>
		public virtual void Check(LicenseCheckContext context)
		{
			// Check works on the already parsed object and repeats the product test, so a license
			// built in memory is validated the same way.
			if (!AllowedProductNames.Contains(Product))
				throw new ValidationException("The license is not applicable for this product.");

			if (Version == null)
				throw new ValidationException("This license does not contain product version.");

			// A license for version 2.0 passes when MinimalVersion is 2.0 or lower and fails when
			// MinimalVersion is 2.1.
			if (Version < context.MinimalVersion)
				throw new ValidationException("This license is no longer valid for this version of the product.");

			// This uses DateTime.Today rather than context.CurrentDateTime, so the issue date is
			// always checked against the local clock.
			if (Issued > DateTime.Today.AddDays(1))
				throw new ValidationException("This license is not valid.");
		}

		/// <summary>
		/// Issues a serialized license string.
		/// </summary>
		/// <param name="key">Private key in OpenSSH or XML format.</param>
		public string Issue(byte[] key)
		{
			// All public overloads share one private Issue path that enforces version, product and
			// issue date before signing.
			return Issue(key, (issuer, comment) => issuer.Serialize(this, comment));
		}

		/// <summary>
		/// Issues a serialized license string.
		/// </summary>
		/// <param name="masterKeyLocation">Location of master key in OpenSSH or XML format.</param>
		public string Issue(string masterKeyLocation)
		{
			return Issue(masterKeyLocation, (issuer, comment) =>  issuer.Serialize(this, comment));
		}

		/// <summary>
		/// Issues a serialized license string to given stream.
		/// </summary>
		/// <param name="masterKeyLocation">Location of master key in OpenSSH or XML format.</param>
		/// <param name="output">Target stream</param>
		public void Issue(string masterKeyLocation, Stream output)
		{
			Issue<string?>(masterKeyLocation, (issuer, comment) =>
			{
				issuer.Serialize(this, output, comment);
				// The stream overload writes directly to output and has nothing to return, so null
				// fills the generic result.
				return null;
			});
		}

		private T Issue<T>(byte[] key, Func<LicenseIssuer, string, T> creatorFunc)
		{
			var options = new LicenseIssuerOptions() { Hash = HashingAlgorithmId.SHA256 };
			var licenseIssuer = new LicenseIssuer(key, options, (string?)null);

			return Issue(licenseIssuer, creatorFunc);
		}

		private T Issue<T>(string masterKeyLocation, Func<LicenseIssuer, string, T> creatorFunc)
		{
			var options = new LicenseIssuerOptions() { Hash = HashingAlgorithmId.SHA256 };
			var licenseIssuer = new LicenseIssuer(masterKeyLocation, options, (string?)null);

			return Issue(licenseIssuer, creatorFunc);
		}

		/// <summary>
		/// These are the same preconditions Parse and Check enforce, so an issued license cannot
		/// fail on them later.
		/// </summary>
		private T Issue<T>(LicenseIssuer issuer, Func<LicenseIssuer, string, T> creatorFunc)
		{
			if (Version == null)
				throw new InvalidOperationException("No version specified.");

			if (!AllowedProductNames.Contains(Product))
				throw new InvalidOperationException($"Invalid product name or product name missing: {Product}");

			if (Issued == default)
				throw new InvalidOperationException("Issued field is not set.");

			// Each edition supplies its own readable comment, which the issuer places next to the
			// signed data.
			var comment = CreateLicenseFileComment();
			return creatorFunc(issuer, comment);
		}

		/// <summary>
		/// Creates license file comment text.
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			return CreateLicenseFileComment();
		}

		/// <summary>
		/// Shared by Check and Issue; a new edition needs an entry here and a case in Parse.
		/// </summary>
		private static readonly string[] AllowedProductNames = new [] { ProductNameFreeEdition, ProductNameProEdition, ProductNameTrialEdition };
	}

	/// <summary>
	/// Describes the environment for checking the license.
	/// </summary>
	/// <param name="currentDateTime">Current date and time at the verifier side (not from the verified license).</param>
	/// <param name="minimalVersion">Allowed license version.</param>
	public class LicenseCheckContext(DateTime currentDateTime, Version minimalVersion)
	{
		public DateTime CurrentDateTime { get; } = currentDateTime;
		public Version MinimalVersion { get; } = minimalVersion;
	}
}
