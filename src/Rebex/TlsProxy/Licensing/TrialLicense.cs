using System;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
# nullable enable

namespace Rebex.TlsProxy.Licensing
{
	/// <summary>
	/// Trial license to TlsProxy.
	/// </summary>
	[Obfuscation(Exclude = true, Feature = "applyToPrivate;applyToChildren")]
	public sealed class TrialLicense : LicenseData
	{
		/// <summary>
		/// The default number of days the trial is valid.
		/// </summary>
		public const int TrialDays = 30;

		/// <summary>
		/// Expiration date of trial.
		/// </summary>
		public DateTime ValidUntil { get; set; }

		/// <summary>
		/// Creates new TrialLicense.
		/// </summary>
		public static TrialLicense Create(Version version, DateTime? validUntil = null)
		{
			// The default expiry is 30 days from today's local date, for example issued on 1 May
			// gives 31 May.
			return new TrialLicense()
			{
				Issued = DateTime.Now,
				Product = ProductNameTrialEdition,
				ValidUntil = validUntil ?? DateTime.Today.AddDays(TrialDays),
				Version = version
			};
		}

		/// <summary>
		/// Checks the license.
		/// </summary>
		/// <exception cref="ValidationException">When the license is not valid</exception>
		public override void Check(LicenseCheckContext context)
		{
			base.Check(context);

			// Compared by date only, so the trial still works for the whole ValidUntil day and
			// fails the day after.
			if (ValidUntil.Date < DateTime.Today)
				throw new ValidationException("This license expired at " + ValidUntil.ToShortDateString() + ".");
		}

		/// <summary>
		/// Creates license file comment text.
		/// </summary>
		/// <returns></returns>
		protected override string CreateLicenseFileComment() =>
			$"Trial license for {ProductName} version {Version} issued at {Issued:yyyy-MM-dd}. " +
			$"This license will expire at {ValidUntil:yyyy-MM-dd}.";
	}
}
