/*
 * Holds shared helpers used by the other test classes, together with tests of plain TCP tunnels.
 * Run starts the proxy through ServiceRunner with FailWithoutListeners, and Server is a loopback
 * backend that echoes by default. ExchangeAsync, ConnectAsync and ClosedByPeerAsync bound every
 * network step by Wait. LogCapture swaps the global Serilog logger and the access logger for
 * in-memory sinks and restores silent loggers when disposed. Because that state is global, these
 * classes share the "Console" collection, whose tests xUnit does not run in parallel.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Rebex.TlsProxy;
using Rebex.TlsProxy.ConsoleApp;
using Rebex.TlsProxy.Config;
using Rebex.TlsProxy.Core;
using Rebex.TlsProxy.Service.Logging;
using Serilog;
using Xunit;

namespace TlsProxy.Tests;

/// <summary>The running proxy (plain tunnels), started as the run handler starts it behind the licence check.</summary>
[Collection("Console")]
public class ProxyTests
{
    /// <summary>
    /// Upper bound on every awaited connect, read and write, so a hung proxy fails a test instead
    /// of blocking it.
    /// </summary>
    internal static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Binding to port 0 lets the operating system pick a free port; stopping the listener releases
    /// it for the proxy to use.
    /// </summary>
    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    internal static TlsProxyConfiguration.Tunnel Plain(string name, string inAddress, int inPort, int outPort) => new()
    {
        Name = name,
        In = new() { Address = inAddress, PortValue = inPort, Protocol = Protocol.Plain },
        Out = new() { Address = "127.0.0.1", PortValue = outPort, Protocol = Protocol.Plain },
    };

    /// <summary>Starts the proxy as ConsoleAppVerbHandler does for 'run' once the licence is checked.</summary>
    internal static IDisposable Run(TlsProxyConfiguration config) => new ServiceRunner(config).Run(new ProxySettings { FailWithoutListeners = true });

    /// <summary>A loopback server that answers each connection through <paramref name="reply"/> (echo by default).</summary>
    internal sealed class Server : IDisposable
    {
        /// <summary>
        /// Port 0, so each Server gets its own port from the operating system.
        /// </summary>
        private readonly TcpListener listener = new(IPAddress.Loopback, 0);

        public Server(Func<Stream, Task> serve = null)
        {
            serve ??= s => s.CopyToAsync(s);
            listener.Start();
            // Accepts connections in the background until Dispose stops the listener, which makes
            // AcceptTcpClientAsync throw and ends the loop.
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = await listener.AcceptTcpClientAsync(); } catch { return; }
                    // Each connection is served on its own task and disposed when serve ends.
                    // Exceptions from a closed or reset peer are swallowed so they do not fault
                    // the task.
                    _ = Task.Run(async () => { using (client) try { await serve(client.GetStream()); } catch { } });
                }
            });
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        /// <summary>
        /// Only stops accepting; connections already accepted stay open until their serve task
        /// finishes.
        /// </summary>
        public void Dispose() => listener.Stop();
    }

    /// <summary>
    /// Writes the text and reads back the same number of bytes, since TCP may split them over
    /// several reads. If the peer closes early, the shorter result comes back.
    /// </summary>
    internal static async Task<string> ExchangeAsync(Stream stream, string text)
    {
        var bytes = Encoding.ASCII.GetBytes(text);
        await stream.WriteAsync(bytes).AsTask().WaitAsync(Wait);
        var buffer = new byte[bytes.Length];
        int n = 0;
        while (n < buffer.Length)
        {
            int r = await stream.ReadAsync(buffer.AsMemory(n)).AsTask().WaitAsync(Wait);
            if (r == 0) break;
            n += r;
        }
        return Encoding.ASCII.GetString(buffer, 0, n);
    }

    internal static async Task<TcpClient> ConnectAsync(int port)
    {
        var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, port).WaitAsync(Wait);
        return client;
    }

    /// <summary>True when the peer closes the connection (read returns 0 or the connection is reset).</summary>
    internal static async Task<bool> ClosedByPeerAsync(Stream stream)
    {
        try
        {
            // Any byte read means the connection is still open, so the result is false.
            return await stream.ReadAsync(new byte[1]).AsTask().WaitAsync(Wait) == 0;
        }
        catch (IOException)
        {
            // A reset connection surfaces as an IOException and counts as closed.
            return true;
        }
    }

    /// <summary>Captures what the program logs through the static Serilog logger and the access logger.</summary>
    internal sealed class LogCapture : IDisposable
    {
        /// <summary>
        /// Sinks that collect what is logged; ToString gives the collected text that tests search.
        /// </summary>
        public readonly MemoryAuditLog Global = new(), Access = new();

        public LogCapture()
        {
            // Debug is the minimum level, so debug messages are captured too.
            Log.Logger = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Sink(Global).CreateLogger();
            AccessLogger.ConfiguredLogger = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Sink(Access).CreateLogger();
        }

        public void Dispose()
        {
            // Silent loggers replace the capturing ones, so later tests do not write into this
            // capture.
            Log.Logger = Serilog.Core.Logger.None;
            AccessLogger.ConfiguredLogger = new LoggerConfiguration().CreateLogger();
        }
    }

    [Fact]
    public async Task PlainTunnelsForwardBothWaysToTheirServers()
    {
        using var echo = new Server();
        // A second backend that upper-cases whatever it reads, so replies show which tunnel
        // carried the data.
        using var upper = new Server(async s => { var b = new byte[100]; int n; while ((n = await s.ReadAsync(b)) > 0) await s.WriteAsync(Encoding.ASCII.GetBytes(Encoding.ASCII.GetString(b, 0, n).ToUpperInvariant())); });
        int p1 = FreePort(), p2 = FreePort();
        using var log = new LogCapture();
        // The second tunnel listens on "localhost", and the log checked below reports it as
        // 127.0.0.1.
        using (Run(new TlsProxyConfiguration { Tunnels = [Plain("one", "127.0.0.1", p1, echo.Port), Plain("two", "localhost", p2, upper.Port)] }))
        {
            using var a = await ConnectAsync(p1);
            using var b = await ConnectAsync(p2);
            // A second connection to the same tunnel is served on its own.
            using var c = await ConnectAsync(p1);
            Assert.Equal("hello", await ExchangeAsync(a.GetStream(), "hello"));
            Assert.Equal("WORLD", await ExchangeAsync(b.GetStream(), "world"));
            Assert.Equal("again", await ExchangeAsync(c.GetStream(), "again"));

            // the client closes: the proxy closes the server side, and the server's end closes the client
            var stream = a.GetStream();
            a.Client.Shutdown(SocketShutdown.Send);
            // The echo server closes its end once it reads 0, and the proxy carries that close
            // back to the client.
            Assert.True(await ClosedByPeerAsync(stream));
        }

        // Read after the proxy is disposed, so the log includes the stopping message.
        string text = log.Global.ToString();
        Assert.Contains("Starting proxy (v", text);
        Assert.Contains($"Listening at 127.0.0.1:{p1} (forwarding to 127.0.0.1:{echo.Port})", text);
        Assert.Contains($"Listening at 127.0.0.1:{p2}", text);
        Assert.Contains("Proxy started.", text);
        Assert.Contains("Stopping proxy.", text);
        Assert.Contains("Listening", log.Access.ToString());
        Assert.Contains("Accepted", log.Access.ToString());
    }

    [Fact]
    public async Task StopClosesListenerAndConnections()
    {
        using var echo = new Server();
        int port = FreePort();
        // Not disposed by using, so the test can dispose it while the client is still connected.
        var proxy = Run(new TlsProxyConfiguration { Tunnels = [Plain("p", "127.0.0.1", port, echo.Port)] });
        using var client = await ConnectAsync(port);
        Assert.Equal("x", await ExchangeAsync(client.GetStream(), "x"));

        proxy.Dispose();

        Assert.True(await ClosedByPeerAsync(client.GetStream()));
        // After dispose nothing listens on the port, so a new connection is refused.
        await Assert.ThrowsAsync<SocketException>(() => new TcpClient().ConnectAsync(IPAddress.Loopback, port));
    }

    /// <summary>
    /// Denying the loopback address as a single address, a /8 network or a range blocks the client.
    /// Denying an unrelated network does not. An allow entry for the same address overrides the
    /// deny.
    /// </summary>
    [Theory]
    [InlineData("127.0.0.1", null, false)]
    [InlineData("127.0.0.0/8", null, false)]
    [InlineData("127.0.0.1-127.0.0.9", null, false)]
    [InlineData("10.0.0.0/8", null, true)]
    [InlineData("127.0.0.1", "127.0.0.1", true)]
    public async Task IpFilterDecidesWhoMayConnect(string deny, string allow, bool allowed)
    {
        using var echo = new Server();
        int port = FreePort();
        var config = new TlsProxyConfiguration { Tunnels = [Plain("f", "127.0.0.1", port, echo.Port)] };
        // Allow is set only when a row gives one; otherwise only the deny list applies.
        config.IPFilter.Deny = [IPAddressRange.Parse(deny)];
        if (allow != null) config.IPFilter.Allow = [IPAddressRange.Parse(allow)];
        using var log = new LogCapture();
        using (Run(config))
        {
            using var client = await ConnectAsync(port);
            if (allowed)
            {
                Assert.Equal("ok", await ExchangeAsync(client.GetStream(), "ok"));
            }
            else
            {
                Assert.True(await ClosedByPeerAsync(client.GetStream()));
                Assert.Contains("blocked by IP filtering rules", log.Global.ToString());
                Assert.Contains("\"Blocked\"", log.Access.ToString());
            }
        }
    }

    [Fact]
    public async Task RefusedTargetClosesClientAndProxyKeepsServing()
    {
        using var echo = new Server();
        // dead is a freed port with no listener, so the tunnel's connection to its server is
        // refused.
        int port = FreePort(), dead = FreePort(), good = FreePort();
        using var log = new LogCapture();
        using (Run(new TlsProxyConfiguration { Tunnels = [Plain("dead", "127.0.0.1", port, dead), Plain("good", "127.0.0.1", good, echo.Port)] }))
        {
            using var client = await ConnectAsync(port);
            // The client is closed once the target refuses, while the other tunnel keeps serving
            // below.
            Assert.True(await ClosedByPeerAsync(client.GetStream()));
            using var other = await ConnectAsync(good);
            Assert.Equal("still", await ExchangeAsync(other.GetStream(), "still"));
        }

        Assert.Contains($"Cannot start tunnel due to System.Net.Sockets.SocketException: Cannot connect to 127.0.0.1:{dead}", log.Global.ToString());
    }

    [Fact]
    public async Task IdleTimeoutClosesIdleConnection()
    {
        using var echo = new Server();
        int port = FreePort();
        var tunnel = Plain("idle", "127.0.0.1", port, echo.Port);
        // The test expects the idle connection to be closed between 0.5 and 4 seconds after the
        // last exchange.
        tunnel.IdleTimeout = 1;
        using (Run(new TlsProxyConfiguration { Tunnels = [tunnel] }))
        {
            using var client = await ConnectAsync(port);
            Assert.Equal("a", await ExchangeAsync(client.GetStream(), "a"));
            var started = DateTime.UtcNow;
            Assert.True(await ClosedByPeerAsync(client.GetStream()));
            Assert.InRange(DateTime.UtcNow - started, TimeSpan.FromSeconds(0.5), TimeSpan.FromSeconds(4));
        }
    }

    [Fact]
    public void PortInUseLeavesNoListenerAndRunFails()
    {
        // The listener keeps the port taken, so the proxy cannot bind it.
        using var taken = new TcpListener(IPAddress.Loopback, 0);
        taken.Start();
        int port = ((IPEndPoint)taken.LocalEndpoint).Port;
        using var log = new LogCapture();

        // With the only listener failing to start and FailWithoutListeners set, Run throws. The
        // out port 1 is never reached.
        var ex = Assert.Throws<InvalidOperationException>(() => Run(new TlsProxyConfiguration { Tunnels = [Plain("busy", "127.0.0.1", port, 1)] }));

        Assert.Equal("No listeners started.", ex.Message);
        Assert.Contains($"Cannot start listener at 127.0.0.1:{port}", log.Global.ToString());
    }

    [Fact]
    public void GlobalSettingsComeFromGlobalsSection()
    {
        // Settings loaded from an empty configuration keep their defaults: no certificate reload,
        // the tunnel log level cast from int.MaxValue, and no memory audit log.
        var settings = new GlobalSettings();
        settings.Load(new TlsProxyConfiguration());
        Assert.Equal(0, settings.CertificatesReloadSeconds);
        Assert.Equal((Rebex.LogLevel)int.MaxValue, settings.MemoryTunnelsLogLevel);
        Assert.Null(settings.MemoryAuditLog);

        // Sets reload minutes, the memory tunnel log level and a memory endpoint, and checks how
        // each is mapped.
        settings.Load(new TlsProxyConfiguration { Globals = new GlobalSection { CertificatesReloadMinutes = 2, ServiceMemoryTunnelsLogLevel = Serilog.Events.LogEventLevel.Debug, ServiceMemoryEndPoint = new IPEndPoint(IPAddress.Loopback, 1) } });
        // Minutes are stored as seconds, so 2 becomes 120.
        Assert.Equal(120, settings.CertificatesReloadSeconds);
        Assert.Equal(Rebex.LogLevel.Debug, settings.MemoryTunnelsLogLevel);
        // Setting ServiceMemoryEndPoint is what creates the memory audit log.
        Assert.NotNull(settings.MemoryAuditLog);
    }
}
