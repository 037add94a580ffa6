using System.Net.Sockets;

using Rebex;
using Rebex.Net;
using Rebex.Security.Certificates;

using Serilog;

namespace Rebex.TlsProxy.Core
{
    /// <summary>
    /// Plain endpoint: adds nothing to the base, so reads and writes pass straight through the
    /// channel.
    /// </summary>
    internal class PlainEndpoint : ProxyEndpoint
    {
        public PlainEndpoint(string name, TunnelChannel channel, int bufferSize)
            : base(name, channel, bufferSize)
        {
        }
    }
}
