using System;
using System.Reflection;
# nullable enable

namespace Rebex.TlsProxy.Licensing
{
	/// <summary>
	/// Placeholder used to deserialize the product name before the license
	/// is parsed into its specific type.
	/// </summary>
	[Obfuscation(Exclude = true, Feature = "applyToPrivate;applyToChildren")]
	internal sealed class LicenseDataMinimal : LicenseData
	{
		/// <summary>
		/// Only the shared base fields are read from this type to pick the concrete edition, so it
		/// never issues a license or produces a comment.
		/// </summary>
		protected override string CreateLicenseFileComment() =>
			throw new NotSupportedException();
	}
}
