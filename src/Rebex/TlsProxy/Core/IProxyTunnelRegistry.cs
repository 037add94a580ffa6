using System.Collections.Generic;

namespace Rebex.TlsProxy.Core
{
    /// <summary>
    /// Lists the tunnels that are currently open.
    /// </summary>
    public interface IProxyTunnelRegistry
    {
        List<Tunnel> GetCurrentTunnels();
    }
}
