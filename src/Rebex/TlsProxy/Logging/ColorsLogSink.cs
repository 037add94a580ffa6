/*
 * Writes log events to the console through two renderers that share one theme. Warning, Error and
 * Fatal get an upper-case level prefix, and all other levels print the bare message. The Serilog
 * console sink and renderer types are found by name through reflection and created with Activator.
 * A missing type makes the constructor throw InvalidOperationException.
 */
using System;

using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Sinks.SystemConsole.Themes;

namespace Rebex.TlsProxy.Logging
{
	public class ColorsLogSink : ILogEventSink
	{
		private const string DefaultLinePrefixOutputTemplate = "{Message}{NewLine}{Exception}";
		private const string DefaultConsoleOutputTemplate = "{Level:u} {Message}{NewLine}{Exception}";

		private readonly ILogEventSink consoleLogSink;
		private readonly ILogEventSink consoleLogSinkForErrors;

		public ColorsLogSink(ConsoleTheme theme = null)
		{
			var sinkAsm = System.Reflection.Assembly.GetAssembly(typeof(ConsoleLoggerConfigurationExtensions));
			var consoleSinkType = sinkAsm.GetType("Serilog.Sinks.SystemConsole.ConsoleSink") ??
			                      throw new InvalidOperationException("Cannot load ConsoleSink");
			var outputTemplateRendererType = sinkAsm.GetType("Serilog.Sinks.SystemConsole.Output.OutputTemplateRenderer") ??
			                                 throw new InvalidOperationException("Cannot load OutputTemplateRenderer");

			// When stdout or stderr is redirected, no color theme is used, so styling does not
			// reach files or pipes. Otherwise the caller's theme applies, or Literate if none is
			// given.
			theme = Console.IsOutputRedirected || Console.IsErrorRedirected
				? ConsoleTheme.None
				: theme ?? SystemConsoleTheme.Literate;

			ITextFormatter messageFormatter = (ITextFormatter)Activator.CreateInstance(
				outputTemplateRendererType, theme, DefaultLinePrefixOutputTemplate, null);
			ITextFormatter formatter = (ITextFormatter)Activator.CreateInstance(
				outputTemplateRendererType, theme, DefaultConsoleOutputTemplate, null);

			// Both sinks get the same lock object, so writes from either one are serialized
			// against each other.
			object locker = new object();
			consoleLogSink = (ILogEventSink)Activator.CreateInstance(consoleSinkType, theme, messageFormatter, null, locker);
			consoleLogSinkForErrors = (ILogEventSink)Activator.CreateInstance(consoleSinkType, theme, formatter, null, locker);
		}

		public void Emit(LogEvent logEvent)
		{
			switch (logEvent.Level)
			{
				case LogEventLevel.Fatal:
				case LogEventLevel.Error:
				case LogEventLevel.Warning:
				{
					consoleLogSinkForErrors.Emit(logEvent);
					return;
				}
			}

			consoleLogSink.Emit(logEvent);
		}
	}
}
