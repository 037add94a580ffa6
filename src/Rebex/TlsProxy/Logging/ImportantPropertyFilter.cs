/*
 * Changes how the Warning setting works. The minimum level drops to Information, and Information
 * events then pass only if they carry ImportantProperty, so tagged messages appear next to
 * warnings and errors. Any other configured level lets every event through.
 */
using Serilog.Core;
using Serilog.Events;

namespace Rebex.TlsProxy.Logging
{
	internal class ImportantPropertyFilter : ILogEventFilter
	{
		private LogEventLevel property;

		public LogEventLevel LevelForTheImportantProp => ConvertLevel(property);

		public ImportantPropertyFilter(LogEventLevel level)
		{
			property = level;
		}

		public bool IsEnabled(LogEvent logEvent)
		{
			if (property != LogEventLevel.Warning)
			{
				return true;
			}
			if (logEvent.Level != LogEventLevel.Information)
			{
				return true;
			}
			return logEvent.Properties.ContainsKey(LoggingHelper.ImportantProperty);
		}

		public static LogEventLevel ConvertLevel(LogEventLevel val)
		{
			if (val != LogEventLevel.Warning)
			{
				return val;
			}
			return LogEventLevel.Information;
		}
	}
}
