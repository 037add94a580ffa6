using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Rebex.Net;
using Rebex.Security.Certificates;
using Rebex.TlsProxy;
using Rebex.TlsProxy.Core;

namespace Rebex.TlsProxy.Core
{
    /// <summary>
    /// One side of a tunnel: a connected socket, optionally wrapped in TLS (server handshake on the
    /// client side, client handshake or STARTTLS on the server side).
    /// </summary>
    public class TunnelChannel
    {
        private readonly SocketChannel channel;
        private Stream stream;
        private SslStream tls;
        private SslClientAuthenticationOptions startTlsOptions;
        private TimeSpan startTlsTimeout;
        private int disposed;

        public TunnelChannel(SocketChannel channel, Protocol protocol)
        {
            this.channel = channel ?? throw new ArgumentNullException(nameof(channel));
            stream = channel.Stream;
            Protocol = protocol;
            RemoteEndPoint = channel.RemoteEndPoint;
            LocalEndPoint = channel.LocalEndPoint;
            isRaw = true;
        }

        /// <summary>
        /// Owner of the channel (the tunnel).
        /// </summary>
        public object Owner { get; set; }

        /// <summary>
        /// Remote end point.
        /// </summary>
        public EndPoint RemoteEndPoint { get; }

        /// <summary>
        /// Local end point.
        /// </summary>
        public EndPoint LocalEndPoint { get; }

        public Protocol Protocol { get; }

        /// <summary>
        /// Certificate chain the peer sent during the TLS handshake, or null.
        /// </summary>
        public CertificateChain PeerCertificateChain { get; private set; }

        /// <summary>
        /// True once the channel was disposed.
        /// </summary>
        public bool IsDisposed => Volatile.Read(ref disposed) != 0;

        /// <summary>
        /// False while a STARTTLS upgrade is pending.
        /// </summary>
        public bool isRaw { get; private set; }

        /// <summary>
        /// The TLS layer once a handshake completed, or null.
        /// </summary>
        public SslStream Tls => tls;

        /// <summary>
        /// Runs the server handshake; the options are chosen from the client's hello (server name).
        /// </summary>
        public Task AuthenticateAsServerAsync(ServerOptionsSelectionCallback selectOptions, TimeSpan timeout)
        {
            return AuthenticateAsync((ssl, token) => ssl.AuthenticateAsServerAsync(selectOptions, null, token), timeout);
        }

        /// <summary>
        /// Runs the client handshake.
        /// </summary>
        public Task AuthenticateAsClientAsync(SslClientAuthenticationOptions options, TimeSpan timeout)
        {
            return AuthenticateAsync((ssl, token) => ssl.AuthenticateAsClientAsync(options, token), timeout);
        }

        private async Task AuthenticateAsync(Func<SslStream, CancellationToken, Task> handshake, TimeSpan timeout)
        {
            var ssl = new SslStream(stream, false);
            using var cts = new CancellationTokenSource(timeout);
            try
            {
                await handshake(ssl, cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                throw new TimeoutException($"TLS negotiation did not finish within {timeout.TotalSeconds} seconds.");
            }

            tls = ssl;
            stream = ssl;
        }

        /// <summary>
        /// Keeps the client handshake for a later <see cref="StartTlsAsync"/>.
        /// </summary>
        public void SetStartTls(SslClientAuthenticationOptions options, TimeSpan timeout)
        {
            startTlsOptions = options;
            startTlsTimeout = timeout;
            isRaw = false;
        }

        /// <summary>
        /// Upgrades the connection to TLS (after the protocol's STARTTLS exchange).
        /// </summary>
        public async Task StartTlsAsync()
        {
            await AuthenticateAsClientAsync(startTlsOptions, startTlsTimeout).ConfigureAwait(false);
            isRaw = true;
        }

        /// <summary>
        /// Makes the SslStream callback that passes the peer's chain to the verifier.
        /// </summary>
        public RemoteCertificateValidationCallback CreateValidationCallback(ICertificateVerifier verifier, string hostName)
        {
            return (sender, certificate, chain, errors) =>
            {
                CertificateChain peerChain = null;
                if (certificate != null)
                {
                    var leaf = new X509Certificate2(certificate);
                    var others = chain?.ChainPolicy.ExtraStore.Where(c => c.Thumbprint != leaf.Thumbprint) ?? Enumerable.Empty<X509Certificate2>();
                    peerChain = new CertificateChain(new[] { leaf }.Concat(others).Select(c => new Certificate(new X509Certificate2(c))));
                }

                PeerCertificateChain = peerChain;
                var acceptance = verifier.Verify(this, hostName, peerChain);
                if (acceptance != TlsCertificateAcceptance.Accept)
                {
                    // the reason ends the handshake, so it reaches the log of the failed connection
                    throw new AuthenticationException(peerChain == null
                        ? $"The peer sent no certificate ({acceptance})."
                        : $"The certificate '{peerChain.LeafCertificate.GetSubjectName()}' was refused ({acceptance}).");
                }

                return true;
            };
        }

        public async Task<int> ReadAsync(ArraySegment<byte> buffer)
        {
            return await stream.ReadAsync(buffer.AsMemory()).ConfigureAwait(false);
        }

        /// <summary>
        /// Writes the whole segment; returns the number of bytes written.
        /// </summary>
        public async Task<int> WriteAsync(ArraySegment<byte> buffer)
        {
            await stream.WriteAsync(buffer.AsMemory()).ConfigureAwait(false);
            return buffer.Count;
        }

        /// <summary>
        /// Tells the peer that nothing more will be sent (TLS close_notify, then TCP FIN).
        /// </summary>
        public async Task ShutdownSendAsync()
        {
            if (tls != null) await tls.ShutdownAsync().ConfigureAwait(false);
            channel.Socket.Shutdown(SocketShutdown.Send);
        }

        public Task DisposeAsync()
        {
            if (Interlocked.Exchange(ref disposed, 1) == 0)
            {
                tls?.Dispose();
                channel.Dispose();
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// The TLS layer keeps no log of its own, so there is nothing to flush.
        /// </summary>
        public Task DisposeLoggingAsync() => Task.CompletedTask;
    }
}
