// Stand-in for the certificate store types of the Rebex.Security.Certificates library (not available here),
// written from the callers in this tree; it reads System.Security.Cryptography.X509Certificates.X509Store.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Rebex.Security.Certificates
{
	/// <summary>Where a certificate store lives.</summary>
	public enum CertificateStoreLocation
	{
		CurrentUser = 1,
		LocalMachine = 2,
		CurrentService = 4,
	}

	/// <summary>Which store of a location is opened.</summary>
	public enum CertificateSourceKind
	{
		/// <summary>The personal ("My") store of the current user or of the machine.</summary>
		UserAndMachine = 0,
	}

	/// <summary>How private keys are loaded (no effect with .NET on this platform).</summary>
	[Flags]
	public enum KeySetOptions
	{
		None = 0,
		AlwaysCng = 512,
	}

	/// <summary>A read-only certificate store.</summary>
	public class CertificateStore : IDisposable
	{
		private readonly X509Store? store;

		/// <summary>
		/// Opens the personal store. A location .NET cannot open here (LocalMachine/My outside Windows, and
		/// CurrentService, which .NET does not know) counts as an empty store.
		/// </summary>
		public CertificateStore(CertificateSourceKind source, CertificateStoreLocation location)
		{
			if (location == CertificateStoreLocation.CurrentService)
				return;
			var x509Store = new X509Store(StoreName.My, location == CertificateStoreLocation.LocalMachine ? StoreLocation.LocalMachine : StoreLocation.CurrentUser);
			try
			{
				x509Store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
				store = x509Store;
			}
			catch (CryptographicException)
			{
				x509Store.Dispose();
			}
		}

		/// <summary>All certificates of the store; the caller disposes them.</summary>
		public Certificate[] GetCertificates()
		{
			if (store == null)
				return Array.Empty<Certificate>();
			return store.Certificates.Select(c => new Certificate(c)).ToArray();
		}

		public void Dispose()
		{
			store?.Dispose();
		}
	}
}
