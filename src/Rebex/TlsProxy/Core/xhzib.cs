using System.Net.Sockets;

using Rebex;
using Rebex.Net;
using Rebex.Security.Certificates;

using Serilog;

namespace Rebex.TlsProxy.Core
{
    /// <summary>
    /// Plain endpoint: adds nothing to the base, so reads and writes pass straight through the
    /// tunnel.
    /// </summary>
    internal class xhzib : mqjpf
    {
        public xhzib(string name, abelj tunnel, int bufferSize)
            : base(name, tunnel, bufferSize)
        {
        }
    }
}
