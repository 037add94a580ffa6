using System;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
# nullable enable

namespace Rebex.TlsProxy.Licensing
{
	/// <summary>
	/// Paid license for TlsProxy.
	/// </summary>
	[Obfuscation(Exclude = true, Feature = "applyToPrivate;applyToChildren")]
	public sealed class ProLicense : LicenseData
	{
		/// <summary>
		/// Stored as date only, so a time part never changes the support comparison.
		/// </summary>
		private DateTime _endOfSupport;

		/// <summary>
		/// Licensee company name.
		/// </summary>
		public string? CompanyName { get; set; }

		/// <summary>
		/// Licensee email address.
		/// </summary>
		public string? Email { get; set; }

		/// <summary>
		/// End of support at the date of the full license purchase. As of versions 2.1
		/// the license is valid for the particular version only. Support is
		/// extended always along with the product version.
		/// This field is redundant but kept for backwards compatibility.
		/// </summary>
		public DateTime EndOfSupport
		{
			get => _endOfSupport;
			// Truncating to midnight means support ends at the start of that day: a check later
			// the same day already fails.
			set => _endOfSupport = value.Date;
		}

		/// <summary>
		/// Count of machines (or users) licensed for the product development.
		/// </summary>
		public int MachineCount { get; set; }

		/// <summary>
		/// Creates new ProLicense.
		/// </summary>
		public static LicenseData Create(Version version, string companyName, string email, int machineCount, DateTime endOfSupport)
		{
			// Zero or negative machine counts are rejected before any field is set.
			if (machineCount <= 0) throw new ArgumentOutOfRangeException(nameof(machineCount));

			return new ProLicense()
			{
				CompanyName = companyName ?? throw new ArgumentNullException(nameof(companyName)),
				Email = email ?? throw new ArgumentNullException(nameof(email)),
				Issued = DateTime.Now,
				Product = ProductNameProEdition,
				EndOfSupport = endOfSupport,
				Version = version,
				MachineCount = machineCount
			};
		}

		/// <summary>
		/// Checks the license.
		/// </summary>
		/// <exception cref="ValidationException">When the license is not valid</exception>
		public override void Check(LicenseCheckContext context)
		{
			base.Check(context);

			// Parse fills in a default, so this fires only for an in-memory license never set.
			if (EndOfSupport == default)
				throw new ValidationException("End of support field is missing");

			// Compared with the context time, not the local clock, so callers decide which time
			// counts.
			if (context.CurrentDateTime > EndOfSupport)
				throw new ValidationException("The license is not applicable for this application version.");
		}

		/// <summary>
		/// Creates license file comment text.
		/// </summary>
		/// <returns></returns>
		protected override string CreateLicenseFileComment() =>
			$"License for {ProductName} version {Version} issued for {CompanyName} ({Email}) " +
			$"at {Issued:yyyy-MM-dd}. The owner of this license is eligible for free upgrades until {EndOfSupport:yyyy-MM-dd}. " +
			$"This license is applicable for {MachineCount} machine(s).";
	}
}
