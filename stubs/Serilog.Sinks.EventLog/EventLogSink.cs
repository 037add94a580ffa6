// Stand-in for Serilog.Sinks.EventLog: a Serilog sink that writes events to the Windows event log through
// System.Diagnostics.EventLog (Windows only).
using System.Diagnostics;
using System.Runtime.Versioning;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Display;
using Serilog.Sinks.EventLog;

namespace Serilog.Sinks.EventLog
{
	public interface IEventIdProvider
	{
		ushort ComputeEventId(LogEvent logEvent);
	}

	[SupportedOSPlatform("windows")]
	internal class EventLogSink : ILogEventSink
	{
		private readonly string source;
		private readonly string logName;
		private readonly string machineName;
		private readonly MessageTemplateTextFormatter formatter;
		private readonly IEventIdProvider eventIdProvider;

		public EventLogSink(string source, string logName, string machineName, bool manageEventSource, MessageTemplateTextFormatter formatter, IEventIdProvider eventIdProvider)
		{
			this.source = source;
			this.logName = logName ?? "Application";
			this.machineName = machineName ?? ".";
			this.formatter = formatter;
			this.eventIdProvider = eventIdProvider;
			if (manageEventSource && !System.Diagnostics.EventLog.SourceExists(source, this.machineName))
				System.Diagnostics.EventLog.CreateEventSource(new EventSourceCreationData(source, this.logName) { MachineName = this.machineName });
		}

		public void Emit(LogEvent logEvent)
		{
			var text = new StringWriter();
			formatter.Format(logEvent, text);
			var type = logEvent.Level >= LogEventLevel.Error ? EventLogEntryType.Error
				: logEvent.Level == LogEventLevel.Warning ? EventLogEntryType.Warning : EventLogEntryType.Information;
			using var log = new System.Diagnostics.EventLog(logName, machineName, source);
			// the event log refuses entries longer than 31839 characters
			var message = text.ToString();
			// With no event ID provider, every entry gets ID 0 in this stub, unlike
			// Serilog.Sinks.EventLog, which then derives the ID from a hash of the message
			// template.
			log.WriteEntry(message.Length > 31839 ? message.Substring(0, 31839) : message, type, eventIdProvider?.ComputeEventId(logEvent) ?? 0);
		}
	}
}

namespace Serilog
{
	public static class EventLogLoggerConfigurationExtensions
	{
		[SupportedOSPlatform("windows")]
		public static LoggerConfiguration EventLog(this LoggerSinkConfiguration loggerConfiguration, string source, string logName = null,
			string machineName = ".", bool manageEventSource = false, string outputTemplate = "{Message}{NewLine}{Exception}",
			IFormatProvider formatProvider = null, LogEventLevel restrictedToMinimumLevel = LogEventLevel.Verbose, IEventIdProvider eventIdProvider = null)
		{
			var formatter = new MessageTemplateTextFormatter(outputTemplate, formatProvider);
			return loggerConfiguration.Sink(new EventLogSink(source, logName, machineName, manageEventSource, formatter, eventIdProvider), restrictedToMinimumLevel);
		}
	}
}
