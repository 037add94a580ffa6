/*
 * Turns command-line arguments into a validated verb options object, or returns null after it has
 * printed help or logged errors. Parse works in three stages. It handles the no-verb and help
 * cases first. It then runs the verb's own Validate on a successful parse, or takes the parser's
 * error report on a failed one. IsRunningAsService reads the raw arguments, so no parsing is
 * needed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rebex.CmdParse;
using Serilog;

namespace Rebex.TlsProxy.Cli
{
	public static class CliParser
	{
		public static TVerb Parse<TVerb>(Type[] typesToParse, string[] args)
			where TVerb : VerbOptionsBase
		{
			var parseResult = Parser.Parse(typesToParse, args);
			var getVerb = (VerbOptionsBase)parseResult.Value;

			// no verb was given, print help
			if (getVerb == null)
			{
				VerbOptionsBase.DisplayDefaultHelp();
				return null;
			}

			// help was requested
			if (getVerb.Help)
			{
				getVerb.DisplayHelp();
				return null;
			}

			// Validate also calls the verb's InitializeValues when it finds no errors, so a
			// returned verb is already initialized.
			IList<Error> validationReport;
			switch (parseResult)
			{
				// value validation errors
				// (value is missing / does not meet restrictions)
				case Parsed _:
					validationReport = getVerb.Validate();
					if (validationReport.Count == 0)
						return (TVerb)getVerb;
					break;

				// option parse error
				case NotParsed p:
					validationReport = p.Report.Errors;
					break;

				default:
					throw new NotSupportedException();
			}

			foreach (var error in validationReport)
			{
				Log.Error(error.ToString());
			}

			// Usage lines are logged only after an error, and they use the verb type that was
			// recognized.
			Log.Information("Usage: {message:l}", UsageFormatter.GetUsageString(getVerb.GetType(), "tlsproxy"));
			Log.Information("Execute '{message:l}' or '{msg:l}' for help.", GetCommandString(getVerb.GetType()) + " --help", GetCommandString(getVerb.GetType()) + " -?");
			return null;
		}

		public static bool IsRunningAsService(string[] args)
		{
			// Only an exact argument matches, so "--run-as-service" is found but a form such as
			// "--run-as-service=true" is not.
			return args.Contains("--" + VerbOptionsBase.Option_RunAsService);
		}

		public static string GetCommandString(Type verbType)
		{
			return UsageFormatter.GetCommandString(verbType, "tlsproxy").Trim();
		}
	}
}
