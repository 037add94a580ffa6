/*
 * Wraps a ready-made text as an Error whose ToString returns that text unchanged for logging.
 */
using Rebex.CmdParse;

namespace Rebex.TlsProxy.Cli
{
	public class ErrorHasNoBadValue : Error
	{
		public string Message { get; private set; }

		public ErrorHasNoBadValue(string message)
		{
			Message = message;
		}

		public override string ToString()
		{
			return Message;
		}
	}
}
