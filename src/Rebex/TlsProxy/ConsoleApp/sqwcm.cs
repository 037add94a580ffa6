using Rebex.Security.Certificates;

namespace Rebex.TlsProxy.ConsoleApp
{
    /// <summary>
    /// Loads certificates from certificate locations (see <see cref="mbszk"/>).
    /// </summary>
    public class sqwcm
    {
        /// <summary>
        /// The default loader.
        /// </summary>
        public static sqwcm bbyhv { get; } = new sqwcm();

        /// <summary>
        /// Parses the location and loads its certificate chain. Throws <see cref="hqwmt"/> on failure.
        /// </summary>
        public jlpev orjgx(string location, zgjag options)
        {
            return fxzbo(mbszk.mchfu(location), options);
        }

        /// <summary>
        /// Loads the certificate chain of the location. Throws <see cref="hqwmt"/> on failure.
        /// </summary>
        public jlpev fxzbo(mbszk location, zgjag options)
        {
            return new jlpev(location, options, location.zaiwn(options));
        }
    }

    /// <summary>
    /// A loaded certificate chain together with where and how it was loaded.
    /// </summary>
    public class jlpev
    {
        public jlpev(mbszk location, zgjag options, CertificateChain chain)
        {
            vkrms = location;
            Options = options;
            gxkyf = chain;
        }

        /// <summary>The location the chain was loaded from.</summary>
        public mbszk vkrms { get; }

        public zgjag Options { get; }

        /// <summary>The current chain.</summary>
        public CertificateChain gxkyf { get; set; }

        /// <summary>Called after the chain was replaced by a reloaded one.</summary>
        public Action<wxfdh>? yjtwu { get; set; }

        /// <summary>
        /// Loads the chain again; when it changed, new handshakes get the new chain and <see cref="yjtwu"/> is
        /// called. A failure throws and leaves the current chain in use.
        /// </summary>
        public void Reload()
        {
            var chain = vkrms.zaiwn(Options);
            var old = gxkyf;
            if (chain.Select(c => c.Thumbprint).SequenceEqual(old.Select(c => c.Thumbprint)))
            {
                chain.Dispose();
                return;
            }

            gxkyf = chain;
            yjtwu?.Invoke(new wxfdh(this, old, chain));
        }
    }

    /// <summary>
    /// Options of certificate loading.
    /// </summary>
    public class zgjag
    {
        public KeySetOptions zyfzu { get; set; }

        /// <summary>Whether the leaf certificate must have a private key (default true).</summary>
        public bool zpozq { get; set; } = true;

        /// <summary>Picks the chain to use among the candidates (null: <see cref="mbszk.tzfxl"/>).</summary>
        public wtbcj? unsap { get; set; }
    }

    /// <summary>
    /// Picks a chain among the candidates found at a location; null means none is suitable.
    /// </summary>
    public delegate CertificateChain? wtbcj(mbszk location, IList<CertificateChain> candidates);

    /// <summary>
    /// Reasons why a certificate cannot be loaded.
    /// </summary>
    public enum oyner
    {
        CertificateNotFound,
        NoPrivateKey,
        KeyNotFound,
        InvalidPassword
    }

    /// <summary>
    /// A certificate could not be loaded.
    /// </summary>
    public class hqwmt : Exception
    {
        public hqwmt(oyner code, string message) : base(message)
        {
            jkgmn = code;
        }

        public oyner jkgmn { get; }
    }

    /// <summary>
    /// Data of a certificate reload: the reloaded certificate, the replaced chain and the new chain.
    /// </summary>
    public record wxfdh(jlpev zanpm, CertificateChain pwggm, CertificateChain yyyyn);
}
