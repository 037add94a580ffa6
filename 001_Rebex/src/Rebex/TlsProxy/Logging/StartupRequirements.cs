using System;
using System.Text;

namespace Rebex.TlsProxy.Logging
{
	public enum StartupCondition
	{
		/// <summary>Started by a user (console), not by the service manager.</summary>
		OpenedFromCommandLine,
	}

	public static class StartupRequirements
	{
		public static bool Check(StartupCondition condition)
		{
			return condition == StartupCondition.OpenedFromCommandLine && Environment.UserInteractive;
		}
	}

	public static class EncodingHelper
	{
		public static Encoding GetEncoding(int codePage)
		{
			return Encoding.GetEncoding(codePage);
		}
	}
}
