/*
 * Starts the proxy for the run verb from the loaded configuration. It applies the global settings
 * and can add an in-memory audit log. It builds listener definitions from the tunnels, plus an
 * optional Service-Memory endpoint, and registers each distinct certificate for periodic reload.
 * Then it creates and starts the Proxy. If the start fails, or if no listeners started while
 * FailWithoutListeners is set, the proxy is disposed and an exception is thrown. Otherwise the
 * running proxy is returned for the caller to dispose.
 */
using System.IO;
using Rebex.TlsProxy;
using Rebex.TlsProxy.Config;
using Rebex;
using Rebex.TlsProxy.Core;
using Rebex.TlsProxy.Logging;
using Rebex.TlsProxy.Service.Logging;
using Serilog;
using Serilog.Events;

namespace Rebex.TlsProxy.ConsoleApp;

/// <summary>
/// CLI verb handler for run.
/// </summary>
internal class ServiceRunner
{
    private readonly TlsProxyConfiguration configuration;

    public ServiceRunner(TlsProxyConfiguration config)
    {
        configuration = config ?? throw new ArgumentNullException("config");
    }

    public IDisposable Run(ProxySettings options)
    {
        // The global options must be loaded first, because MemoryAuditLog is read right after.
        options.Global.Load(configuration);
        // While the Service-Memory listener is configured, the log is also kept in memory for it.
        if (options.Global.MemoryAuditLog != null)
        {
            var memoryLogger = LoggingHelper.CreateAuditFileLogger(configuration.Logging.Global.MinLogLevel, options.Global.MemoryAuditLog);
            // A current Serilog Logger is kept and combined with the memory logger; any other
            // logger type is replaced by it.
            Log.Logger = Log.Logger is Serilog.Core.Logger current ? LoggingHelper.Combine(current, memoryLogger) : memoryLogger;
        }

        if (configuration.Tunnels.Length == 0)
        {
            Log.Warning("No tunnels defined.");
        }

        var tunnels = TunnelDefinitionHelper.CreateInboundDefinitions(configuration.Tunnels, true, true);
        if (configuration.Globals?.ServiceMemoryEndPoint != null)
            tunnels.Add(new TunnelDef("Service-Memory", ServiceProtocol.Memory, configuration.Globals.ServiceMemoryEndPoint));

        // each loaded certificate is re-read on every tick of the certificate reloader
        foreach (var certificate in tunnels.SelectMany(d => new[] { d.ServerCertificate, d.ClientCertificate }).Where(c => c != null).Distinct())
            PeriodicCallback.Instance.Register(certificate.Reload);

        var listeners = TunnelDefinitionHelper.GetTunnelDefinitions(tunnels, true);
        // The proxy gets the IP filter, the Rebex logger and the access logger built from the same
        // configuration.
        var proxy = new Proxy(options, new IPFilter(configuration.IPFilter), CreateLogger(), new AccessLogger(), listeners);

        try
        {
            proxy.Start();
        }
        catch (Exception ex)
        {
            // A proxy that fails to start is disposed before the exception is rethrown, so partly
            // opened listeners are released.
            Log.Fatal($"Cannot start Proxy due to {ex}");
            proxy.Dispose();
            throw;
        }

        // Zero listening sockets is an error only when FailWithoutListeners is set; otherwise the
        // idle proxy is returned.
        if (proxy.ListeningSockets == 0 && options.FailWithoutListeners)
        {
            Log.Fatal("No listeners started, stopping Proxy.");
            proxy.Dispose();
            // The exception goes through ExceptionExtensions.Report after the Fatal entry; Main
            // checks UpdateIsReported before logging an error.
            throw ExceptionExtensions.Report(new InvalidOperationException("No listeners started."));
        }

        return proxy;
    }

    private ILog CreateLogger()
    {
        // The console logger takes its minimum level from the Serilog logger in effect at this
        // point.
        var consoleLogger = new AccurateLogger(LoggingHelper.GetMinimumLevel(Serilog.Log.Logger));
        var logging = configuration.Logging.Global;
        if (logging.UseRebexLog == true)
        {
            try
            {
                // The Rebex log goes to tlsproxy-rebex.log in the logging location and also to the
                // console logger. Without RebexLogLevel, MinLogLevel is used.
                return new TeeLogWriter(new ILog[] {
                    new FileLogWriter(Path.Combine(logging.Location, "tlsproxy-rebex.log"), LoggingHelper.ToRebexLogLevel(logging.RebexLogLevel ?? logging.MinLogLevel)),
                    consoleLogger
                });
            }
            catch (Exception ex)
            {
                // If the file writer cannot be created, the error is logged and the console-only
                // logger below is returned.
                Log.Error(ex, "Exception occurred while initializing Rebex log.");
            }
        }

        return consoleLogger;
    }
}
