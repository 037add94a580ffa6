/*
 * Describes what a proxy needs: implementers supply Global and a per-connection tunnel settings
 * factory, while default members provide connection options, channels, timeouts and 64 KiB
 * buffers.
 */
using System;
using System.Net.Sockets;

namespace Rebex.TlsProxy.Core
{
    public interface IProxySettings
    {
        GlobalSettings Global { get; }
        ITunnelSettings TunnelSettingsFactory(IProxyTunnelRegistry parent);
        public ConnectionOptions CreateConnectionOptions() => new ConnectionOptions();
        public SocketChannel CreateChannel(Socket socket) => new SocketChannel(socket);

        /// <summary>
        /// These defaults are fixed values and their setters throw NotSupportedException, so a
        /// writable value needs the implementing class's own property.
        /// </summary>
        public bool IsEnabled { get => true; set => throw new NotSupportedException(); }

        public TimeSpan StopTimeout { get => TimeSpan.FromSeconds(30); set => throw new NotSupportedException(); }

        public TimeSpan ConnectTimeout { get => TimeSpan.FromSeconds(5); set => throw new NotSupportedException(); }

        public TimeSpan TunnelCloseTimeout { get => TimeSpan.FromSeconds(5); set => throw new NotSupportedException(); }

        public int ReceiveBufferSize { get => 65536; set => throw new NotSupportedException(); }

        public int SendBufferSize { get => 65536; set => throw new NotSupportedException(); }
    }
}
