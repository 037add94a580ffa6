/*
 * Bundles the proxy-wide settings and the tunnel registry so that a connection receives both
 * through one ITunnelSettings; the constructor stores them without null checks.
 */
namespace Rebex.TlsProxy.Core
{
    /// <summary>
    /// Settings of one accepted connection.
    /// </summary>
    public interface ITunnelSettings
    {
        IProxySettings Proxy { get; }

        IProxyTunnelRegistry Registry { get; }
    }

    public class TunnelSettings : ITunnelSettings
    {
        public TunnelSettings(IProxySettings proxy, IProxyTunnelRegistry registry)
        {
            Proxy = proxy;
            Registry = registry;
        }

        public IProxySettings Proxy { get; }

        public IProxyTunnelRegistry Registry { get; }
    }
}
