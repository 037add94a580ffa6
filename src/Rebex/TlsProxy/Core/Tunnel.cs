/*
 * Handles one accepted client connection from setup to close. Start wraps the accepted socket in a
 * channel and, when the listening protocol is encrypted, runs the server handshake, whose callback
 * picks the tunnel definition from the client's server name and builds the certificate options. It
 * then either writes out the memory log (service listeners) or connects to the target, runs the
 * client handshake or arms STARTTLS, builds protocol endpoints and starts forwarding without
 * awaiting it. RunAsync pumps both directions beside an idle watchdog fed through the shared
 * lastActivity tick count and ends in CloseAsync, which proceeds only once, guarded by the closed
 * flag, and then reports through the disposing callback.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Rebex.Security.Certificates;
using Rebex.TlsProxy.Configuration.Model;
using Rebex.TlsProxy.Logging;
using Rebex.TlsProxy.Service.Logging;

namespace Rebex.TlsProxy.Core
{
    /// <summary>
    /// One accepted connection: picks the tunnel definition (by the client's server name for TLS),
    /// connects to the target, runs the TLS handshakes and forwards the bytes both ways.
    /// </summary>
    public sealed class Tunnel
    {
        /// <summary>
        /// Shared by all tunnels; the Interlocked.Increment in the constructor gives each tunnel a
        /// distinct Id, the first being 1.
        /// </summary>
        private static int lastId;

        /// <summary>
        /// One SslStreamCertificateContext per chain object; the weak keys let an entry go once its
        /// chain is no longer referenced elsewhere.
        /// </summary>
        private static readonly ConditionalWeakTable<CertificateChain, SslStreamCertificateContext> certificateContexts = new();

        private readonly IProxySettings settings;
        private readonly ITunnelSettings tunnelSettings;
        private readonly Socket socket;
        private readonly TunnelGroup configuration;
        private readonly ILog log;
        private readonly IAccessLog accessLog;
        /// <summary>
        /// Called with Id and cancellationToken from the finally block of CloseAsync, after both
        /// sides are closed.
        /// </summary>
        private readonly Action<int, NestedCancellationToken> disposing;
        private readonly NestedCancellationToken cancellationToken;
        /// <summary>
        /// Cancelled by CloseAsync; it ends the idle wait and aborts a connect still in progress.
        /// </summary>
        private readonly CancellationTokenSource closing = new CancellationTokenSource();
        /// <summary>
        /// Decided from configuration.First alone; when true the connection is answered with the
        /// memory log instead of being relayed.
        /// </summary>
        private readonly bool isService;
        private readonly string instanceText;

        private Socket outSocket;
        private TunnelChannel inChannel;
        private TunnelChannel outChannel;
        private ProxyEndpoint inbound;
        private ProxyEndpoint outbound;
        private Task toServer;
        private Task toClient;
        /// <summary>
        /// Environment.TickCount64 of the last activity; written by the forwarding loops and read
        /// by the idle watchdog concurrently, hence the Interlocked calls.
        /// </summary>
        private long lastActivity;
        /// <summary>
        /// 0 while open, 1 after the first CloseAsync; ForwardAsync reads it to tell errors caused
        /// by closing from real ones.
        /// </summary>
        private int closed;

        public Tunnel(IProxySettings settings, ITunnelSettings tunnelSettings, Socket socket, TunnelGroup configuration, ILog log, IAccessLog accessLog, Action<int, NestedCancellationToken> disposing, NestedCancellationToken cancellationToken)
        {
            this.settings = settings ?? throw new ArgumentNullException(nameof(settings));
            // log, accessLog and disposing are not checked: a null log disables logging through
            // IsLogEnabled and a null disposing is skipped in CloseAsync.
            this.tunnelSettings = tunnelSettings;
            this.socket = socket ?? throw new ArgumentNullException(nameof(socket));
            this.configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            this.log = log;
            this.accessLog = accessLog;
            this.disposing = disposing;
            this.cancellationToken = cancellationToken;
            Id = Interlocked.Increment(ref lastId);
            isService = configuration.First.OutProtocol.IsService();
            instanceText = "[" + configuration.MemberLogString + "]";
        }

        public int Id { get; }

        /// <summary>
        /// The definition chosen for this connection (null until the client's server name is known).
        /// </summary>
        public TunnelDef Definition { get; private set; }

        /// <summary>
        /// The server name the client sent in its TLS hello, or null.
        /// </summary>
        public string ServerName { get; private set; }

        /// <summary>
        /// Lowest level logged for this connection; the Service-Memory connections use
        /// <see cref="GlobalSettings.MemoryTunnelsLogLevel"/> (off when unset).
        /// </summary>
        public LogLevel Level
        {
            get
            {
                // Without a log the level is int.MaxValue, above every real level. For
                // memory-service connections the higher of the two levels wins: log at Debug and
                // MemoryTunnelsLogLevel at Info gives Info.
                var level = log?.Level ?? (LogLevel)int.MaxValue;
                return isService && settings.Global.MemoryTunnelsLogLevel > level ? settings.Global.MemoryTunnelsLogLevel : level;
            }
        }

        /// <summary>
        /// Sets the connection up; true when it runs (the tunnel then owns the socket).
        /// </summary>
        public async Task<bool> Start()
        {
            inChannel = new TunnelChannel(settings.CreateChannel(socket), configuration.Protocol) { Owner = this };
            // Seeds the idle clock; left at 0 the first idle check would see a huge idle time and
            // close at once. Handshake and connect time count toward the first idle period.
            Touch();

            if (configuration.Protocol.IsEncrypted())
            {
                // The handshake calls SelectServerOptionsAsync, which sets ServerName and
                // Definition or throws when no definition matches the name.
                await inChannel.AuthenticateAsServerAsync(SelectServerOptionsAsync, TimeSpan.FromMilliseconds(configuration.First.NegotiateTimeout)).ConfigureAwait(false);
                Log(LogLevel.Debug, "TLS negotiated with client: {0}, {1}, server name '{2}'.", inChannel.Tls.SslProtocol, inChannel.Tls.NegotiatedCipherSuite, ServerName);
            }
            else
            {
                // Without TLS there is no server name, so the definition registered for a null
                // name is used.
                Definition = configuration.GetByServerName(null);
            }

            if (isService)
            {
                // The log is sent and the connection closed before returning; no target connection
                // is made.
                await ServeMemoryLogAsync().ConfigureAwait(false);
                return true;
            }

            // The target may depend on the server name the client sent.
            var target = Definition.GetActualOutEndpoint(ServerName);
            outSocket = await ConnectAsync(target).ConfigureAwait(false);
            outChannel = new TunnelChannel(settings.CreateChannel(outSocket), Definition.OutProtocol) { Owner = this };
            Log(LogLevel.Info, "Connected to {0}.", target);

            // TLS and HTTPS targets are negotiated right after connecting; SMTPE starts in plain
            // text and only stores the options for a later STARTTLS upgrade.
            if (Definition.OutProtocol == Protocol.TLS || Definition.OutProtocol == Protocol.HTTPS)
            {
                await outChannel.AuthenticateAsClientAsync(CreateClientOptions(target), TimeSpan.FromMilliseconds(Definition.NegotiateTimeout)).ConfigureAwait(false);
                Log(LogLevel.Debug, "TLS negotiated with server: {0}, {1}.", outChannel.Tls.SslProtocol, outChannel.Tls.NegotiatedCipherSuite);
            }
            else if (Definition.OutProtocol == Protocol.SMTPE)
            {
                outChannel.SetStartTls(CreateClientOptions(target), TimeSpan.FromMilliseconds(Definition.NegotiateTimeout));
            }

            CreateEndpoints(settings.ReceiveBufferSize);
            // Not awaited: Start returns while forwarding goes on, and RunAsync catches its own
            // errors and closes the tunnel itself.
            _ = RunAsync();
            return true;
        }

        /// <summary>
        /// Chooses the endpoint classes for the protocols of both sides: the inbound endpoint reads what
        /// the client sends, the outbound endpoint what the server sends. TLS itself is done by the channels.
        /// </summary>
        private void CreateEndpoints(int bufferSize)
        {
            // Runs after the target connection exists, since the outbound endpoint wraps
            // outChannel.
            switch (Definition.InProtocol)
            {
                case Protocol.HTTP:
                case Protocol.HTTPS:
                    inbound = new HttpRequestEndpoint("client", inChannel, bufferSize);
                    break;
                default:
                    inbound = new PlainEndpoint("client", inChannel, bufferSize);
                    break;
            }

            switch (Definition.OutProtocol)
            {
                case Protocol.HTTP:
                case Protocol.HTTPS:
                    outbound = new HttpResponseEndpoint("server", outChannel, bufferSize);
                    break;
                case Protocol.SMTPE:
                    outbound = new SmtpStartTlsEndpoint("server", outChannel, bufferSize);
                    break;
                default:
                    outbound = new PlainEndpoint("server", outChannel, bufferSize);
                    break;
            }

            // HTTP is parsed only when both sides speak it; a lone HTTP side relays raw bytes.
            if (inbound is HttpRequestEndpoint request && outbound is HttpResponseEndpoint response)
            {
                // The queue pairs each request with its response; only an explicit true of the
                // nullable setting ignores parser errors.
                var queue = new HttpExchangeQueue(Definition.IgnoreHttpParserErrors == true);
                request.AttachQueue(queue, Definition);
                response.AttachQueue(queue, Definition);
                if (accessLog is AccessLogger access)
                {
                    // HTTP access entries are written only when the access log is the concrete
                    // AccessLogger; the address is null when the remote endpoint is not an
                    // IPEndPoint.
                    request.HttpAccessLog = response.HttpAccessLog = new SocketTransclientLogger(access, configuration.MemberLogString, Id, (inChannel.RemoteEndPoint as IPEndPoint)?.Address);
                }
            }

            // Endpoints log through the tunnel, so their messages carry its Id and obey its level.
            inbound.logger = this;
            outbound.logger = this;
        }

        private async Task RunAsync()
        {
            try
            {
                // Client to server: reads the inbound endpoint, writes the outbound one, then
                // half-closes outChannel.
                var server = ForwardAsync(inbound, outbound, outChannel, "server");
                var client = ForwardAsync(outbound, inbound, inChannel, "client");
                // Kept so CloseAsync can hand each endpoint the pump task to wait for.
                toServer = server;
                toClient = client;
                var idle = WaitIdleAsync(Definition.IdleTimeout, closing.Token);

                // When one direction ends normally, the other one may still deliver the rest of its data.
                var first = await Task.WhenAny(server, client, idle).ConfigureAwait(false);
                // A true result means that direction ended cleanly, so the other one keeps running
                // until it ends or idles; a false result closes at once. Example: the client sends
                // a request and closes its sending side, and the server's reply is still relayed.
                if (first != idle && ((Task<bool>)first).Result)
                {
                    first = await Task.WhenAny(first == server ? client : server, idle).ConfigureAwait(false);
                }

                // A cancelled idle task means CloseAsync already started elsewhere, so no timeout
                // is reported.
                if (first == idle && !idle.IsCanceled)
                {
                    Log(LogLevel.Info, "Idle timeout of {0} seconds reached.", Definition.IdleTimeout / 1000);
                }
            }
            catch (Exception ex)
            {
                LogError(ex, "Forwarding failed due to");
            }
            finally
            {
                // Runs whichever task finished first; disposing the endpoints ends the direction
                // still running.
                await CloseAsync(null).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Copies what one side sends to the other; false when it ended with an error (a reset connection...).
        /// </summary>
        private async Task<bool> ForwardAsync(ProxyEndpoint from, ProxyEndpoint to, TunnelChannel toChannel, string direction)
        {
            try
            {
                while (true)
                {
                    int n = await from.ReadAsync().ConfigureAwait(false);
                    // Zero or less means the source sends no more data.
                    if (n <= 0) break;
                    Touch();
                    // Only the n bytes just read are passed on from the reading endpoint's buffer.
                    await to.WriteAsync(from.buffer.Slice(0, n)).ConfigureAwait(false);
                    Touch();
                }

                // Half-close: the receiver learns no more data follows while the opposite
                // direction keeps running.
                await toChannel.ShutdownSendAsync().ConfigureAwait(false);
                return true;
            }
            catch (Exception ex)
            {
                // an error after the channels were closed is only the consequence of closing them
                if (Volatile.Read(ref closed) != 0) return false;
                // a failed STARTTLS exchange with the server is an error, not just a closed connection
                if (from is SmtpStartTlsEndpoint && !outChannel.isRaw) LogError(ex, "SMTPE negotiation with the server failed due to");
                else Log(LogLevel.Debug, "Forwarding to the {0} ended: {1}", direction, ex.GetMessage());
                // False makes RunAsync close without waiting for the other direction.
                return false;
            }
        }

        private async Task WaitIdleAsync(int idleTimeout, CancellationToken token)
        {
            // Zero or less disables the timeout: only cancellation ends the wait, and it throws,
            // so the loop below is not reached.
            if (idleTimeout <= 0)
            {
                await Task.Delay(Timeout.Infinite, token).ConfigureAwait(false);
            }

            while (true)
            {
                // Example: timeout 60000 ms, last activity 20000 ms ago, so it waits 40000 ms and
                // checks again, as traffic may have moved lastActivity meanwhile.
                long idleFor = Environment.TickCount64 - Interlocked.Read(ref lastActivity);
                if (idleFor >= idleTimeout) return;
                await Task.Delay(TimeSpan.FromMilliseconds(idleTimeout - idleFor), token).ConfigureAwait(false);
            }
        }

        private void Touch() => Interlocked.Exchange(ref lastActivity, Environment.TickCount64);

        private async Task<Socket> ConnectAsync(EndPoint target)
        {
            // A positive per-definition timeout wins over the global one.
            int timeout = Definition.ConnectTimeout > 0 ? Definition.ConnectTimeout : (int)settings.ConnectTimeout.TotalMilliseconds;
            // An IPEndPoint fixes the address family; other endpoints, such as a DnsEndPoint, get
            // a socket with no explicit family so the name may resolve to IPv4 or IPv6.
            var s = target is IPEndPoint ip ? new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp) : new Socket(SocketType.Stream, ProtocolType.Tcp);
            // Linked to closing so CloseAsync aborts a pending connect; CancelAfter adds the time
            // limit.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(closing.Token);
            cts.CancelAfter(timeout);
            try
            {
                await s.ConnectAsync(target, cts.Token).ConfigureAwait(false);
                return s;
            }
            catch (Exception ex)
            {
                s.Dispose();
                // A cancellation not caused by closing can only come from the timer and becomes a
                // TimeoutException; 5000 ms reads "within 5 seconds".
                if (ex is OperationCanceledException && !closing.IsCancellationRequested)
                    throw new TimeoutException($"Cannot connect to {target} within {timeout / 1000.0} seconds.");
                // Rethrown with the same error code and the target added to the message.
                if (ex is SocketException se)
                    throw new SocketException((int)se.SocketErrorCode, $"Cannot connect to {target}: {se.Message}");
                throw;
            }
        }

        private ValueTask<SslServerAuthenticationOptions> SelectServerOptionsAsync(SslStream stream, SslClientHelloInfo hello, object state, CancellationToken token)
        {
            // An empty name is treated as absent, so both select the definition for a null name.
            ServerName = string.IsNullOrEmpty(hello.ServerName) ? null : hello.ServerName;
            Definition = configuration.GetByServerName(ServerName)
                ?? throw new AuthenticationException($"No tunnel accepts the server name '{ServerName}'.");
            if (Definition.LogClientHelloInDebug) Log(LogLevel.Debug, "Client hello: server name '{0}', versions {1}.", ServerName, hello.SslProtocols);

            // A missing certificate aborts the handshake with an AuthenticationException, as does
            // an unmatched name above.
            var chain = Definition.ServerCertificate?.Chain
                ?? throw new AuthenticationException($"No certificate for tunnel {Definition}.");

            // Server-side suites and versions come from the listener group, not from the chosen
            // definition.
            var suites = ToCipherSuitesPolicy(configuration.CipherSuite);
            var options = new SslServerAuthenticationOptions
            {
                ServerCertificateContext = GetCertificateContext(chain),
                EnabledSslProtocols = ToSslProtocols(configuration.TlsVersions, suites),
                CipherSuitesPolicy = suites,
                AllowTlsResume = !settings.Global.DisableTlsSessionCache,
            };

            if (Definition.RequestClientCertificate)
            {
                options.ClientCertificateRequired = true;
                // The client certificate is checked against the definition's collection and the
                // server name.
                options.RemoteCertificateValidationCallback = inChannel.CreateValidationCallback(Definition.ClientCertCollection, ServerName);
            }

            return ValueTask.FromResult(options);
        }

        private SslClientAuthenticationOptions CreateClientOptions(EndPoint target)
        {
            // Any target that is not a DnsEndPoint is cast to IPEndPoint.
            string host = target is DnsEndPoint dns ? dns.Host : ((IPEndPoint)target).Address.ToString();
            // Order: SniOverride, then the client's own server name when SniPreserve is set and a
            // name was sent, else the target host. Example: client sent "a.example", SniPreserve
            // on, no override, so "a.example" is used.
            string targetHost = !string.IsNullOrEmpty(Definition.SniOverride) ? Definition.SniOverride
                : Definition.SniPreserve && ServerName != null ? ServerName : host;

            // The definition's validation options, else the global ones.
            var verifier = new ServerCertificateValidator(null, Definition.ValidationOptions ?? settings.Global.ValidationOptions);
            var suites = ToCipherSuitesPolicy(Definition.OutTlsCipherSuites);
            var options = new SslClientAuthenticationOptions
            {
                TargetHost = targetHost,
                EnabledSslProtocols = ToSslProtocols(Definition.OutTlsVersions, suites),
                CipherSuitesPolicy = suites,
                AllowTlsResume = !settings.Global.DisableTlsSessionCache,
                RemoteCertificateValidationCallback = outChannel.CreateValidationCallback(verifier, targetHost),
            };

            // A client certificate is offered only when the definition has one.
            var clientChain = Definition.ClientCertificate?.Chain;
            if (clientChain != null)
            {
                options.ClientCertificateContext = GetCertificateContext(clientChain);
            }

            return options;
        }

        private static SslStreamCertificateContext GetCertificateContext(CertificateChain chain)
        {
            // Built on first use of a chain: the leaf becomes the target and elements from index 1
            // on become the extra certificates; the last argument makes it offline, so no missing
            // intermediates are fetched.
            return certificateContexts.GetValue(chain, c =>
            {
                var others = new X509Certificate2Collection();
                for (int i = 1; i < c.Count; i++) others.Add(c[i].X509);
                return SslStreamCertificateContext.Create(c.LeafCertificate.X509, others, true);
            });
        }

        /// <summary>
        /// SSL 3.0 is not available in .NET and is left out, as is a version that none of the chosen suites
        /// serves (.NET refuses it) while another remains: TLS 1.3 suites have no "_WITH_" in their names, the older ones do.
        /// </summary>
        private static SslProtocols ToSslProtocols(TlsVersions versions, CipherSuitesPolicy suites)
        {
            // Without a policy every configured version counts as served; otherwise served is
            // built up from the suites.
            var served = suites == null ? versions : TlsVersions.None;
            foreach (var suite in suites?.AllowedCipherSuites ?? [])
                served |= suite.ToString().Contains("_WITH_") ? ~TlsVersions.Tls13 : TlsVersions.Tls13;
            // Example: versions TLS 1.2 and 1.3 with only TLS 1.3 suites narrow to TLS 1.3; with
            // no overlap at all the versions stay as configured.
            if ((versions & served) != TlsVersions.None) versions &= served;
            var protocols = SslProtocols.None;
#pragma warning disable SYSLIB0039 // TLS 1.0 and 1.1 are obsolete, but the configuration may still ask for them
            if ((versions & TlsVersions.Tls10) != 0) protocols |= SslProtocols.Tls;
            if ((versions & TlsVersions.Tls11) != 0) protocols |= SslProtocols.Tls11;
#pragma warning restore SYSLIB0039
            if ((versions & TlsVersions.Tls12) != 0) protocols |= SslProtocols.Tls12;
            if ((versions & TlsVersions.Tls13) != 0) protocols |= SslProtocols.Tls13;
            return protocols;
        }

        /// <summary>
        /// The program's default set leaves the choice to the system; any other set is passed to .NET by
        /// suite name (the suites .NET does not know are left out).
        /// </summary>
        private static CipherSuitesPolicy ToCipherSuitesPolicy(Rebex.Net.TlsCipherSuite suites)
        {
            // On Windows no policy is built for any set, so the system chooses the suites.
            if (suites == nohxi.DefaultCipherSuites || OperatingSystem.IsWindows()) return null;

            var allowed = new System.Collections.Generic.List<System.Net.Security.TlsCipherSuite>();
            foreach (Rebex.Net.TlsCipherSuite suite in Enum.GetValues(typeof(Rebex.Net.TlsCipherSuite)))
            {
                // Only single-bit flags inside the set are taken, and each is matched by name with
                // "TLS_" in front.
                if (suite != 0 && (suites & suite) == suite && System.Numerics.BitOperations.PopCount((ulong)suite) == 1
                    && Enum.TryParse("TLS_" + suite, out System.Net.Security.TlsCipherSuite known))
                {
                    allowed.Add(known);
                }
            }

            // The list can be empty when no chosen suite maps to a .NET name.
            return new CipherSuitesPolicy(allowed);
        }

        /// <summary>
        /// The Service-Memory listener: the connection gets the text of the in-memory log, then is closed.
        /// </summary>
        private async Task ServeMemoryLogAsync()
        {
            // Without a memory log the text is empty and zero bytes are sent.
            var text = settings.Global.MemoryAuditLog?.ToString() ?? "";
            var bytes = Encoding.UTF8.GetBytes(text);
            await inChannel.WriteAsync(new ArraySegment<byte>(bytes)).ConfigureAwait(false);
            // The half-close tells the client that the log is complete.
            await inChannel.ShutdownSendAsync().ConfigureAwait(false);
            Log(LogLevel.Info, "Sent {0} bytes of the memory log.", bytes.Length);
            await CloseAsync(null).ConfigureAwait(false);
        }

        /// <summary>
        /// Closes both sides (waiting at most <paramref name="timeout"/> for the forwarding to end).
        /// </summary>
        public async Task CloseAsync(TimeSpan? timeout)
        {
            // Only the first call proceeds; later or concurrent calls return at once without
            // waiting for it.
            if (Interlocked.Exchange(ref closed, 1) != 0) return;

            // Cancelling stops the idle wait and any pending connect; closed is already 1, so pump
            // errors caused by this stay quiet.
            closing.Cancel();
            var closeTimeout = timeout ?? settings.TunnelCloseTimeout;
            try
            {
                // Each side closes at its outermost built layer: the endpoint, waiting for its
                // pump up to the timeout, else the channel, else the bare socket, which may still
                // be null.
                await Task.WhenAll(
                    inbound != null ? inbound.DisposeAsync(toServer, closeTimeout) : inChannel != null ? inChannel.DisposeAsync() : CloseSocket(socket),
                    outbound != null ? outbound.DisposeAsync(toClient, closeTimeout) : outChannel != null ? outChannel.DisposeAsync() : CloseSocket(outSocket)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogError(ex, "Error while closing connection");
            }
            finally
            {
                Log(LogLevel.Info, "Connection closed.");
                // Runs even when closing failed, so the owner always learns that the tunnel is
                // gone.
                disposing?.Invoke(Id, cancellationToken);
            }
        }

        private static Task CloseSocket(Socket s)
        {
            s?.Close();
            return Task.CompletedTask;
        }

        #region Logging

        public bool IsLogEnabled(LogLevel level)
        {
            // A message is logged when its level is at or above Level.
            return log != null && level >= Level;
        }

        public void Log(LogLevel level, string message)
        {
            if (IsLogEnabled(level))
            {
                log.Log(level, typeof(LoggingHelper.Tunnel), Id, instanceText, message);
            }
        }

        public void Log(LogLevel level, string message, params object[] args)
        {
            if (IsLogEnabled(level))
            {
                // Formatting happens only for enabled levels.
                Log(level, string.Format(message, args));
            }
        }

        public void LogError(Exception error, string message)
        {
            // Errors are logged at Error level with the exception text from GetMessage appended.
            Log(LogLevel.Error, message + " " + error.GetMessage());
        }

        #endregion
    }
}
