using System;
using System.Text;

namespace Rebex.TlsProxy.Logging
{
	public enum StartupCondition
	{
		/// <summary>Started by a user (console) without admin rights, not by the service manager.</summary>
		OpenedFromCommandLine,
	}

	public static class StartupRequirements
	{
		public static bool Check(StartupCondition condition)
		{
			// An elevated start (the install wizard) counts as not from the command line, so it may register the event source.
			return condition == StartupCondition.OpenedFromCommandLine && Environment.UserInteractive
				&& !(OperatingSystem.IsWindows() && WindowsElevation.IsAdministrator);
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
