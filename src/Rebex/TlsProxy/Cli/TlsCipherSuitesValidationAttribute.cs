using Rebex.CmdParse;

namespace Rebex.TlsProxy.Cli
{
	/// <summary>
	/// Accepts a comma-separated list of cipher suite names or aliases, as the configuration parses it.
	/// </summary>
	public class TlsCipherSuitesValidationAttribute : CustomValidationAttribute
	{
		public TlsCipherSuitesValidationAttribute()
		{
			ErrorMessageHint = "comma-separated cipher suite names or DEFAULT, ALL, COMMON, SECURE, FAST, WEAK, VULNERABLE";
		}

		public override bool IsValid(object value)
		{
			try
			{
				CipherSuiteSetting.Parse(value?.ToString());
				return true;
			}
			catch (FormatException)
			{
				return false;
			}
		}
	}
}
