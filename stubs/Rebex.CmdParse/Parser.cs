// Stand-in for the parser of Rebex.CmdParse (the maker's command-line parser): picks the verb class whose
// verb words start the arguments, fills its options and positional values, and describes its usage.
using System.Globalization;
using System.Reflection;

namespace Rebex.CmdParse
{
	/// <summary>A parse or validation error; ToString gives the message.</summary>
	public abstract class Error
	{
	}

	internal class ParseError : Error
	{
		private readonly string message;

		public ParseError(string message) { this.message = message; }

		public override string ToString() => message;
	}

	public abstract class ParserResult
	{
		/// <summary>The verb object; set even when there are errors, null when no verb matched.</summary>
		public object Value { get; internal set; }
	}

	public class Parsed : ParserResult
	{
	}

	public class NotParsed : ParserResult
	{
		public ParseReport Report { get; } = new ParseReport();
	}

	public class ParseReport
	{
		public IList<Error> Errors { get; } = new List<Error>();
	}

	public static class Parser
	{
		public static ParserResult Parse(Type[] types, string[] args)
		{
			// the type whose verb words are the longest prefix of the arguments wins;
			// a type without words takes arguments that start with an option
			Type verbType = null;
			int wordCount = -1;
			foreach (var type in types)
			{
				var words = GetVerbWords(type);
				bool matches = words.Length == 0
					? args.Length > 0 && args[0].StartsWith('-')
					: words.Length <= args.Length && words.Select((w, i) => w == args[i]).All(x => x);
				if (matches && words.Length > wordCount)
				{
					verbType = type;
					wordCount = words.Length;
				}
			}
			if (verbType == null)
				return new NotParsed();

			var value = Activator.CreateInstance(verbType);
			var errors = new List<Error>();
			var options = GetOptions(verbType);
			var positionals = GetValues(verbType);
			var given = new HashSet<PropertyInfo>();
			int position = 0;

			for (int i = wordCount; i < args.Length; i++)
			{
				string arg = args[i];
				if (arg.Length < 2 || arg[0] != '-')
				{
					if (position < positionals.Count)
						Set(value, positionals[position++].Property, arg, "value '" + positionals[position - 1].Attribute.Name + "'", errors, given);
					else
						errors.Add(new ParseError($"Unknown argument '{arg}'."));
					continue;
				}

				string name = arg, inlineValue = null;
				int eq = arg.IndexOf('=');
				if (arg.StartsWith("--") && eq > 0)
				{
					name = arg.Substring(0, eq);
					inlineValue = arg.Substring(eq + 1);
				}
				var option = options.FirstOrDefault(o => name == "--" + o.Attribute.LongName || (o.Attribute.ShortName != null && name == "-" + o.Attribute.ShortName));
				if (option.Property == null)
				{
					errors.Add(new ParseError($"Unknown option '{name}'."));
					continue;
				}

				string optionName = "option --" + option.Attribute.LongName;
				if (option.Property.PropertyType == typeof(bool) && inlineValue == null)
				{
					option.Property.SetValue(value, true);
					given.Add(option.Property);
				}
				else if (inlineValue != null)
					Set(value, option.Property, inlineValue, optionName, errors, given);
				else if (i + 1 < args.Length)
					Set(value, option.Property, args[++i], optionName, errors, given);
				else
				{
					errors.Add(new ParseError($"Value of {optionName} is missing."));
					given.Add(option.Property);
				}
			}

			foreach (var o in options.Where(o => o.Attribute.Required && !given.Contains(o.Property)))
				errors.Add(new ParseError($"Required option --{o.Attribute.LongName} is missing."));
			foreach (var v in positionals.Where(v => v.Attribute.Required && !given.Contains(v.Property)))
				errors.Add(new ParseError($"Required value '{v.Attribute.Name}' is missing."));

			if (errors.Count == 0)
				return new Parsed { Value = value };
			var result = new NotParsed { Value = value };
			foreach (var error in errors)
				result.Report.Errors.Add(error);
			return result;
		}

		internal static string[] GetVerbWords(Type type) =>
			type.GetCustomAttributes<VerbAttribute>(true).OrderBy(v => v.Index).Select(v => v.Name).ToArray();

		internal static List<(PropertyInfo Property, OptionAttribute Attribute)> GetOptions(Type type) =>
			type.GetProperties()
				.Select(p => (p, (OptionAttribute)Attribute.GetCustomAttribute(p, typeof(OptionAttribute), true)))
				.Where(x => x.Item2 != null).ToList();

		internal static List<(PropertyInfo Property, ValueAttribute Attribute)> GetValues(Type type) =>
			type.GetProperties()
				.Select(p => (p, (ValueAttribute)Attribute.GetCustomAttribute(p, typeof(ValueAttribute), true)))
				.Where(x => x.Item2 != null).OrderBy(x => x.Item2.Index).ToList();

		private static void Set(object target, PropertyInfo property, string text, string what, List<Error> errors, HashSet<PropertyInfo> given)
		{
			// given even when its value is bad, so the format error alone is reported
			given.Add(property);
			try
			{
				property.SetValue(target, Convert(text, property.PropertyType));
			}
			catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is ArgumentException || ex is InvalidCastException || ex is TargetInvocationException)
			{
				errors.Add(new ParseError($"Value '{text}' of {what} has invalid format."));
			}
		}

		private static object Convert(string text, Type type)
		{
			type = Nullable.GetUnderlyingType(type) ?? type;
			if (type == typeof(string))
				return text;
			if (type.IsEnum)
			{
				// only names of the enum, not numbers
				if (!Enum.GetNames(type).Any(n => n.Equals(text, StringComparison.OrdinalIgnoreCase)))
					throw new FormatException();
				return Enum.Parse(type, text, true);
			}
			if (type == typeof(Version))
				return Version.Parse(text);
			if (type == typeof(DateTime))
				return DateTime.Parse(text, CultureInfo.InvariantCulture);
			return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
		}
	}

	public static class UsageFormatter
	{
		/// <summary>The executable name and the verb words, each followed by a space.</summary>
		public static string GetCommandString(Type verbType, string executableName)
		{
			return string.Concat(new[] { executableName }.Concat(Parser.GetVerbWords(verbType)).Select(w => w + " "));
		}

		/// <summary>The command, its positional values, its required options and "[options]" for the others.</summary>
		public static string GetUsageString(Type verbType, string executableName)
		{
			var parts = new List<string> { GetCommandString(verbType, executableName).Trim() };
			foreach (var v in Parser.GetValues(verbType))
				parts.Add(v.Attribute.Required ? $"<{v.Attribute.Name}>" : $"[<{v.Attribute.Name}>]");
			var options = Parser.GetOptions(verbType);
			foreach (var o in options.Where(o => o.Attribute.Required))
				parts.Add((o.Attribute.ShortName != null ? "-" + o.Attribute.ShortName + "|" : "") + "--" + o.Attribute.LongName
					+ (o.Property.PropertyType == typeof(bool) ? "" : " <" + o.Attribute.LongName + ">"));
			if (options.Any(o => !o.Attribute.Required))
				parts.Add("[options]");
			return string.Join(" ", parts);
		}
	}
}
