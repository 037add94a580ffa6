/*
 * Tests the proxy's HTTP handling from end to end. Each test starts a loopback backend through
 * StartBackend or StartHttpBackend, opens a tunnel to it with StartProxy, and talks to the proxy
 * port as a client. Both helpers add what they start to running, which Dispose tears down before
 * the temporary folder is removed. The HTTP backend stores every request it frames in received, so
 * tests can compare the exact bytes the proxy forwarded, including headers it added, removed or
 * rewrote. SMTP STARTTLS and 101 upgrades are tested the same way. LineReceiver and HttpReader are
 * driven directly from an in-memory Source.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Rebex.TlsProxy.Core;
using Rebex.TlsProxy;
using Rebex.TlsProxy.Config;
using Rebex.TlsProxy.Configuration.Model;
using Rebex.TlsProxy.Core.Http;
using Rebex.TlsProxy.Util;
using Xunit;
using static TlsProxy.Tests.ProxyTests;

namespace TlsProxy.Tests;

/// <summary>HTTP/HTTPS tunnels and SMTP STARTTLS through the run path, over 127.0.0.1.</summary>
[Collection("Console")]
public class HttpTests : IDisposable
{
    /// <summary>
    /// Content-Length 2 matches the body "ok", so a client that reads until the connection closes
    /// gets exactly this string back.
    /// </summary>
    private const string Ok = "HTTP/1.1 200 OK\r\nContent-Length: 2\r\n\r\nok";
    /// <summary>
    /// Each test instance gets its own temporary folder; the HTTPS test writes its server pfx file
    /// here.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("tlsproxy-http-").FullName;
    /// <summary>
    /// Proxies and backends started by this test, all disposed together in Dispose.
    /// </summary>
    private readonly List<IDisposable> running = new();
    /// <summary>
    /// Filled from backend connection tasks that may run on other threads, so it is only added to
    /// under a lock.
    /// </summary>
    private readonly List<string> received = new();

    public void Dispose()
    {
        // Stops every proxy and listener first, so nothing still holds the temporary folder when
        // it is deleted.
        running.ForEach(d => d.Dispose());
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// Reserves a free port and builds a plain tunnel from it to backendPort. The protocols are set
    /// before configure runs, so configure can override any tunnel option. Returns the port the
    /// proxy listens on.
    /// </summary>
    private int StartProxy(int backendPort, Protocol inProtocol, Protocol outProtocol, Action<TlsProxyConfiguration.Tunnel> configure = null)
    {
        int port = FreePort();
        var tunnel = Plain("t", "127.0.0.1", port, backendPort);
        tunnel.In.Protocol = inProtocol;
        tunnel.Out.Protocol = outProtocol;
        configure?.Invoke(tunnel);
        // The proxy starts listening at once; keeping its handle in running holds it open until
        // Dispose.
        running.Add(Run(new TlsProxyConfiguration { Tunnels = [tunnel] }));
        return port;
    }

    private int StartBackend(Func<Stream, Task> serve)
    {
        // The server accepts connections as soon as it is built, on a port the operating system
        // picked.
        var server = new Server(serve);
        running.Add(server);
        return server.Port;
    }

    /// <summary>An HTTP server: answers each request (head and Content-Length body, kept in <see cref="received"/>) with respond(request); closes after "Connection: close".</summary>
    private int StartHttpBackend(Func<string, string> respond) => StartBackend(async stream =>
    {
        // Text read but not yet consumed; bytes of a pipelined next request that arrived with this
        // one stay here for the next pass.
        var pending = "";
        var buffer = new byte[8192];
        while (true)
        {
            int end;
            // Reads until both the blank line ending the head and the whole body have arrived. For
            // example, a POST head followed by Content-Length: 4 needs end + 4 + 4 characters in
            // pending before the loop exits.
            while ((end = pending.IndexOf("\r\n\r\n")) < 0 || pending.Length < end + 4 + ContentLength(pending[..end]))
            {
                int n = await stream.ReadAsync(buffer);
                // The peer closed before a full request arrived; serving ends and any partial
                // request is dropped.
                if (n == 0) return;
                // Latin1 maps every byte to exactly one char, so string lengths equal byte counts
                // and the Content-Length arithmetic holds.
                pending += Encoding.Latin1.GetString(buffer, 0, n);
            }

            // The request is the head, the blank line and exactly Content-Length characters of
            // body; anything after it belongs to the next request.
            var request = pending[..(end + 4 + ContentLength(pending[..end]))];
            pending = pending[request.Length..];
            lock (received) received.Add(request);
            await stream.WriteAsync(Encoding.Latin1.GetBytes(respond(request)));
            // Ending here makes Server dispose the client socket, and that close is what ends the
            // copy loop in SendAsync.
            if (request.Contains("Connection: close")) return;
        }
    });

    /// <summary>
    /// The header must follow a CRLF, so the request line never matches; the match ignores case,
    /// and a head without the header counts as a body of 0.
    /// </summary>
    private static int ContentLength(string head)
    {
        var m = Regex.Match(head, @"\r\nContent-Length: *(\d+)", RegexOptions.IgnoreCase);
        return m.Success ? int.Parse(m.Groups[1].Value) : 0;
    }

    /// <summary>Sends the bytes and returns all the proxy sends back until it closes.</summary>
    private static async Task<string> SendAsync(Stream stream, string request)
    {
        // An empty request writes nothing, so the caller only waits for whatever the proxy sends
        // on its own.
        if (request.Length > 0) await stream.WriteAsync(Encoding.Latin1.GetBytes(request));
        var output = new MemoryStream();
        // Copies until the proxy closes its end; WaitAsync gives up after Wait (five seconds) with
        // a timeout exception.
        await stream.CopyToAsync(output).WaitAsync(Wait);
        return Encoding.Latin1.GetString(output.ToArray());
    }

    private static async Task<string> SendAsync(int port, string request)
    {
        using var client = await ConnectAsync(port);
        return await SendAsync(client.GetStream(), request);
    }

    [Fact]
    public async Task GetReachesTheBackendWithTheClientAddressInXForwardedFor()
    {
        using var log = new LogCapture();
        // The backend answers every request with Ok whatever it contains.
        int port = StartProxy(StartHttpBackend(_ => Ok), Protocol.HTTP, Protocol.HTTP, t => t.Http_X_Forwarded_For = true);

        Assert.Equal(Ok, await SendAsync(port, "GET /a HTTP/1.1\r\nHost: b\r\nConnection: close\r\n\r\n"));
        // The proxy appends X-Forwarded-For with the loopback client address after the last client
        // header, just before the blank line.
        Assert.Equal("GET /a HTTP/1.1\r\nHost: b\r\nConnection: close\r\nX-Forwarded-For: 127.0.0.1\r\n\r\n", Assert.Single(received));
        Assert.Contains("HTTP request(1): GET /a HTTP/1.1", log.Access.ToString());
    }

    [Fact]
    public async Task UnparsableRequestGets400AndTheConnectionCloses()
    {
        int port = StartProxy(StartHttpBackend(_ => Ok), Protocol.HTTP, Protocol.HTTP);

        // The request line lacks the method, target and version shape, so the proxy's HTTP parser
        // rejects it.
        var response = await SendAsync(port, "NOT HTTP\r\n\r\n");

        // The proxy writes the 400 response itself and closes; received staying empty shows
        // nothing reached the backend.
        Assert.StartsWith("HTTP/1.1 400 BAD request not understood by proxy.\r\nConnection: close\r\n", response);
        Assert.EndsWith("<http><body>TLS Proxy was not able to parse the HTTP request.</body></http>", response);
        Assert.Empty(received);
    }

    [Fact]
    public async Task IgnoreHttpParserErrorsPassesTheBytesOnUnchanged()
    {
        // This backend echoes a single read of up to 100 bytes, so the reply equals exactly what
        // the proxy forwarded.
        int port = StartProxy(StartBackend(async s => { var b = new byte[100]; int n = await s.ReadAsync(b); await s.WriteAsync(b.AsMemory(0, n)); }),
            Protocol.HTTP, Protocol.HTTP, t => t.IgnoreHttpParserErrors = true);

        Assert.Equal("NOT HTTP\r\n\r\n", await SendAsync(port, "NOT HTTP\r\n\r\n"));
    }

    [Theory]
    [InlineData(ValueEncoding.Base64)]
    [InlineData(ValueEncoding.Base16)]
    [InlineData(ValueEncoding.UrlEncoded)]
    [InlineData(ValueEncoding.None)]
    public async Task HttpsRequestCarriesTheClientCertificateInXSslCert(ValueEncoding encoding)
    {
        using var server = TlsTests.CreateCertificate("localhost");
        using var clientCert = TlsTests.Reload(TlsTests.CreateCertificate("client"));
        string pfx = Path.Combine(dir, "server.pfx");
        // The pfx uses the password "pw", which the Certificate setting below passes as "path;
        // pwd=pw".
        File.WriteAllBytes(pfx, server.Export(X509ContentType.Pfx, "pw"));
        int port = StartProxy(StartHttpBackend(_ => Ok), Protocol.HTTPS, Protocol.HTTP, t =>
        {
            t.Certificate = pfx + "; pwd=pw";
            // The HTTPS listener asks the client for a certificate, which the proxy must then
            // encode into X-SSL-Cert for the backend.
            t.RequestClientCertificate = true;
            t.Http_X_Ssl_Cert = encoding;
        });

        using var client = await ConnectAsync(port);
        // The client accepts any server certificate because the test server's certificate is made
        // on the spot and has no trust chain.
        using var tls = new SslStream(client.GetStream(), false, (_, _, _, _) => true);
        await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
        {
            TargetHost = "localhost",
            ClientCertificates = new X509CertificateCollection { clientCert },
        });
        // The client sends its own X-SSL-Cert value; the expected request below shows that this
        // header never reaches the backend.
        Assert.Equal(Ok, await SendAsync(tls, "GET / HTTP/1.1\r\nHost: b\r\nX-SSL-Cert: forged\r\nConnection: close\r\n\r\n"));

        // Base64 and Base16 encode the raw DER bytes, while UrlEncoded escapes the PEM text. With
        // None no header is added at all, and the forged one is still gone. Any added header
        // appears where the client's header stood, between Host and Connection.
        string expected = encoding switch
        {
            ValueEncoding.Base64 => "X-SSL-CERT: " + Convert.ToBase64String(clientCert.RawData) + "\r\n",
            ValueEncoding.Base16 => "X-SSL-CERT: " + Convert.ToHexString(clientCert.RawData) + "\r\n",
            ValueEncoding.UrlEncoded => "X-SSL-CERT: " + Uri.EscapeDataString(clientCert.ExportCertificatePem()) + "\r\n",
            _ => "",
        };
        Assert.Equal("GET / HTTP/1.1\r\nHost: b\r\n" + expected + "Connection: close\r\n\r\n", Assert.Single(received));
    }

    /// <summary>An SMTP server that offers STARTTLS (or refuses it) and answers EHLO only after TLS.</summary>
    private int StartSmtpBackend(X509Certificate2 certificate) => StartBackend(async stream =>
    {
        var reader = new StreamReader(stream, Encoding.ASCII);
        async Task Say(Stream s, string text) => await s.WriteAsync(Encoding.ASCII.GetBytes(text + "\r\n"));
        await Say(stream, "220 backend ready");
        await reader.ReadLineAsync();
        await Say(stream, "250-backend\r\n250 STARTTLS");
        await reader.ReadLineAsync();
        // A null certificate means STARTTLS is refused with 502 and the connection ends.
        if (certificate == null)
        {
            await Say(stream, "502 not implemented");
            return;
        }

        await Say(stream, "220 go ahead");
        // After 220 the same socket becomes TLS, and every later line is read and written through
        // it.
        using var tls = new SslStream(stream);
        await tls.AuthenticateAsServerAsync(certificate);
        var secure = new StreamReader(tls, Encoding.ASCII);
        // ReadLineAsync returns null at the end of the stream, which ends the loop; every other
        // line is echoed back with a prefix.
        while (await secure.ReadLineAsync() is string line)
        {
            await Say(tls, line.StartsWith("QUIT") ? "221 bye" : "250 over TLS: " + line);
            if (line.StartsWith("QUIT")) return;
        }
    });

    [Fact]
    public async Task SmtpeTalksStartTlsWithTheServerAndPlainSmtpWithTheClient()
    {
        using var certificate = TlsTests.CreateCertificate("localhost");
        // The client side is plain while the backend side is SMTPE, so the proxy runs STARTTLS
        // with the backend itself. AcceptAll lets it accept the self-made backend certificate.
        int port = StartProxy(StartSmtpBackend(certificate), Protocol.Plain, Protocol.SMTPE,
            t => t.ValidationOptions = CertificateCheck.AcceptAll);

        using var client = await ConnectAsync(port);
        // 19 bytes is the length of "220 backend ready\r\n", the only part of the backend's
        // pre-TLS dialogue the client sees.
        var greeting = new byte[19];
        await client.GetStream().ReadExactlyAsync(greeting).AsTask().WaitAsync(Wait);
        Assert.Equal("220 backend ready\r\n", Encoding.ASCII.GetString(greeting));
        // The client's EHLO travels over the proxy's TLS leg, shown by the "over TLS" prefix, and
        // QUIT closes the connection so SendAsync returns.
        Assert.Equal("250 over TLS: EHLO client\r\n221 bye\r\n", await SendAsync(client.GetStream(), "EHLO client\r\nQUIT\r\n"));
    }

    [Fact]
    public async Task SmtpeClosesTheClientWhenTheServerRefusesStartTls()
    {
        using var log = new LogCapture();
        int port = StartProxy(StartSmtpBackend(null), Protocol.Plain, Protocol.SMTPE);

        // When STARTTLS fails the proxy closes the client without sending anything, not even the
        // backend's greeting.
        Assert.Equal("", await SendAsync(port, ""));
        // The 502 refusal surfaces in the global log as the cause of the failed negotiation.
        Assert.Contains("SMTPE negotiation with the server failed due to System.InvalidOperationException: Unexpected server response: 502", log.Global.ToString());
    }

    [Fact]
    public async Task KeptAliveRequestsGetTheirResponsesInOrderWithLengthChunkedCloseAndNoBodies()
    {
        // a response to HEAD, and a 304, has no content whatever its Content-Length says
        var responses = new Dictionary<string, string>
        {
            ["/length"] = "HTTP/1.1 200 OK\r\nContent-Length: 6\r\n\r\nlength",
            ["/head"] = "HTTP/1.1 200 OK\r\nContent-Length: 11\r\n\r\n",
            ["/cached"] = "HTTP/1.1 304 Not Modified\r\nContent-Length: 6\r\n\r\n",
            ["/chunked"] = "HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n3\r\nchu\r\n4\r\nnked\r\n0\r\n\r\n",
            ["/close"] = "HTTP/1.1 200 OK\r\nConnection: close\r\n\r\nto close",
        };
        // The backend picks its response by path, the second space-separated token of the request
        // line.
        int port = StartProxy(StartHttpBackend(request => responses[request.Split(' ')[1]]), Protocol.HTTP, Protocol.HTTP);

        // All five requests go out in one write, so the proxy must frame each one and keep the
        // connection alive between them.
        var response = await SendAsync(port,
            "POST /length HTTP/1.1\r\nHost: b\r\nContent-Length: 4\r\n\r\nbody" +
            "HEAD /head HTTP/1.1\r\nHost: b\r\n\r\n" +
            "GET /cached HTTP/1.1\r\nHost: b\r\n\r\n" +
            "GET /chunked HTTP/1.1\r\nHost: b\r\n\r\n" +
            "GET /close HTTP/1.1\r\nHost: b\r\nConnection: close\r\n\r\n");

        // The proxy must frame each response the right way. /length uses its Content-Length, while
        // HEAD and 304 carry no body whatever Content-Length says. /chunked ends at the zero chunk
        // and /close runs until the connection closes. A framing error would shift bytes between
        // responses or leave the proxy waiting for a body that never comes.
        Assert.Equal(string.Concat(responses.Values), response);
        Assert.Equal(5, received.Count);
        // The POST body was forwarded right after its head.
        Assert.EndsWith("\r\n\r\nbody", received[0]);
    }

    /// <summary>
    /// A 101 reply to an Upgrade request; after it the connection no longer carries HTTP.
    /// </summary>
    private const string Switching = "HTTP/1.1 101 Switching Protocols\r\nUpgrade: echo\r\nConnection: Upgrade\r\n\r\n";

    [Fact]
    public async Task SwitchingProtocolsTurnsTheConnectionIntoARawRelay()
    {
        int port = StartProxy(StartBackend(async stream =>
        {
            var buffer = new byte[1000];
            // This backend reads the upgrade request in a single read, replies with 101, then
            // echoes every byte it gets.
            await stream.ReadAsync(buffer);
            await stream.WriteAsync(Encoding.ASCII.GetBytes(Switching));
            await stream.CopyToAsync(stream);
        }), Protocol.HTTP, Protocol.HTTP);

        using var client = await ConnectAsync(port);
        var stream = client.GetStream();
        await stream.WriteAsync(Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: b\r\nUpgrade: echo\r\nConnection: Upgrade\r\n\r\n"));
        var head = new byte[Switching.Length];
        // Reads exactly the 101 head, so any later byte belongs to the raw exchange.
        await stream.ReadExactlyAsync(head).AsTask().WaitAsync(Wait);
        Assert.Equal(Switching, Encoding.ASCII.GetString(head));
        // Text that is not HTTP passes through both ways unchanged once the upgrade is done.
        Assert.Equal("raw, not HTTP\n", await ExchangeAsync(stream, "raw, not HTTP\n"));
    }

    /// <summary>
    /// Each row gives an option, the headers the client sends and the headers the backend must see.
    /// Existing X-Real-IP and X-Forwarded-For values are replaced. User-Agent gets the client
    /// address appended or prepended, and a request without User-Agent gets one whose original part
    /// is "Unspecified".
    /// </summary>
    [Theory]
    [InlineData(nameof(TlsProxyConfiguration.Tunnel.HttpHostOverride), "Host: b\r\nUser-Agent: u\r\n", "Host: example.test\r\nUser-Agent: u\r\n")]
    [InlineData(nameof(TlsProxyConfiguration.Tunnel.Http_X_Real_Ip), "Host: b\r\nX-Real-IP: 10.1.1.1\r\n", "Host: b\r\nX-Real-IP: 127.0.0.1\r\n")]
    [InlineData(nameof(TlsProxyConfiguration.Tunnel.Http_X_Forwarded_For), "Host: b\r\nX-Forwarded-For: 10.1.1.1\r\n", "Host: b\r\nX-Forwarded-For: 127.0.0.1\r\n")]
    [InlineData(nameof(HttpHeaderTransform.AppendClientIP), "Host: b\r\nUser-Agent: u/1\r\n", "Host: b\r\nUser-Agent: u/1; ClientIP/127.0.0.1\r\n")]
    [InlineData(nameof(HttpHeaderTransform.PrependClientIP), "Host: b\r\nUser-Agent: u/1\r\n", "Host: b\r\nUser-Agent: ClientIP/127.0.0.1; u/1\r\n")]
    [InlineData(nameof(HttpHeaderTransform.PrependClientIP), "Host: b\r\n", "Host: b\r\nUser-Agent: ClientIP/127.0.0.1; Unspecified\r\n")]
    public async Task HeaderOptionsRewriteTheRequest(string option, string headers, string expected)
    {
        int port = StartProxy(StartHttpBackend(_ => Ok), Protocol.HTTP, Protocol.HTTP, t =>
        {
            // The first three names set their own options; any other name is parsed as an
            // HttpHeaderTransform for User-Agent.
            switch (option)
            {
                case nameof(t.HttpHostOverride): t.HttpHostOverride = "example.test"; break;
                case nameof(t.Http_X_Real_Ip): t.Http_X_Real_Ip = true; break;
                case nameof(t.Http_X_Forwarded_For): t.Http_X_Forwarded_For = true; break;
                default: t.HttpUserAgentTransform = Enum.Parse<HttpHeaderTransform>(option); break;
            }
        });

        // Connection: close comes right after the request line, so the varying headers always
        // follow it in a known place.
        Assert.Equal(Ok, await SendAsync(port, "GET / HTTP/1.1\r\nConnection: close\r\n" + headers + "\r\n"));
        Assert.Equal("GET / HTTP/1.1\r\nConnection: close\r\n" + expected + "\r\n", Assert.Single(received));
    }

    /// <summary>
    /// A test stream whose reads each return one whole part copied into the buffer, then 0 to mark
    /// the end of the stream.
    /// </summary>
    private class Source(params string[] parts) : ProxyStream
    {
        private readonly Queue<string> parts = new(parts);

        public Task<int> ReadAsync(ArraySegment<byte> buffer) =>
            Task.FromResult(parts.TryDequeue(out var part) ? Encoding.ASCII.GetBytes(part, buffer) : 0);
    }

    [Fact]
    public async Task LineReceiverReturnsTheUnterminatedRestAtTheEnd()
    {
        var lines = new LineReceiver(new Source("GET / HTTP/1.1\r\nrest"), 64);

        // A complete line comes back with its CRLF and the Ok code.
        var (code, line) = await lines.ReceiveLineAsync();
        Assert.Equal((TlsWithMetaStreamReceiveMessageResult.Ok, "GET / HTTP/1.1\r\n"), (code, Encoding.ASCII.GetString(line)));
        (code, line) = await lines.ReceiveLineAsync();
        // At the end of the stream, the unterminated rest comes back with the EOF code instead of
        // being lost.
        Assert.Equal((TlsWithMetaStreamReceiveMessageResult.EOF, "rest"), (code, Encoding.ASCII.GetString(line)));

        // a line put back after it emptied the buffer is read again
        lines = new LineReceiver(new Source("GET / HTTP/1.1\r\nNOT HTTP\r\n"), 64);
        await lines.ReceiveLineAsync();
        (_, line) = await lines.ReceiveLineAsync();
        // The second read consumed everything buffered, so the put-back line must still be read
        // before the source is asked again.
        lines.PutBack(line);
        (code, line) = await lines.ReceiveLineAsync();
        Assert.Equal((TlsWithMetaStreamReceiveMessageResult.Ok, "NOT HTTP\r\n"), (code, Encoding.ASCII.GetString(line)));
    }

    [Fact]
    public async Task ConnectionHeaderIsReadAsAListOfOptions()
    {
        var reader = new HttpReader(new Source("Connection: keep-alive, Upgrade\r\n"), 64);

        await reader.readHeader();
        // keep-alive adds no flag here; only Upgrade is set in connectionOptions.
        Assert.Equal(HttpReaderConnectionOptions.Upgrade, reader.connectionOptions);
    }
}
