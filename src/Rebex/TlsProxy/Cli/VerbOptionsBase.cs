/*
 * Base class for each verb's option set. The parser fills the flag properties. Validate then
 * checks every public property by reflection against its custom validation attributes and calls
 * InitializeValues only when no error was found. Help output picks a markdown page under the docs
 * folder and renders it to the console.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Rebex.CmdParse;
using Rebex.TlsProxy.Util;
using Serilog;
using Serilog.Events;

namespace Rebex.TlsProxy.Cli
{
	[Obfuscation(Exclude = true, Feature = "applyToPrivate;applyToChildren")]
	public abstract class VerbOptionsBase
	{
		public const string Option_RunAsService = "run-as-service";
		public const string Option_WaitForKeyPressUponExit = "wait-for-keypress";

		public const string AllowedBool = "true|false";
		public const string AllowedNumber = "[0-9]+";

		#region Override
		public abstract string ManPageFileName { get; }
		#endregion

		[Option(Option_RunAsService)]
		public bool RunAsService { get; set; }

		[Option(Option_WaitForKeyPressUponExit)]
		public bool WaitForKeyPressUponExit { get; set; }

		[Option("verbose")]
		public bool Verbose { get; set; }

		[Option("debug")]
		public bool Debug { get; set; }

		[Option('?', "help")]
		public bool Help { get; set; }

		/// <summary>
		/// Verbose takes precedence when both flags are set, and neither flag gives Information.
		/// </summary>
		public LogEventLevel LogLevel
		{
			get
			{
				if (Verbose)
					return LogEventLevel.Verbose;
				if (Debug)
					return LogEventLevel.Debug;
				return LogEventLevel.Information;
			}
		}

		/// <summary>
		/// Called only if there was no validation error.
		/// </summary>
		protected virtual void InitializeValues() { }

		/// <summary>
		/// Returns an empty list when all checks pass, and each failing attribute adds one error.
		/// </summary>
		public IList<Error> Validate()
		{
			var errors = new List<Error>();

			// This covers every public property, including non-option ones such as LogLevel and
			// ManPageFileName, which pass unless they carry a validation attribute.
			var optionProperties = GetType().GetProperties();
			foreach (var p in optionProperties) {
				Validate(p.Name, errors);
			}

			// there were no value validation errors, initialize
			if (errors.Count == 0) {
				InitializeValues();
			}

			return errors;
		}

		/// <summary>
		/// A null value is skipped, so reference-typed options that were never set are not
		/// validated.
		/// </summary>
		private void Validate(string optionName, IList<Error> errors)
		{
			var p = GetType().GetProperty(optionName);
			var value = p.GetValue(this);
			if (value == null)
				return;

			var valueValidatorAttributes = p.GetCustomAttributes(typeof(CustomValidationAttribute), inherit: true);
			if (valueValidatorAttributes.Length != 0)
			{
				foreach (CustomValidationAttribute f in valueValidatorAttributes)
				{
					if (!f.IsValid(value))
					{
						// Requires that any property with a validation attribute also has an
						// OptionAttribute, because the long name in each message comes from the
						// first one. Message text is chosen in this order: the attribute's own
						// message, then a hint, then a list of supported values, then a generic
						// phrase.
						var optionAttribute = p.GetCustomAttributes(typeof(OptionAttribute), inherit: true)[0] as OptionAttribute;

						// custom (validation class provides it)
						if (f.ErrorMessage != null)
							errors.Add(new ErrorHasNoBadValue(f.ErrorMessage));

						// bad value hint, standard phrase
						else if (f.ErrorMessageHint != null)
							errors.Add(new ErrorHasNoBadValue($"Value of option --{optionAttribute.LongName} is invalid ({f.ErrorMessageHint})."));

						// standard phrases
						else if (f.ErrorMessageResourceName != null)
							errors.Add(new ErrorHasNoBadValue($"Value of option --{optionAttribute.LongName} is invalid (supported values: {f.ErrorMessageResourceName})."));
						else
							errors.Add(new ErrorHasNoBadValue("Value of option --" + optionAttribute.LongName + " has invalid format."));
					}
				}
			}
		}

		/// <summary>
		/// Falls back from the docs subfolder page to the bare ManPageFileName, then to the default
		/// page.
		/// </summary>
		public void DisplayHelp()
		{
			var page = GetDocsPageName("TlsProxy") ?? ManPageFileName ?? Documentation.DefaultPage;
			DisplayHelp(page);
		}

		public static void DisplayDefaultHelp()
		{
			var page = Documentation.DefaultPage;
			DisplayHelp(page);
		}

		/// <param name="pageName">File name without .md extension.</param>
		protected static void DisplayHelp(string pageName)
		{
			// ReadAllText reads the found file, so the page name must match an existing
			// docs/<name>.md.
			var filePath = ExecutablePath.FindFile(Path.Combine("docs", pageName + ".md"));
			var md = File.ReadAllText(filePath);
			MarkdownConsole.Render(md, null);
		}

		/// <summary>
		/// Maps a name with the prefix into a subfolder, so "TlsProxy-run" becomes "TlsProxy/run"
		/// with the platform separator. Any other name, or null, gives null.
		/// </summary>
		private string GetDocsPageName(string prefix)
		{
			var manPageName = ManPageFileName;
			if (!(manPageName?.StartsWith(prefix + "-") ?? false))
				return null;

			return Path.Combine(prefix, manPageName.Substring(prefix.Length + 1));
		}
	}
}
