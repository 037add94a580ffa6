using System.Collections.Concurrent;
using Rebex.Security.Certificates;

namespace Rebex.TlsProxy;

/// <summary>
/// Disposable cache of certificate stores and certificates loaded from them.
/// </summary>
public class CertificateStoreCache : IDisposable
{
    private readonly Dictionary<StoreKey, CertificateStore> stores = new();
    private readonly Dictionary<StoreKey, Certificate[]> certificates = new();
    private readonly Dictionary<string, Certificate> releasedCertificates = new();

    /// <inheritdoc />
    public void Dispose()
    {
        // The cache owns the stores and loaded certificates; each store is disposed exactly once
        // here.
        foreach (var store in stores.Values)
        {
            store.Dispose();
        }
        foreach (var certs in certificates.Values)
        {
            foreach (var cert in certs)
            {
                // Certificates whose ownership was handed over by ReleaseOwnership are left for their new
                // owner to dispose.
                if (!releasedCertificates.ContainsKey(cert.Thumbprint))
                {
                    cert.Dispose();
                }
            }
        }
        stores.Clear();
        certificates.Clear();
        releasedCertificates.Clear();
    }

    /// <summary>
    /// Gets list of certificates based on specified certificate information.
    /// </summary>
    /// <param name="info">Certificate information.</param>
    /// <param name="location">Store location.</param>
    public Certificate[] GetCertificates(CertificateSourceKind info, Rebex.Security.Certificates.CertificateStoreLocation location)
    {
        var store = new StoreKey(info, location);
        // Certificates are loaded once per store key; later calls return the same array instance.
        if (certificates.TryGetValue(store, out var certs))
            return certs;

        if (!stores.TryGetValue(store, out var certStore))
        {
            certStore = new CertificateStore(info, location);
            stores.Add(store, certStore);
        }

        certs = certStore.GetCertificates();
        certificates.Add(store, certs);

        return certs;
    }

    /// <summary>
    /// Releases ownership of certificate.
    /// </summary>
    /// <param name="cert">Certificate to release ownership.</param>
    public void ReleaseOwnership(Certificate cert)
    {
        // Keyed by thumbprint, so releasing a second certificate with the same thumbprint replaces the first
        // entry.
        releasedCertificates[cert.Thumbprint] = cert;
    }

    private class StoreKey
    {
        private readonly CertificateSourceKind info;
        private readonly Rebex.Security.Certificates.CertificateStoreLocation location;

        public StoreKey(CertificateSourceKind info, Rebex.Security.Certificates.CertificateStoreLocation location)
        {
            this.info = info;
            this.location = location;
        }

        public override int GetHashCode()
        {
            // Casting to int requires CertificateSourceKind to be an enum or integral type; collisions are allowed
            // because Equals compares both fields.
            return (int)info ^ (int)location;
        }

        public override bool Equals(object obj)
        {
            var tempObj = obj as StoreKey;
            if (tempObj == null)
                return false;
            return info == tempObj.info && location == tempObj.location;
        }
    }
}
