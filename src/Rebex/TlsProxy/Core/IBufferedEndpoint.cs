/*
 * Contract of an endpoint that reads into a buffer it exposes and writes byte segments, with
 * connected and closed flags; the raw endpoint properties default to null, so implementers without
 * a socket need not provide them.
 */
#region Imports

using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

#endregion

namespace Rebex.TlsProxy.Core
{
    public interface IBufferedEndpoint
    {
        #region Signal header

        #region Default implementations

        public EndPoint? rawRemoteEndPoint { get => null; }
        public EndPoint? rawLocalEndPoint { get => null; }


        #endregion

        #endregion

        #region Signal flags
        bool connected { get; }
        bool closed { get; }

        #endregion

        #region Signal communication

        ArraySegment<byte> buffer { get; }
        Task<int> ReadAsync();

        Task WriteAsync(ArraySegment<byte> data);

        Task DisposeAsync(Task task, TimeSpan timeout);

        #endregion
    }
}
