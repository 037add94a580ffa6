using System.Net;

namespace Rebex.TlsProxy.Core
{
    /// <summary>
    /// Decides whether a client address may connect.
    /// </summary>
    public interface IIPFilter
    {
        bool IsAllowed(IPAddress address);
    }
}
