/*
 * Wraps one tunnel channel as a proxy endpoint. Reads fill a buffer allocated once in the
 * constructor, and writes loop until a segment is sent. The address, protocol, certificate and
 * connection properties read straight through to the channel, and the tunnel that owns the channel
 * is the log target. DisposeAsync is the shutdown path: it trips the close token, disposes the
 * channel, waits a bounded time for the caller's forwarding task and disposes channel logging
 * last, while later calls return at once. Subclasses override ReadAsync to insert protocol steps
 * before plain pass-through.
 */
using Rebex;
using Rebex.Net;
using Rebex.Security.Certificates;
using Rebex.TlsProxy.Core;

using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Rebex.TlsProxy.Core
{
    /// <summary>
    /// Base endpoint owning one channel, one fixed read buffer and a one-shot close signal.
    /// </summary>
    internal abstract class ProxyEndpoint : IBufferedEndpoint, IProxyEndpoint
    {
        /// <summary>
        /// Cancelled by the first DisposeAsync call and never reset; closed and closingToken expose
        /// it, so an endpoint closes only once.
        /// </summary>
        private readonly CancellationTokenSource closeCTS;
        /// <summary>
        /// Names the endpoint in shutdown log messages, e.g. "Error while shutting down the {name}
        /// tunnel".
        /// </summary>
        private readonly string connectionName;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly TunnelChannel _channel;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Tunnel _logger;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly ArraySegment<byte> _buffer;


        protected TunnelChannel channel => _channel;

        /// <summary>
        /// Kept as the channel's Owner rather than in a field here, so the two always agree; the
        /// getter casts, so an Owner of another type throws InvalidCastException and a null Owner
        /// yields null.
        /// </summary>
        public Tunnel parentTunnel
        {
            get { return (Tunnel)channel.Owner; }
            set { channel.Owner = value; }
        }

        public Tunnel logger
        {
            get { return _logger; }
            set { _logger = value; }
        }

        public ArraySegment<byte> buffer => _buffer;

        public System.Net.EndPoint rawRemoteEndPoint => channel.RemoteEndPoint;

        public System.Net.EndPoint rawLocalEndPoint => channel.LocalEndPoint;

        public Rebex.TlsProxy.Protocol protocol => channel.Protocol;

        public CertificateChain peerCertificateChain => channel.PeerCertificateChain;

        /// <summary>
        /// Treats the channel as connected while IsDisposed is false.
        /// </summary>
        public bool connected => !channel.IsDisposed;

        public bool closed => closeCTS.IsCancellationRequested;

        public CancellationToken closingToken => closeCTS.Token;


        public ProxyEndpoint(string name, TunnelChannel channel, int bufferSize)
        {
            connectionName = name;
            closeCTS = new CancellationTokenSource();
            _channel = channel;
            // Allocated once and reused by every read, so bufferSize caps the size of a single
            // read and of anything a subclass builds in this buffer.
            _buffer = new ArraySegment<byte>(new byte[bufferSize]);
        }


        public virtual Task<int> ReadAsync()
        {
            // Reads into the whole buffer and returns the byte count; each call overwrites the
            // previous data, so callers must consume it before reading again.
            return channel.ReadAsync(buffer);
        }


        public virtual async Task WriteAsync(ArraySegment<byte> buffer)
        {
            while (buffer.Count > 0)
            {
                var n = await channel.WriteAsync(buffer).ConfigureAwait(false);
                // A partial write slices off the sent bytes and loops; e.g. 100 bytes with 60
                // written leaves a 40-byte segment. Any other result ends the loop.
                if (n > 0 && n < buffer.Count)
                {
                    buffer = buffer.Slice(n);
                    continue;
                }

                break;
            }
        }


        /// <summary>
        /// Shuts down once: signals closing, disposes the channel, then waits up to closeTimeout for
        /// the forwarding task; log disposal comes last so earlier errors can still be logged.
        /// </summary>
        public virtual async Task DisposeAsync(Task forwardTask, TimeSpan closeTimeout)
        {
            // Repeat calls return here, so the channel and its logging are disposed only by the
            // first call.
            if (closed)
                return;

            // Cancelling before disposing lets code watching closingToken see the close before the
            // channel goes away.
            closeCTS.Cancel();

            try
            {
                // A failing dispose is logged rather than thrown, so the forwarding wait and the
                // logging disposal still run.
                await channel.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                parentTunnel.LogError(ex,
                    $"Error while shutting down the {connectionName} tunnel");
            }

            if (forwardTask != null)
            {
                try
                {
                    // Waits at most closeTimeout. A timeout only logs at Debug and a fault from
                    // the task is logged as an error, so neither stops the shutdown.
                    await forwardTask.WaitAsync(closeTimeout).ConfigureAwait(false);
                }
                catch (TimeoutException)
                {
                    parentTunnel.Log(LogLevel.Debug, $"Waiting for {connectionName} forwarding task timed out.");
                }
                catch (Exception ex)
                {
                    parentTunnel.LogError(ex,
                        $"Error while waiting for {connectionName} forwarding task");
                }
            }

            await channel.DisposeLoggingAsync().ConfigureAwait(false);
        }
    }
}
