using System;
using System.Text;
using Serilog.Core;
using Serilog.Events;

namespace Rebex.TlsProxy;

/// <summary>Contains a log of application activity.</summary>
public class MemoryAuditLog : ILogEventSink
{
	readonly StringBuilder buf = new StringBuilder();

	/// <inheritdoc />
	public void Emit(LogEvent logEvent)
	{
		// Sinks can be called from many threads at once, so every access to the buffer locks it.
		lock (buf)
		{
			// Emit uses the event's own timestamp while WriteLine uses the current local time.
			buf.AppendLine($"{logEvent.Timestamp:HH:mm:ss.fff} {AsVisualString(logEvent.Level)} {logEvent.RenderMessage()}");
		}
	}

	/// <summary>Adds the specified text to the log with the current timestamp.</summary>
	public void WriteLine(LogEventLevel level, string text)
	{
		lock (buf)
			buf.AppendLine($"{DateTime.Now:HH:mm:ss.fff} {AsVisualString(level)} {text}");
	}

	/// <summary>Adds the specified text to the log with the current timestamp.</summary>
	public void WriteLineVerbose(string text) => WriteLine(LogEventLevel.Debug, text);

	/// <summary>Adds the specified text to the log with the current timestamp.</summary>
	public void WriteLineInfo(string text) => WriteLine(LogEventLevel.Information, text);

	/// <summary>Adds the specified text to the log with the current timestamp.</summary>
	public void WriteLineError(string text) => WriteLine(LogEventLevel.Error, text);

	/// <summary>
	/// Three-letter codes match Serilog's u3 level format used in the file logs.
	/// </summary>
	private string AsVisualString(LogEventLevel level) => level switch
	{
		LogEventLevel.Verbose => "VRB",
		LogEventLevel.Debug => "DBG",
		LogEventLevel.Information => "INF",
		LogEventLevel.Warning => "WRN",
		LogEventLevel.Error => "ERR",
		LogEventLevel.Fatal => "FTL",
		_ => level.ToString() // covers everything else.
	};

	/// <summary>Clears the message log, starting clean.</summary>
	public void Clear()
	{
		lock (buf)
			buf.Clear();
	}

	/// <summary>Returns the contents of the log as a string.</summary>
	public override string ToString()
	{
		lock (buf)
			return buf.ToString();
	}
}
