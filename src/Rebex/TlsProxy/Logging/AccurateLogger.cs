/*
 * Adapts a level-based logger to Serilog's static Log. Tunnel messages get a prefix, then each
 * message is routed by level to the matching Serilog method. Notice goes through a logger whose
 * events carry ImportantProperty, which lets ImportantPropertyFilter keep them.
 */
using Serilog;
using Serilog.Events;
using System;

namespace Rebex.TlsProxy.Logging
{
	public class AccurateLogger : PrintfLogger
	{
		private readonly ILogger impLogger;

		public AccurateLogger(LogEventLevel level)
		{
			loggingLevel = LoggingHelper.ToRebexLogLevel(level);
			impLogger = Log.ForContext(LoggingHelper.ImportantProperty, null, false);
		}

		public override void Inner_Log(LogLevel level, Type type, int instanceId, string instanceText, string message)
		{
			if (type == typeof(LoggingHelper.Tunnel))
			{
				// The id is cast to uint, so -1 prints as Tunnel(4294967295).
				message = $"Tunnel({(uint)instanceId}){instanceText}: {message}";
			}

			switch (level)
			{
				// None and Max write nothing, and unlisted levels fall back to Information.
				case LogLevel.None:
					return;
				case LogLevel.Trace:
				case LogLevel.Verbose:
					Log.Verbose(message);
					return;
				case LogLevel.Debug:
					Log.Debug(message);
					return;
				case LogLevel.Info:
					Log.Information(message);
					return;
				case LogLevel.Notice:
					impLogger.Information(message);
					return;
				case LogLevel.Warning:
					Log.Warning(message);
					return;
				case LogLevel.Error:
					Log.Error(message);
					return;
				case LogLevel.Fatal:
					Log.Fatal(message);
					return;
				case LogLevel.Max:
					return;
				default:
					Log.Information(message);
					return;
			}
		}
	}
}
