namespace Rebex.TlsProxy.Core
{
    public class ProxySettings : IProxySettings
    {
        public GlobalSettings Global { get; } = new GlobalSettings();

        /// <summary>
        /// Makes the run fail when no listener could be started.
        /// </summary>
        public bool FailWithoutListeners { get; set; }

        public ITunnelSettings TunnelSettingsFactory(IProxyTunnelRegistry parent)
        {
            // Called once for each accepted connection, so every tunnel gets its own settings
            // object.
            return new TunnelSettings(this, parent);
        }
    }
}
