using System;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Security.Cryptography;
using Rebex.TlsProxy.ConsoleApp.Cli;
using Serilog;

namespace Rebex.TlsProxy.Licensing.Cli
{
	/// <summary>
	/// The licence check before 'run', '--license' and the '__issue trial|free|pro' verbs. A failure is logged as
	/// one error line and rethrown as reported (exit code -1).
	/// </summary>
	public static class LicenseVerbHandler
	{
		/// <summary>
		/// Refuses to go on unless a valid licence is found at one of the probed paths.
		/// </summary>
		public static void CheckLicense() => Report(() => LicenseData.CheckLicense(ProgramSettings.LicenseFilePaths, nohxi.muefz));

		/// <summary>
		/// Prints the comment of the licence found at one of the probed paths.
		/// </summary>
		public static void ShowLicense() => Report(() => Console.WriteLine(LicenseData.Load(ProgramSettings.LicenseFilePaths)));

		/// <summary>
		/// Signs a new licence with the key file and writes it to the output file.
		/// </summary>
		public static void Issue(IssueLicenseCliOptions options) => Report(() =>
		{
			LicenseData license = options switch
			{
				IssueTrialCliOptions o => TrialLicense.Create(o.Version, o.ValidUntil),
				IssueProCliOptions o => ProLicense.Create(o.Version, o.Company, o.Email, o.Machines, o.EndOfSupport ?? DateTime.Today.AddYears(LicenseData.DefaultSupportPeriodYears)),
				_ => FreeLicense.Create(options.Version),
			};
			File.WriteAllText(options.Output, license.Issue(options.MasterKeyFile));
			Log.Information("{License:l}", license);
			Log.Information("License saved to {Path:l}.", Path.GetFullPath(options.Output));
		});

		private static void Report(Action action)
		{
			try
			{
				action();
			}
			catch (Exception ex) when (ex is ValidationException || ex is IOException || ex is UnauthorizedAccessException || ex is InvalidOperationException || ex is ArgumentException || ex is CryptographicException)
			{
				ex.LogAsError();
				throw;
			}
		}
	}
}
