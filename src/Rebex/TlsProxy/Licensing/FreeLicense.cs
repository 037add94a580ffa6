using System;
using System.Reflection;
# nullable enable

namespace Rebex.TlsProxy.Licensing
{
	/// <summary>
	/// Free license for TlsProxy.
	/// </summary>
	[Obfuscation(Exclude = true, Feature = "applyToPrivate;applyToChildren")]
	public sealed class FreeLicense : LicenseData
	{
		/// <summary>
		/// Creates new FreeLicense.
		/// </summary>
		public static LicenseData Create(Version version)
		{
			// Issued uses local time, and parsing rejects a license issued a day or more ahead of
			// the verifier's local clock, so the issuing and checking machines' time zones matter.
			return new FreeLicense()
			{
				Issued = DateTime.Now,
				Product = ProductNameFreeEdition,
				Version = version
			};
		}

		/// <summary>
		/// Creates license file comment text.
		/// </summary>
		/// <returns></returns>
		protected override string CreateLicenseFileComment() =>
			$"Free license for {ProductName} version {Version} - free for commercial and non-commercial use.";
	}
}
