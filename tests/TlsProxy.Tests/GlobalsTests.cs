/*
 * Runs the proxy in process through the ProxyTests helpers to test the globals section. The tests
 * cover certificate reloading driven by PeriodicCallback ticks, deferred disposal of released
 * certificates, and global outbound validation options used as a fallback. They also cover the
 * Service-Memory endpoint, which sends the log to whoever connects. Each test gets its own
 * TlsTests instance for writing certificate files, and LogCapture records the global log for the
 * assertions.
 */
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Rebex.TlsProxy.Core;
using Rebex.Security.Certificates;
using Rebex.TlsProxy;
using Rebex.TlsProxy.Config;
using Rebex.TlsProxy.Configuration.Model;
using Xunit;
using static TlsProxy.Tests.ProxyTests;

namespace TlsProxy.Tests;

/// <summary>The globals section in the running proxy: certificate reload, default validation, Service-Memory listener.</summary>
[Collection("Console")]
public class GlobalsTests : IDisposable
{
    /// <summary>
    /// Created per test class instance and disposed in Dispose, so each test works with its own
    /// instance.
    /// </summary>
    private readonly TlsTests tls = new();

    public void Dispose() => tls.Dispose();

    [Fact]
    public async Task ReloadTickSwapsChangedCertificateOnly()
    {
        using var echo = new Server();
        using var first = TlsTests.CreateCertificate("reload.test");
        // Both certificates have the subject reload.test, so only the thumbprint shows which one
        // the proxy serves.
        using var second = TlsTests.CreateCertificate("reload.test");
        string location = tls.Save(first, "reload");
        // Save returns a location whose part before the first ';' is the file path; the test
        // overwrites that file below.
        string path = location.Split(';')[0];
        int port = FreePort();
        using var log = new LogCapture();
        // A 60-minute interval schedules the reloader but never fires during the test. Instead,
        // each check invokes PeriodicCallback.Instance directly.
        using (Run(new TlsProxyConfiguration { Tunnels = [TlsTests.TlsIn("r", port, echo.Port, location)], Globals = new GlobalSection { CertificatesReloadMinutes = 60 } }))
        {
            // unchanged file: no swap
            PeriodicCallback.Instance.Invoke();
            Assert.Equal(first.Thumbprint, (await TlsTests.TlsExchangeAsync(port, "reload.test")).Certificate.Thumbprint);
            Assert.DoesNotContain("reloaded", log.Global.ToString());

            // unreadable file: the error is logged and the old certificate stays
            File.WriteAllText(path, "not a certificate");
            PeriodicCallback.Instance.Invoke();
            Assert.Equal(first.Thumbprint, (await TlsTests.TlsExchangeAsync(port, "reload.test")).Certificate.Thumbprint);
            Assert.Contains("An error occurred while reloading certificates", log.Global.ToString());

            // new certificate in the same file: new handshakes get it
            tls.Save(second, "reload");
            PeriodicCallback.Instance.Invoke();
            Assert.Equal(second.Thumbprint, (await TlsTests.TlsExchangeAsync(port, "reload.test")).Certificate.Thumbprint);
        }

        // The log is read after the proxy is disposed, so it holds the scheduling message and the
        // reload of the second certificate.
        string text = log.Global.ToString();
        Assert.Contains("Certificate reloader scheduled for 01:00:00.", text);
        Assert.Contains($"reloaded. Using new certificate {second.Thumbprint}: CN=reload.test.", text);
    }

    [Fact]
    public void ReleasedCertificateLivesUntilItsRetentionEnds()
    {
        var released = new Certificate(TlsTests.CreateCertificate("old"));
        DeferredCertificateDisposal.ReleaseCertificate(released);
        // Another release follows at once, yet the first certificate's handle is still valid
        // afterwards.
        DeferredCertificateDisposal.ReleaseCertificate(new Certificate(TlsTests.CreateCertificate("newer")));

        // still usable by connections in progress
        Assert.NotEqual(IntPtr.Zero, released.X509.Handle);
    }

    /// <summary>
    /// With no options of its own, the tunnel uses the global AcceptAll, so the backend's test
    /// certificate is accepted. A tunnel-level SkipRevocationCheck replaces the global value
    /// instead of adding to it, so the certificate is refused and the client sees the connection
    /// closed.
    /// </summary>
    [Theory]
    [InlineData(CertificateCheck.AcceptAll, null, true)]
    [InlineData(CertificateCheck.AcceptAll, CertificateCheck.SkipRevocationCheck, false)]
    public async Task GlobalValidationOptionsApplyToTunnelsWithoutTheirOwn(CertificateCheck global, CertificateCheck? own, bool accepted)
    {
        using var certificate = TlsTests.CreateCertificate("backend.test");
        using var backend = new Server(async s =>
        {
            using var stream = new SslStream(s);
            await stream.AuthenticateAsServerAsync(certificate);
            // The backend echoes by copying the TLS stream onto itself.
            await stream.CopyToAsync(stream);
        });
        int port = FreePort();
        var tunnel = Plain("out", "127.0.0.1", port, backend.Port);
        tunnel.Out.Protocol = Protocol.TLS;
        tunnel.ValidationOptions = own;
        using (Run(new TlsProxyConfiguration { Tunnels = [tunnel], Globals = new GlobalSection { ValidationOptions = global } }))
        {
            using var client = await ConnectAsync(port);
            if (accepted) Assert.Equal("data", await ExchangeAsync(client.GetStream(), "data"));
            else Assert.True(await ClosedByPeerAsync(client.GetStream()));
        }
    }

    [Fact]
    public async Task ServiceMemoryListenerSendsTheLogAndCloses()
    {
        using var echo = new Server();
        int port = FreePort(), memoryPort = FreePort();
        using var log = new LogCapture();
        var config = new TlsProxyConfiguration
        {
            Tunnels = [Plain("p", "127.0.0.1", port, echo.Port)],
            Globals = new GlobalSection { ServiceMemoryEndPoint = new IPEndPoint(IPAddress.Loopback, memoryPort) },
        };
        using (Run(config))
        {
            // One proxied exchange puts a connection into the log before the Service-Memory
            // endpoint is read.
            using (var client = await ConnectAsync(port))
                Assert.Equal("x", await ExchangeAsync(client.GetStream(), "x"));

            using var memory = await ConnectAsync(memoryPort);
            // ReadToEndAsync finishes only when the listener closes the connection, and
            // WaitAsync(Wait) bounds how long the test waits.
            string text = await new StreamReader(memory.GetStream()).ReadToEndAsync().WaitAsync(Wait);
            Assert.Contains($"Connection from 127.0.0.1", text);
            Assert.Contains("accepted on 127.0.0.1:" + port, text);
        }

        // its own connections are not logged while serviceMemoryTunnelsLogLevel is unset
        Assert.DoesNotContain("accepted on 127.0.0.1:" + memoryPort, log.Global.ToString());
    }
}
