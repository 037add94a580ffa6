/*
 * Writes access-log entries through a Serilog logger. AccessLogger formats each entry as port,
 * rule name, source address and message, and writes it at the requested level.
 * SocketTransclientLogger fixes one rule, port and address so its callers pass only the message.
 * Each AccessLogger takes its logger from the static ConfiguredLogger when it is constructed, so
 * that field must be set before construction. Each write checks the level first and swallows any
 * exception the logger throws.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Runtime.Versioning;
using System.Security.Principal;
using Castle.MicroKernel;
using Rebex.TlsProxy.Core;
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Json;
using Serilog.Sinks.EventLog;
using Formatting = Newtonsoft.Json.Formatting;

namespace Rebex.TlsProxy.Service.Logging;

public class AccessLogger : IAccessLog
{
    /// <summary>
    /// Output template in which the timestamp is followed directly by the message, so the leading
    /// semicolon from FormatRequestToLogContent separates the two fields.
    /// </summary>
    public const string DefaultLineFormat = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff}{Message}{NewLine}";

    /// <summary>
    /// Starts as a logger with no sinks, so its events go nowhere. Serilog's default minimum level
    /// is Information, so Verbose and Debug writes are skipped until this field is replaced.
    /// </summary>
    public static ILogger ConfiguredLogger = new LoggerConfiguration().CreateLogger();
    private readonly ILogger _delegateLogger;

    public AccessLogger()
    {
        // Captures the reference current at construction, so reassigning ConfiguredLogger later
        // does not affect this instance.
        _delegateLogger = ConfiguredLogger ?? throw new InvalidOperationException("Access logger not set.");
    }

    public bool IsLogLevelEnabled(LogEventLevel level)
    {
        return _delegateLogger.IsEnabled(level);
    }

    public void WriteVerbose(int hostPort, IPAddress hostIp, string message, string ruleName)
    {
        // The level check skips building the entry when the level is off. Any exception from
        // formatting or from the sink is swallowed, so logging never fails the caller.
        if (!_delegateLogger.IsEnabled(LogEventLevel.Verbose)) return; //log is not enabled
        try
        {
            _delegateLogger.Verbose(FormatRequestToLogContent(hostPort, hostIp, message, ruleName));
        }
        catch
        {
        } //ignore logging errors
    }

    public void WriteDebug(int hostPort, IPAddress hostIp, string message, string ruleName)
    {
        if (!_delegateLogger.IsEnabled(LogEventLevel.Debug)) return; //log is not enabled
        try
        {
            _delegateLogger.Debug(FormatRequestToLogContent(hostPort, hostIp, message, ruleName));
        }
        catch
        {
        } //ignore logging errors
    }

    public void WriteInfo(int hostPort, IPAddress hostIp, string message, string ruleName)
    {
        if (!_delegateLogger.IsEnabled(LogEventLevel.Information)) return; //log is not enabled
        try
        {
            _delegateLogger.Information(FormatRequestToLogContent(hostPort, hostIp, message, ruleName));
        }
        catch
        {
        } //ignore logging errors
    }

    public void WriteWarning(int hostPort, IPAddress hostIp, string message, string ruleName)
    {
        if (!_delegateLogger.IsEnabled(LogEventLevel.Warning)) return; //log is not enabled
        try
        {
            _delegateLogger.Warning(FormatRequestToLogContent(hostPort, hostIp, message, ruleName));
        }
        catch
        {
        } //ignore logging errors
    }

    /// <summary>
    /// NewListener and NewConnection log at Information and Request logs at Warning; in each, the
    /// id is written in the port column.
    /// </summary>
    public void NewListener(int id, IPAddress address, string message, string ruleName) => WriteInfo(id, address, message, ruleName);

    public void NewConnection(int id, IPAddress address, string message, string ruleName) => WriteInfo(id, address, message, ruleName);

    public void Request(int id, IPAddress address, string message, string ruleName) => WriteWarning(id, address, message, ruleName);

    private static string FormatRequestToLogContent(int port, IPAddress sourceIp, string message, string ruleName)
    {
        return $";{(uint)port:D6};\"{ruleName}\";\"{sourceIp}\";\"{message}\"";
    }
}

public class SocketTransclientLogger
{
    private readonly AccessLogger _accessLogger;
    private readonly string _ruleName;
    private readonly int _hostPort;
    private readonly IPAddress _hostIp;

    public SocketTransclientLogger(AccessLogger accessLogger, string ruleName, int hostPort, IPAddress hostIp)
    {
        _accessLogger = accessLogger;
        _ruleName = ruleName;
        _hostPort = hostPort;
        _hostIp = hostIp;
    }

    public bool IsLogLevelEnabled(LogEventLevel level)
    {
        return _accessLogger.IsLogLevelEnabled(level);
    }

    public void WriteDebug(string message)
    {
        _accessLogger.WriteDebug(_hostPort, _hostIp, message, _ruleName);
    }

    public void WriteInfo(string message)
    {
        _accessLogger.WriteInfo(_hostPort, _hostIp, message, _ruleName);
    }

    public void WriteVerbose(string message)
    {
        _accessLogger.WriteVerbose(_hostPort, _hostIp, message, _ruleName);
    }
}
