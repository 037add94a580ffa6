using System;
using System.Threading.Tasks;

namespace Rebex.TlsProxy.Core.Http;

/// <summary>
/// Byte source the HTTP reader receives from; 0 means the peer has closed.
/// </summary>
internal interface ProxyStream
{
    Task<int> ReadAsync(ArraySegment<byte> buffer);
}
