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
    /// Base endpoint owning one tunnel, one fixed read buffer and a one-shot close signal.
    /// </summary>
    internal abstract class mqjpf : dfdys, jtlpt
    {
        private readonly CancellationTokenSource closeCTS;
        private readonly string connectionName;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly abelj _tunnel;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Tunnel _logger;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly ArraySegment<byte> _buffer;


        protected abelj tunnel => _tunnel;

        public Tunnel parentTunnel
        {
            get { return (Tunnel)tunnel.iteto; }
            set { tunnel.iteto = value; }
        }

        public Tunnel logger
        {
            get { return _logger; }
            set { _logger = value; }
        }

        public ArraySegment<byte> buffer => _buffer;

        public System.Net.EndPoint rawRemoteEndPoint => tunnel.slhqq;

        public System.Net.EndPoint rawLocalEndPoint => tunnel.ikpyl;

        public Rebex.TlsProxy.Protocol protocol => tunnel.qijgp;

        public CertificateChain connectionInfo => tunnel.uqjoc;

        /// <summary>
        /// Treats the tunnel as connected while btpab is false.
        /// </summary>
        public bool connected => !tunnel.btpab;

        /// <summary>
        /// Set once DisposeAsync starts, so a second call returns at once.
        /// </summary>
        public bool closed => closeCTS.IsCancellationRequested;

        public CancellationToken closingToken => closeCTS.Token;


        public mqjpf(string name, abelj tunnel, int bufferSize)
        {
            connectionName = name;
            closeCTS = new CancellationTokenSource();
            _tunnel = tunnel;
            _buffer = new ArraySegment<byte>(new byte[bufferSize]);
        }


        public virtual Task<int> ReadAsync()
        {
            return tunnel.ReadAsync(buffer);
        }


        public virtual async Task WriteAsync(ArraySegment<byte> buffer)
        {
            while (buffer.Count > 0)
            {
                var n = await tunnel.WriteAsync(buffer).ConfigureAwait(false);
                // A partial write resends only the rest; a zero or full write ends the loop.
                if (n > 0 && n < buffer.Count)
                {
                    buffer = buffer.Slice(n);
                    continue;
                }

                break;
            }
        }


        /// <summary>
        /// Shuts down once: signals closing, disposes the tunnel, then waits up to closeTimeout for
        /// the forwarding task; log disposal comes last so earlier errors can still be logged.
        /// </summary>
        public virtual async Task DisposeAsync(Task forwardTask, TimeSpan closeTimeout)
        {
            if (closed)
                return;

            closeCTS.Cancel();

            try
            {
                // Disposing first lets a forwarding task blocked on I/O finish before the wait.
                await tunnel.DisposeAsync().ConfigureAwait(false);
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

            await tunnel.DisposeLoggingAsync().ConfigureAwait(false);
        }
    }
}
