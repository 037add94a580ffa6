/*
 * Exposes the global configuration section as typed settings with defaults. Load swaps in
 * configuration.Globals, or an empty section when that is null, and creates a new MemoryAuditLog
 * only when a service-memory endpoint is set.
 */
using Rebex.TlsProxy.Config;
using Rebex.TlsProxy.Configuration.Model;
using Rebex.TlsProxy.Logging;

namespace Rebex.TlsProxy.Core
{
    public class GlobalSettings
    {
        private GlobalSection section = new GlobalSection();

        public void Load(TlsProxyConfiguration configuration)
        {
            section = configuration.Globals ?? new GlobalSection();
            MemoryAuditLog = section.ServiceMemoryEndPoint != null ? new MemoryAuditLog() : null;
        }

        /// <summary>
        /// The log text a connection to the Service-Memory listener receives; null when that listener is
        /// not configured.
        /// </summary>
        public MemoryAuditLog MemoryAuditLog { get; private set; }

        /// <summary>
        /// Unset minutes give 0, which Proxy.Start treats as no certificate reloader; 5 minutes
        /// give 300 seconds.
        /// </summary>
        public virtual long CertificatesReloadSeconds => 60 * section.CertificatesReloadMinutes.GetValueOrDefault();

        public bool DisableTlsSessionCache => section.DisableTlsSessionCache.GetValueOrDefault(false);

        public LogLevel MemoryTunnelsLogLevel => section.ServiceMemoryTunnelsLogLevel.HasValue ? LoggingHelper.ToRebexLogLevel(section.ServiceMemoryTunnelsLogLevel.Value) : (LogLevel)int.MaxValue;

        /// <summary>
        /// Unset gives 0, which turns forced collection off in Proxy.
        /// </summary>
        public int GarbageCollectionTimeout => section.GarbageCollectionTimeout.GetValueOrDefault();

        public CertificateCheck? ValidationOptions => section.ValidationOptions;
    }
}
