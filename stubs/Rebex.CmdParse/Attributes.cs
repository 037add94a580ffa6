// Stand-in for the attributes of Rebex.CmdParse (the maker's command-line parser): verb words, options,
// positional values and value validators, with the members the program uses.
using System.Text.RegularExpressions;

namespace Rebex.CmdParse
{
	/// <summary>One word of a verb; several on a class (or inherited from its bases) form a multi-word verb, ordered by Index.</summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
	public class VerbAttribute : Attribute
	{
		public VerbAttribute(string name) { Name = name; }

		public string Name { get; }
		public int Index { get; set; }
		public string HelpText { get; set; }
	}

	[AttributeUsage(AttributeTargets.Property, Inherited = true)]
	public class OptionAttribute : Attribute
	{
		public OptionAttribute(string longName) { LongName = longName; }
		public OptionAttribute(char shortName, string longName) : this(longName) { ShortName = shortName; }

		public string LongName { get; }
		public char? ShortName { get; }
		public bool Required { get; set; }
	}

	/// <summary>A positional argument after the verb words.</summary>
	[AttributeUsage(AttributeTargets.Property, Inherited = true)]
	public class ValueAttribute : Attribute
	{
		public ValueAttribute(string name, int index) { Name = name; Index = index; }

		public string Name { get; }
		public int Index { get; }
		public bool Required { get; set; }
	}

	/// <summary>Checks the value of an option after parsing; the texts tell how to report a failure.</summary>
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = true, Inherited = true)]
	public abstract class CustomValidationAttribute : Attribute
	{
		public string ErrorMessage { get; set; }
		public string ErrorMessageHint { get; set; }
		public string ErrorMessageResourceName { get; set; }

		public abstract bool IsValid(object value);
	}

	public class RegexValidationAttribute : CustomValidationAttribute
	{
		public RegexValidationAttribute(string pattern) { Pattern = pattern; }

		public string Pattern { get; }

		public override bool IsValid(object value) => value == null || Regex.IsMatch(value.ToString(), Pattern);
	}
}
