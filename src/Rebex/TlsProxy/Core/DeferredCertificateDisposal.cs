using System;
using System.Collections.Generic;
using Rebex.Security.Certificates;
using Serilog;

namespace Rebex.TlsProxy.Core;

/// <summary>
/// Keeps released certificates alive for a while and disposes them once their retention time has passed.
/// </summary>
public static class DeferredCertificateDisposal
{
	/// <summary>
	/// The amount of time to wait until we forget an unused certificate.
	/// </summary>
	public static TimeSpan RetentionTime = TimeSpan.FromMinutes(60);

	/// <summary>
	/// The released certificates ordered by the time of forgetting.
	/// </summary>
	private static readonly LinkedList<(DateTime ExpiresAt, Certificate Certificate)> pending
		= new();

	/// <summary>
	/// Schedules the certificate of the given chain for deferred disposal.
	/// </summary>
	/// <param name="chain">The chain holding the certificate.</param>
	public static void ReleaseChain(CertificateChain chain)
	{
		ReleaseCertificate(chain.LeafCertificate);
	}

	/// <summary>
	/// Schedules the given certificate for deferred disposal and disposes the expired ones.
	/// </summary>
	/// <param name="certificate">The certificate.</param>
	public static void ReleaseCertificate(Certificate certificate)
	{
		// dispose the certificates whose retention time has passed
		DateTime now = DateTime.Now;
		// The list stays ordered by expiry because entries are only appended with now plus a fixed
		// retention, so the scan can stop at the first entry that has not expired.
		while (pending.Count > 0 && pending.First!.Value.ExpiresAt < now)
		{
			(DateTime ExpiresAt, Certificate Certificate) head = pending.First!.Value;
			pending.RemoveFirst();
			Log.Debug("Forgetting unused certificate {thumb:l}: {cert:l}.", head.Certificate.Thumbprint, head.Certificate.GetSubjectName());

			// Expired certificates are disposed only when a later certificate is released; with no
			// further releases, they stay alive.
			head.Certificate.Dispose();
		}

		pending.AddLast((ExpiresAt: now.Add(RetentionTime), Certificate: certificate));
	}
}
