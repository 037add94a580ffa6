/*
 * Builds the application's Serilog loggers: startup, console, in-memory audit, rolling global
 * file, access file and colored console. Combine merges several of them into one. The file loggers
 * first check that their directory is writable with a probe file, so a bad location throws while
 * the logger is being built. A Warning level setting is widened through ImportantPropertyFilter,
 * which works with AccurateLogger tagging Notice messages with ImportantProperty. Level mapping,
 * event log source registration and shared file name constants complete the helpers.
 */
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Display;
using Serilog.Sinks.EventLog;
using Serilog.Sinks.SystemConsole.Themes;
using System;
using System.IO;
using System.Reflection;
using System.Text;
using Rebex.TlsProxy.Config;
using System.Runtime.Versioning;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Rebex.TlsProxy.Logging
{
	public static class LoggingHelper
	{
		/// <summary>
		/// This is the property key that AccurateLogger attaches to Notice messages and that
		/// ImportantPropertyFilter checks for.
		/// </summary>
		public const string ImportantProperty = "LogImportantProperty";

		public const LogLevel None = LogLevel.None;

		public const LogLevel Important = LogLevel.Notice;

		public const LogLevel Warning = LogLevel.Warning;

		public const LogLevel Fatal = LogLevel.Fatal;

		private const string DefaultConsoleOutputTemplate = "{Timestamp:HH:mm:ss} {Level:u3} {Message}{NewLine}{Exception}";
		private const string DefaultRollingFileOutputTemplate = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message}{NewLine}{Exception}";
		
		public const string LogFileNamePattern = "tlsproxy-{Date}.log";

		/// <summary>
		/// The name of the file to store audit information to.
		/// </summary>
		public const string AuditFileNamePattern = "tlsproxy-audit-{Date}.log";

		/// <summary>
		/// The {date} outpattern template for the <see cref="AuditFileNamePattern"/>.
		/// </summary>
		public const string LogFileNameDatePattern = "{Date}";

		/// <summary>
		/// The source of the entries written to the Windows event log.
		/// </summary>
		public const string EventLogName = "Rebex TLS Proxy";

		/// <summary>
		/// The name of the Windows event log the event source is registered in.
		/// </summary>
		public const string EventLogSource = "Application";
		/// <summary>
		/// Warning maps to Notice, the level AccurateLogger sends through the tagged logger. Levels
		/// not listed throw ArgumentOutOfRangeException.
		/// </summary>
		public static LogLevel ToRebexLogLevel(LogEventLevel level)
		{
			switch (level)
			{
				case LogEventLevel.Verbose:
					return LogLevel.Verbose;
				case LogEventLevel.Debug:
					return LogLevel.Debug;
				case LogEventLevel.Information:
					return LogLevel.Info;
				case LogEventLevel.Warning:
					return LogLevel.Notice;
				case LogEventLevel.Error:
					return LogLevel.Error;
				case LogEventLevel.Fatal:
					return LogLevel.Fatal;
				default:
					throw new ArgumentOutOfRangeException("level");
			}
		}

		public static Logger CreateStartupLogger(bool useEventLog)
		{
			LoggerConfiguration loggerConfiguration = new LoggerConfiguration();
			// On Windows with event logging requested, Error and above go to the event log only
			// when the process was not opened from the command line. When it was, no sink is added
			// and every event is discarded. In all other cases, every level goes to ColorsLogSink.
			if(useEventLog && OperatingSystem.IsWindows())
			{
				if (!StartupRequirements.Check(StartupCondition.OpenedFromCommandLine))
				{
					loggerConfiguration.WriteTo.EventLog(
						EventLogName,
						null,
						".",
						true,
						"{Message}{NewLine}{Exception}",
						null,
						LogEventLevel.Error,
						new EventIdProvider());
				}
			}
			else
			{
				loggerConfiguration.WriteTo.Sink(new ColorsLogSink(), LogEventLevel.Verbose);
			}
			return loggerConfiguration.CreateLogger();
		}

		public static Logger CreateConsoleLogger(LogEventLevel level = LogEventLevel.Information)
		{
			LoggerConfiguration loggerConfiguration = new LoggerConfiguration();
			loggerConfiguration.MinimumLevel.Is(level);
			loggerConfiguration.WriteTo.Sink(new ColorsLogSink(), LogEventLevel.Verbose);
			return loggerConfiguration.CreateLogger();
		}

		public static Logger CreateAuditFileLogger(LogEventLevel level, MemoryAuditLog value)
		{
			LoggerConfiguration loggerConfiguration = new LoggerConfiguration();
			ImportantPropertyFilter filter = new ImportantPropertyFilter(level);
			loggerConfiguration.MinimumLevel.Is(filter.LevelForTheImportantProp);
			loggerConfiguration.Filter.With(filter);
			// AuditTo lets failures in the in-memory sink reach the caller instead of being
			// swallowed.
			loggerConfiguration.AuditTo.Sink(value, LogEventLevel.Verbose);
			return loggerConfiguration.CreateLogger();
		}

		public static Logger CreateFileLogger(LoggingSection loggingSection, string fileNamePattern = LogFileNamePattern)
		{
			if (loggingSection == null)
				throw new ArgumentNullException(nameof(loggingSection));

			ImportantPropertyFilter filter = new ImportantPropertyFilter(loggingSection.Global.MinLogLevel);
			LoggerConfiguration loggerConfiguration = new LoggerConfiguration();
			loggerConfiguration.MinimumLevel.Is(filter.LevelForTheImportantProp);
			loggerConfiguration.Filter.With(filter);
			string location = loggingSection.Global.Location;
			// A blank location gives a logger with no sink, so events are dropped and nothing
			// fails.
			if (!string.IsNullOrWhiteSpace(location))
			{
				EnsureHasWritableAccess(location);
				string path = Path.Combine(location, fileNamePattern);
				// Each rolling file is capped at 1 GiB, and at most 31 files are kept. The {Date}
				// token in the pattern names the file for each day.
				loggerConfiguration.WriteTo.RollingFile(
					path,
					LogEventLevel.Verbose,
					DefaultRollingFileOutputTemplate,
					fileSizeLimitBytes: 1073741824L,
					retainedFileCountLimit: 31);
			}
			return loggerConfiguration.CreateLogger();
		}

		/// <summary>
		/// Uses Serilog's standard console sink with the Colored theme, not ColorsLogSink.
		/// </summary>
		public static Logger CreateColoredConsoleLogger(LogEventLevel level, string outputTemplate = DefaultConsoleOutputTemplate)
		{
			LoggerConfiguration loggerConfiguration = new LoggerConfiguration();
			loggerConfiguration.MinimumLevel.Is(level);
			loggerConfiguration.WriteTo.Console(LogEventLevel.Verbose, outputTemplate, theme: SystemConsoleTheme.Colored);
			return loggerConfiguration.CreateLogger();
		}

		public static Logger CreateAccessFileLogger(LoggingSection loggingSection, string fileNamePattern = AuditFileNamePattern)
		{
			if (loggingSection == null)
				throw new ArgumentNullException(nameof(loggingSection));

			LoggerConfiguration loggerConfiguration = new LoggerConfiguration();
			// Access entries bypass ImportantPropertyFilter and use the Access section's own level
			// and location. Their template has no level and no space between the timestamp and the
			// message.
			loggerConfiguration.MinimumLevel.Is(loggingSection.Access.MinLogLevel);
			string location = loggingSection.Access.Location;
			if (!string.IsNullOrWhiteSpace(location))
			{
				EnsureHasWritableAccess(location);
				string path = Path.Combine(location, fileNamePattern);
				loggerConfiguration.WriteTo.RollingFile(
					path,
					LogEventLevel.Verbose,
					"{Timestamp:yyyy-MM-dd HH:mm:ss.fff}{Message}{NewLine}",
					fileSizeLimitBytes: 1073741824L,
					retainedFileCountLimit: 31);
			}
			return loggerConfiguration.CreateLogger();
		}

		public static Logger Combine(params Logger[] loggers)
		{
			LoggerConfiguration loggerConfiguration = new LoggerConfiguration();
			// Starts at Fatal and lowers to the most verbose child level, so the combined logger
			// passes on whatever any child would accept. For example, children at Information and
			// Warning give Information. With no loggers, the level stays Fatal.
			LogEventLevel minimumLevel = LogEventLevel.Fatal;
			foreach (Logger logger in loggers)
			{
				LogEventLevel level = logger.GetMinimumLevel();
				if (level < minimumLevel)
					minimumLevel = level;
				// Each child still applies its own level and filters. Passing false leaves
				// disposing the child to the caller.
				loggerConfiguration.WriteTo.Logger(logger, false, LogEventLevel.Verbose);
			}
			loggerConfiguration.MinimumLevel.Is(minimumLevel);
			return loggerConfiguration.CreateLogger();
		}

		public static LogEventLevel GetMinimumLevel(this ILogger logger)
		{
			// Probes levels from Verbose upward and returns the first enabled one. If nothing
			// below Fatal is enabled, it returns Fatal without probing it.
			for (LogEventLevel level = LogEventLevel.Verbose; level < LogEventLevel.Fatal; level++)
			{
				if (logger.IsEnabled(level))
					return level;
			}
			return LogEventLevel.Fatal;
		}

		[Obfuscation(Exclude = true, Feature = "applyToPrivate;applyToChildren")]
		public class Proxy
		{
		}

		[Obfuscation(Exclude = true, Feature = "applyToPrivate;applyToChildren")]
		public class Tunnel
		{
		}

		/// <summary>
		/// The ISO-8859-1 (Latin-1) encoding, code page 28591.
		/// </summary>
		public static readonly Encoding AdminIsInThisEncoding = EncodingHelper.GetEncoding(28591);

		public static readonly Type[] SocketExceptionInnerExceptionTypes = new Type[]
		{
			typeof(TimeoutException),
			typeof(TaskCanceledException),
			typeof(OperationCanceledException)
		};

		/// <summary>Registers the event source in the Windows event log.</summary>
		[SupportedOSPlatform("windows")]
		public static void CreateWindowsEventLog()
		{
			// The source is registered only when the process was not opened from the command line,
			// the same condition under which CreateStartupLogger writes to the event log.
			if (!StartupRequirements.Check(StartupCondition.OpenedFromCommandLine))
			{
				if (!EventLog.SourceExists(EventLogName))
				{
					EventSourceCreationData sourceData = new EventSourceCreationData(EventLogName, EventLogSource);
					EventLog.CreateEventSource(sourceData);
				}
			}
		}

		/// <summary>
		/// Throws if the directory cannot be created or if a probe file cannot be created in it.
		/// The probe file is deleted afterwards.
		/// </summary>
		private static void EnsureHasWritableAccess(string location)
		{
			if (location is null)
				throw new ArgumentNullException(nameof(location));
			if (string.IsNullOrWhiteSpace(location))
				throw new ArgumentException("Location cannot be empty", nameof(location));

			// Creates directory or uses it if it exists.
			Directory.CreateDirectory(location);
			// Check writable - too many factors, unreliable solution. Better to do it like this.
			string testfile = Path.Combine(location, "tlsproxy-checking-writable-" + Guid.NewGuid().ToString());
			// CreateNew throws instead of overwriting when the name already exists, and the GUID
			// makes that case unlikely.
			using (var fs = File.Open(testfile, FileMode.CreateNew)) { } // Automatically disposes.
			File.Delete(testfile);
		}

		private class EventIdProvider : IEventIdProvider
		{
			/// <summary>
			/// Every entry gets event id 0.
			/// </summary>
			public ushort ComputeEventId(LogEvent logEvent)
			{
				// Default implementation.
				return 0;
			}
		}
	}
}
