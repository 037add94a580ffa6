using System.IO;
using Rebex.TlsProxy;
using Rebex.TlsProxy.Config;
using Rebex.TlsProxy.Config.Serialization;
using Serilog;
using Serilog.Events;

namespace tzguv;

/// <summary>
/// CLI verb handler for run.
/// </summary>
internal class nqlht
{
    private readonly TlsProxyConfiguration configuration;

    public nqlht(TlsProxyConfiguration config)
    {
        configuration = config ?? throw new ArgumentNullException("config");
    }

    public IDisposable wapru(vqslv options)
    {
        // An empty tunnel list only warns; the proxy may still start with the optional service
        // memory endpoint.
        if (configuration.Tunnels.Length == 0)
        {
            Log.Warning("No tunnels defined.");
        }

        var tunnels = hdcts.lgips(configuration.Tunnels, true, true);
        // The in-memory service endpoint is appended only when configured, after the regular
        // tunnels.
        if (configuration.Globals.ServiceMemoryEndPoint != null)
            tunnels.Add(new yyorb("Service-Memory", ServiceProtocol.Memory, configuration.Globals.ServiceMemoryEndPoint));

        var listeners = hdcts.strdr(tunnels, true);
        var proxy = new qdosq(options, new pynfl(configuration.IPFilter), CreateLogger(), new vaaqa(), listeners);

        try
        {
            proxy.szgwt();
        }
        catch (Exception ex)
        {
            // Dispose before rethrowing so listeners that did start are released.
            Log.Fatal($"Cannot start Proxy due to {ex}");
            proxy.Dispose();
            throw;
        }

        // Zero started listeners is fatal only when the options demand it; otherwise the proxy
        // keeps running with none.
        if (proxy.joojk == 0 && options.rdeuq)
        {
            Log.Fatal("No listeners started, stopping Proxy.");
            proxy.Dispose();
            throw bbbkt.jwmhf(new InvalidOperationException("No listeners started."));
        }

        return proxy;
    }

    private volqe CreateLogger()
    {
        var consoleLogger = new fzvpd(awbxm.midky(Serilog.Log.Logger));
        var logging = configuration.Logging.Global;
        if (logging.UseRebexLog == true)
        {
            try
            {
                // With the Rebex log enabled, output goes both to the file and to the console
                // logger; the Rebex level falls back to the global minimum level when unset.
                return new nkzlh(new volqe[] {
                    new uehgh(Path.Combine(logging.Location, "tlsproxy-rebex.log"), awbxm.gvayy(logging.RebexLogLevel ?? logging.MinLogLevel)),
                    consoleLogger
                });
            }
            catch (Exception ex)
            {
                // A failure creating the file log is logged and falls back to console-only logging
                // instead of aborting startup.
                Log.Error(ex, "Exception occurred while initializing Rebex log.");
            }
        }

        return consoleLogger;
    }
}
