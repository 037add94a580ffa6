using Rebex.Security.Certificates;

namespace Rebex.TlsProxy.ConsoleApp
{
    /// <summary>
    /// Loads certificates from certificate locations (see <see cref="CertificateLocation"/>).
    /// </summary>
    public class CertificateLoader
    {
        /// <summary>
        /// The default loader.
        /// </summary>
        public static CertificateLoader Default { get; } = new CertificateLoader();

        /// <summary>
        /// Parses the location and loads its certificate chain. Throws <see cref="CertificateLoadException"/> on failure.
        /// </summary>
        public LoadedCertificate Load(string location, CertificateLoadOptions options)
        {
            return Load(CertificateLocation.Parse(location), options);
        }

        /// <summary>
        /// Loads the certificate chain of the location. Throws <see cref="CertificateLoadException"/> on failure.
        /// </summary>
        public LoadedCertificate Load(CertificateLocation location, CertificateLoadOptions options)
        {
            return new LoadedCertificate(location, options, location.LoadChain(options));
        }
    }

    /// <summary>
    /// A loaded certificate chain together with where and how it was loaded.
    /// </summary>
    public class LoadedCertificate
    {
        public LoadedCertificate(CertificateLocation location, CertificateLoadOptions options, CertificateChain chain)
        {
            Location = location;
            Options = options;
            Chain = chain;
        }

        /// <summary>The location the chain was loaded from.</summary>
        public CertificateLocation Location { get; }

        public CertificateLoadOptions Options { get; }

        /// <summary>The current chain.</summary>
        public CertificateChain Chain { get; set; }

        /// <summary>Called after the chain was replaced by a reloaded one.</summary>
        public Action<CertificateReload>? Reloaded { get; set; }

        /// <summary>
        /// Loads the chain again; when it changed, new handshakes get the new chain and <see cref="Reloaded"/> is
        /// called. A failure throws and leaves the current chain in use.
        /// </summary>
        public void Reload()
        {
            var chain = Location.LoadChain(Options);
            var old = Chain;
            if (chain.Select(c => c.Thumbprint).SequenceEqual(old.Select(c => c.Thumbprint)))
            {
                chain.Dispose();
                return;
            }

            Chain = chain;
            Reloaded?.Invoke(new CertificateReload(this, old, chain));
        }
    }

    /// <summary>
    /// Options of certificate loading.
    /// </summary>
    public class CertificateLoadOptions
    {
        public KeySetOptions KeySetOptions { get; set; }

        /// <summary>Whether the leaf certificate must have a private key (default true).</summary>
        public bool RequirePrivateKey { get; set; } = true;

        /// <summary>Picks the chain to use among the candidates (null: <see cref="CertificateLocation.SelectDefault"/>).</summary>
        public CertificateChainSelector? Selector { get; set; }
    }

    /// <summary>
    /// Picks a chain among the candidates found at a location; null means none is suitable.
    /// </summary>
    public delegate CertificateChain? CertificateChainSelector(CertificateLocation location, IList<CertificateChain> candidates);

    /// <summary>
    /// Reasons why a certificate cannot be loaded.
    /// </summary>
    public enum CertificateLoadError
    {
        CertificateNotFound,
        NoPrivateKey,
        KeyNotFound,
        InvalidPassword
    }

    /// <summary>
    /// A certificate could not be loaded.
    /// </summary>
    public class CertificateLoadException : Exception
    {
        public CertificateLoadException(CertificateLoadError code, string message) : base(message)
        {
            ErrorCode = code;
        }

        public CertificateLoadError ErrorCode { get; }
    }

    /// <summary>
    /// Data of a certificate reload: the reloaded certificate, the replaced chain and the new chain.
    /// </summary>
    public record CertificateReload(LoadedCertificate Certificate, CertificateChain OldChain, CertificateChain NewChain);
}
