/*
 * Starts the proxy with in-memory TLS tunnel configurations and checks, over loopback sockets,
 * what a client sees: which certificate is served, which backend answers, and whether the
 * connection is refused. Certificates are self-signed ECDSA P-256 ones made per test and saved as
 * .pfx files in a temporary directory that each test instance owns and deletes on dispose. TlsIn
 * builds a tunnel that ends TLS on the inbound side and forwards plaintext. TlsExchangeAsync is
 * the client probe: it records the presented certificate and turns a handshake or I/O failure into
 * a null answer. Outbound TLS and server certificate validation are checked both end to end and by
 * calling the validator directly.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Rebex.TlsProxy.Core;
using Rebex.Net;
using Rebex.Security.Certificates;
using Rebex.TlsProxy;
using Rebex.TlsProxy.ConsoleApp;
using Rebex.TlsProxy.Config;
using Rebex.TlsProxy.Configuration.Model;
using Xunit;
using static TlsProxy.Tests.ProxyTests;

namespace TlsProxy.Tests;

/// <summary>TLS tunnels: inbound certificates and SNI routing, outbound TLS with validation, client certificates.</summary>
[Collection("Console")]
public class TlsTests : IDisposable
{
    /// <summary>
    /// A fresh directory per test class instance, so the .pfx and rules files of different tests
    /// never collide; Dispose removes it recursively.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("tlsproxy-tls-").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// The name goes into both the CN and a DNS subject alternative name, so a host name check that
    /// reads only SANs still matches.
    /// </summary>
    internal static X509Certificate2 CreateCertificate(string cn, DateTimeOffset? notAfter = null)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=" + cn, key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(cn);
        request.CertificateExtensions.Add(names.Build());
        // Backdated by one day so small clock differences do not make the certificate not yet
        // valid; it ends at notAfter when given, otherwise 30 days from now.
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), notAfter ?? DateTimeOffset.UtcNow.AddDays(30));
    }

    /// <summary>Writes the certificate with its key as a .pfx and returns the tunnel's certificate setting for it.</summary>
    internal string Save(X509Certificate2 certificate, string name)
    {
        string path = Path.Combine(dir, name + ".pfx");
        File.WriteAllBytes(path, certificate.Export(X509ContentType.Pfx, "pw"));
        // The path followed by a password clause is the form the tunnel's certificate setting
        // reads, and it names the same password used for the export above.
        return path + "; pwd=pw";
    }

    /// <summary>
    /// The inbound side speaks TLS and the outbound side is plain, both on loopback; tests with
    /// only one tunnel on a port pass no server names.
    /// </summary>
    internal static TlsProxyConfiguration.Tunnel TlsIn(string name, int inPort, int outPort, string certificate, string serverNames = null) => new()
    {
        Name = name,
        In = new() { Address = "127.0.0.1", PortValue = inPort, Protocol = Protocol.TLS },
        Out = new() { Address = "127.0.0.1", PortValue = outPort, Protocol = Protocol.Plain },
        Certificate = certificate,
        ServerNames = serverNames,
    };

    /// <summary>Connects with TLS and exchanges one message; returns the server's certificate and the answer (null when refused).</summary>
    internal static async Task<(X509Certificate2 Certificate, string Answer)> TlsExchangeAsync(int port, string serverName, X509Certificate2 clientCertificate = null, SslProtocols protocols = SslProtocols.None)
    {
        using var client = await ConnectAsync(port);
        using var tls = new SslStream(client.GetStream());
        // Set inside the validation callback, so it is filled even when the handshake fails later,
        // for example when the server rejects the client certificate.
        X509Certificate2 seen = null;
        try
        {
            // Any server certificate is accepted here, and the tests compare thumbprints instead.
            // SslProtocols.None lets the OS choose the versions, and a null collection sends no
            // client certificate. WaitAsync bounds the handshake by Wait; its TimeoutException is
            // not caught below, so a server that never answers fails the test instead of hanging
            // it.
            await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = serverName,
                EnabledSslProtocols = protocols,
                ClientCertificates = clientCertificate == null ? null : new X509CertificateCollection { clientCertificate },
                RemoteCertificateValidationCallback = (_, c, _, _) => { seen = new X509Certificate2(c); return true; },
            }).WaitAsync(Wait);
            string answer = await ExchangeAsync(tls, "ping");
            // An empty answer is reported as null, the same as a failed handshake, so callers only
            // have to check for null.
            return (seen, answer == "" ? null : answer);
        }
        catch (Exception ex) when (ex is AuthenticationException or IOException)
        {
            return (seen, null);
        }
    }

    [Fact]
    public async Task TlsInboundServesItsCertificateAndForwardsPlaintext()
    {
        using var echo = new Server();
        using var certificate = CreateCertificate("in.test");
        int port = FreePort();
        using (Run(new TlsProxyConfiguration { Tunnels = [TlsIn("in", port, echo.Port, Save(certificate, "in"))] }))
        {
            // The probe accepted whatever certificate came back, so the thumbprint comparison
            // below is what proves the configured certificate was served.
            var (seen, answer) = await TlsExchangeAsync(port, "in.test");
            Assert.Equal(certificate.Thumbprint, seen.Thumbprint);
            Assert.Equal("ping", answer);
        }
    }

    [Fact]
    public async Task ServerNameSelectsCertificateAndBackend()
    {
        using var echo = new Server();
        using var other = new Server(async s => await s.WriteAsync("PONG"u8.ToArray()));
        using var other2 = new Server(async s => await s.WriteAsync("WILD"u8.ToArray()));
        using var a = CreateCertificate("a.test");
        using var b = CreateCertificate("b.test");
        int port = FreePort(), wildPort = FreePort();
        // Two tunnels share each listening port and are told apart by SNI: port has only exact
        // names, while wildPort pairs an exact name with a "*" entry.
        var config = new TlsProxyConfiguration
        {
            Tunnels =
            [
                TlsIn("a", port, echo.Port, Save(a, "a"), "a.test"),
                TlsIn("b", port, other.Port, Save(b, "b"), "b.test"),
                TlsIn("named", wildPort, echo.Port, Save(a, "a2"), "a.test"),
                TlsIn("wild", wildPort, other2.Port, Save(b, "b2"), "*"),
            ]
        };
        using (Run(config))
        {
            var viaA = await TlsExchangeAsync(port, "a.test");
            // Mixed case checks that name matching ignores case.
            var viaB = await TlsExchangeAsync(port, "B.Test");
            // No tunnel on port claims c.test and that port has no "*" entry, so the connection is
            // expected to be refused.
            var unknown = await TlsExchangeAsync(port, "c.test");
            // c.test matches no exact name on wildPort, so it falls to the "*" tunnel, which
            // serves certificate b and the WILD backend.
            var wild = await TlsExchangeAsync(wildPort, "c.test");

            Assert.Equal((a.Thumbprint, "ping"), (viaA.Certificate.Thumbprint, viaA.Answer));
            Assert.Equal((b.Thumbprint, "PONG"), (viaB.Certificate.Thumbprint, viaB.Answer));
            Assert.Null(unknown.Answer);
            Assert.Equal((b.Thumbprint, "WILD"), (wild.Certificate.Thumbprint, wild.Answer));
        }
    }

    [Fact]
    public async Task TlsVersionsOfTheTunnelLimitTheClient()
    {
        using var echo = new Server();
        using var certificate = CreateCertificate("v.test");
        int port = FreePort();
        var tunnel = TlsIn("v", port, echo.Port, Save(certificate, "v"));
        // With the inbound side limited to TLS 1.2, a client offering only TLS 1.3 must fail the
        // handshake, while a TLS 1.2 client gets through.
        tunnel.In.TlsVersionsValue = TlsVersions.Tls12;
        using (Run(new TlsProxyConfiguration { Tunnels = [tunnel] }))
        {
            Assert.Null((await TlsExchangeAsync(port, "v.test", protocols: SslProtocols.Tls13)).Answer);
            Assert.Equal("ping", (await TlsExchangeAsync(port, "v.test", protocols: SslProtocols.Tls12)).Answer);
        }
    }

    [Fact]
    public async Task Tls12CipherSuiteWithTheDefaultVersionsServesTls12InAndOut()
    {
        using var certificate = CreateCertificate("suite.test");
        // The backend accepts only TLS 1.2 and uses the same self-signed certificate, which is why
        // outbound validation is set to AcceptAll below.
        using var backend = new Server(async s =>
        {
            using var tls = new SslStream(s);
            await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = certificate, EnabledSslProtocols = SslProtocols.Tls12 });
            // Copying the stream onto itself echoes every byte back until the proxy closes the
            // connection.
            await tls.CopyToAsync(tls);
        });
        int port = FreePort();
        var tunnel = TlsIn("suite", port, backend.Port, Save(certificate, "suite"));
        // The ECDSA suite fits the P-256 key of the certificate and exists only in TLS 1.2, while
        // the versions stay at their defaults; the test expects both sides to negotiate TLS 1.2
        // rather than fail.
        tunnel.In.TlsCipherSuitesValue = new CipherSuiteSetting("ECDHE_ECDSA_WITH_AES_128_GCM_SHA256");
        tunnel.Out.Protocol = Protocol.TLS;
        tunnel.Out.TlsCipherSuitesValue = new CipherSuiteSetting("ECDHE_ECDSA_WITH_AES_128_GCM_SHA256");
        tunnel.ValidationOptions = CertificateCheck.AcceptAll;
        using (Run(new TlsProxyConfiguration { Tunnels = [tunnel] }))
        {
            Assert.Equal("ping", (await TlsExchangeAsync(port, "suite.test")).Answer);
        }
    }

    /// <summary>
    /// AcceptAll lets the self-signed backend through; null keeps the default validation, which
    /// refuses it because no trusted root issued it.
    /// </summary>
    [Theory]
    [InlineData(CertificateCheck.AcceptAll, true)]
    [InlineData(null, false)]
    public async Task OutboundTlsValidatesTheServerCertificate(CertificateCheck? validation, bool accepted)
    {
        using var certificate = CreateCertificate("backend.test");
        using var proxyCertificate = CreateCertificate("proxy.client");
        // Filled by the backend's callbacks: the SNI name the proxy sent, and the thumbprint of
        // the client certificate the proxy presented.
        string sentName = null, shownCertificate = null;
        using var backend = new Server(async s =>
        {
            using var tls = new SslStream(s);
            // Requiring a client certificate forces the proxy to present OutClientCertificate; the
            // callback accepts any certificate and only records it.
            await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificateSelectionCallback = (_, name) => { sentName = name; return certificate; },
                ClientCertificateRequired = true,
                RemoteCertificateValidationCallback = (_, c, _, _) => { shownCertificate = new X509Certificate2(c).Thumbprint; return true; },
            });
            await tls.CopyToAsync(tls);
        });
        int port = FreePort();
        var tunnel = Plain("out", "127.0.0.1", port, backend.Port);
        tunnel.Out.Protocol = Protocol.TLS;
        // The backend's selection callback records this name in sentName.
        tunnel.SniOverride = "backend.test";
        tunnel.ValidationOptions = validation;
        tunnel.OutClientCertificate = Save(proxyCertificate, "proxy");
        // Captures the log across both phases: the connection attempt and the later rebuild of the
        // definitions outside Run.
        using var log = new LogCapture();
        using (Run(new TlsProxyConfiguration { Tunnels = [tunnel] }))
        {
            using var client = await ConnectAsync(port);
            if (accepted)
            {
                Assert.Equal("data", await ExchangeAsync(client.GetStream(), "data"));
                Assert.Equal("backend.test", sentName);
                Assert.Equal(proxyCertificate.Thumbprint, shownCertificate);
            }
            else
            {
                // On rejection the proxy closes the client's connection, and the log carries both
                // the chain status and the acceptance result.
                Assert.True(await ClosedByPeerAsync(client.GetStream()));
                Assert.Contains("Server certificate not valid: RootNotTrusted.", log.Global.ToString());
                Assert.Contains("The certificate 'CN=backend.test' was refused (UnknownAuthority)", log.Global.ToString());
            }
        }
        // a client certificate that does not load is named in the log without its password
        tunnel.OutClientCertificate = Path.Combine(dir, "missing.pfx") + "; pwd=secret";
        // Definitions are rebuilt directly with certificate loading on, and a client certificate
        // that cannot be loaded leaves the tunnel with no definitions at all.
        Assert.Empty(TunnelDefinitionHelper.CreateInboundDefinitions(tunnel, 0, loadCertificates: true));
        Assert.Contains("missing.pfx; ...)", log.Global.ToString());
        Assert.DoesNotContain("secret", log.Global.ToString());
    }

    /// <summary>
    /// Each row gives the name checked against, whether the leaf is expired, the options, and the
    /// expected result. A null name swaps in a self-signed leaf that the trusted root did not
    /// issue, while leaf.test is still the name checked.
    /// </summary>
    [Theory]
    [InlineData("leaf.test", false, CertificateCheck.SkipRevocationCheck, TlsCertificateAcceptance.Accept)]
    [InlineData("leaf.test", false, CertificateCheck.None, TlsCertificateAcceptance.Other)]
    [InlineData("other.test", false, CertificateCheck.SkipRevocationCheck, (TlsCertificateAcceptance)(-2))]
    [InlineData("other.test", false, CertificateCheck.SkipRevocationCheck | CertificateCheck.IgnoreCommonNameMismatch, TlsCertificateAcceptance.Accept)]
    [InlineData("leaf.test", true, CertificateCheck.SkipRevocationCheck, TlsCertificateAcceptance.Expired)]
    [InlineData("leaf.test", true, CertificateCheck.SkipRevocationCheck | CertificateCheck.IgnoreInvalidTime, TlsCertificateAcceptance.Accept)]
    [InlineData(null, false, CertificateCheck.SkipRevocationCheck, TlsCertificateAcceptance.UnknownAuthority)]
    [InlineData(null, false, CertificateCheck.AcceptAll, TlsCertificateAcceptance.Accept)]
    public void ServerCertificateValidatorAppliesValidationOptions(string serverName, bool expired, CertificateCheck options, TlsCertificateAcceptance expected)
    {
        // a root trusted for the test's duration (the user's root store is trusted by .NET on Linux)
        if (!OperatingSystem.IsLinux()) return;
        using var rootKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var rootRequest = new CertificateRequest("CN=TLS Proxy Test Root", rootKey, HashAlgorithmName.SHA256);
        // Basic constraints mark the root as a CA, so chain building accepts it as the leaf's
        // issuer.
        rootRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var root = rootRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-2), DateTimeOffset.UtcNow.AddDays(2));
        using var leafKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var leafRequest = new CertificateRequest("CN=leaf.test", leafKey, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("leaf.test");
        leafRequest.CertificateExtensions.Add(names.Build());
        // An expired leaf ends an hour ago but still starts a day ago, so its validity period
        // stays well formed.
        var notAfter = expired ? DateTimeOffset.UtcNow.AddHours(-1) : DateTimeOffset.UtcNow.AddDays(1);
        // The byte array is passed as the leaf's serial number.
        using var leaf = serverName == null ? CreateCertificate("leaf.test") : leafRequest.Create(root, DateTimeOffset.UtcNow.AddDays(-1), notAfter, [1, 2, 3]);
        // The root is added to the current user's root store and removed in finally, so a failed
        // assertion does not leave it trusted.
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(root);
        try
        {
            // The chain holds only the leaf, so the root has to come from the store.
            var chain = new CertificateChain([new Certificate(leaf)]);
            // The validator gets no extra context (null) and only the row's options.
            Assert.Equal(expected, new ServerCertificateValidator(null, options).Verify(null, serverName ?? "leaf.test", chain));
        }
        finally
        {
            store.Remove(root);
        }
    }

    [Fact]
    public async Task ClientCertificateRulesAllowAndDeny()
    {
        using var echo = new Server();
        using var server = CreateCertificate("cc.test");
        using var allowed = CreateCertificate("allowed.client");
        using var denied = CreateCertificate("denied.client");
        string rules = Path.Combine(dir, "rules.json");
        // The rules allow exactly one thumbprint; the raw string uses double braces for
        // interpolation, so the single braces stay literal JSON.
        File.WriteAllText(rules, $$"""{ "AllowByThumbprint": ["{{allowed.Thumbprint}}"] }""");
        int port = FreePort();
        var tunnel = TlsIn("cc", port, echo.Port, Save(server, "cc"));
        tunnel.RequestClientCertificate = true;
        tunnel.ClientCertificatesFile = rules;
        using (Run(new TlsProxyConfiguration { Tunnels = [tunnel] }))
        {
            // Denied is a valid certificate whose thumbprint is not listed, and the third exchange
            // sends no certificate at all even though one is requested.
            Assert.Equal("ping", (await TlsExchangeAsync(port, "cc.test", Reload(allowed))).Answer);
            Assert.Null((await TlsExchangeAsync(port, "cc.test", Reload(denied))).Answer);
            Assert.Null((await TlsExchangeAsync(port, "cc.test")).Answer);
        }
    }

    /// <summary>A copy whose private key .NET can present as a TLS client certificate.</summary>
    internal static X509Certificate2 Reload(X509Certificate2 certificate) => X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);

    [Fact]
    public async Task NegotiateTimeoutEndsSilentClient()
    {
        using var echo = new Server();
        using var certificate = CreateCertificate("slow.test");
        int port = FreePort();
        var tunnel = TlsIn("slow", port, echo.Port, Save(certificate, "slow"));
        // One second, so a client that connects and never starts a handshake is cut off quickly.
        tunnel.NegotiateTimeout = 1;
        using var log = new LogCapture();
        using (Run(new TlsProxyConfiguration { Tunnels = [tunnel] }))
        {
            using var silent = await ConnectAsync(port);
            Assert.True(await ClosedByPeerAsync(silent.GetStream()));
            // After the silent client is dropped, the same listener still completes a normal
            // handshake.
            Assert.Equal("ping", (await TlsExchangeAsync(port, "slow.test")).Answer);
        }

        // Checked after the proxy has stopped, so that the timeout message is certain to have been
        // written.
        Assert.Contains("TLS negotiation did not finish within 1 seconds", log.Global.ToString());
    }
}
