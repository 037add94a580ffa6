using System;
using System.Net;
using System.Net.Sockets;

namespace Rebex.TlsProxy.Core
{
    /// <summary>
    /// Options of a new connection.
    /// </summary>
    public class ConnectionOptions
    {
    }

    /// <summary>
    /// A connected socket and the stream over it; disposing the channel closes the socket.
    /// </summary>
    public class SocketChannel : IDisposable
    {
        public SocketChannel(Socket socket)
        {
            Socket = socket ?? throw new ArgumentNullException(nameof(socket));
            Stream = new NetworkStream(socket, true);
        }

        public Socket Socket { get; }

        public NetworkStream Stream { get; }

        public EndPoint RemoteEndPoint => Socket.RemoteEndPoint;

        public EndPoint LocalEndPoint => Socket.LocalEndPoint;

        public void Dispose() => Stream.Dispose();
    }
}
