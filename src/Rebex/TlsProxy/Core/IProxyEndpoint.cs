/*
 * Defines what every proxy endpoint offers: the channel's addresses, protocol, peer certificates
 * and connection state, plus reading into storage it owns, writing a segment, and a timed
 * shutdown.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Net;
using System.Net.Sockets;

using System.Threading.Tasks;
using Rebex;
using Rebex.Net;
using Rebex.Security.Certificates;
using Rebex.TlsProxy;

namespace Rebex.TlsProxy.Core
{
    internal interface IProxyEndpoint
    {
        EndPoint rawRemoteEndPoint { get; }

        EndPoint rawLocalEndPoint { get; }

        Protocol protocol { get; }

        CertificateChain peerCertificateChain { get; }

        bool connected { get; }


        Task<int> ReadAsync();

        Task WriteAsync(ArraySegment<byte> buffer);

        Task DisposeAsync(Task forwardTask, TimeSpan closeTimeout);
    }
}
