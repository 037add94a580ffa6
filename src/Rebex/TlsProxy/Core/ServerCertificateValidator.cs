using System.Collections.Generic;
using System.Net.Security;
using Rebex.Net;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;
using Rebex.TlsProxy;
using Rebex.TlsProxy.Configuration.Model;
using Serilog;

namespace Rebex.TlsProxy.Core;

/// <summary>
/// Evaluates whether a TLS server certificate is allowed or denied
/// against the CA store and server certificate rules.
/// </summary>
internal sealed class ServerCertificateValidator : ICertificateVerifier
{
	private readonly string domainName;
	private readonly CertificateCheck settings;

	/// <summary>
	/// Initializes a new instance of the <see cref="ServerCertificateValidator"/> class.
	/// </summary>
	/// <param name="domainName">The domain name to validate against. If null, the name from the connection is used.</param>
	/// <param name="settings">The settings to use during the certificate validation.</param>
	public ServerCertificateValidator(string domainName, CertificateCheck? settings)
	{
		this.domainName = domainName;
		// A null settings value becomes the default struct, so settings is never null.
		this.settings = settings.GetValueOrDefault();
	}

	public TlsCertificateAcceptance Verify(TunnelChannel connection, string hostName, CertificateChain chain)
	{
		// check the TrustAll shortcut
		if (settings.AcceptsAll())
			return TlsCertificateAcceptance.Accept;

		// full validation
		ValidationResult result = CommonExtensions.ValidateNoThrowForServer(chain, domainName ?? hostName, settings.ToValidationOptions());
		if (!result.Valid) (connection?.Owner as Rebex.TlsProxy.Core.Tunnel)?.Log(Rebex.LogLevel.Warning, "Server certificate not valid: " + result.Status + ".");
		// An explicit domain name takes precedence over the host name from the connection.
		return result.Valid ? TlsCertificateAcceptance.Accept : ToAcceptance(result.Status);
	}

	private static TlsCertificateAcceptance ToAcceptance(ValidationStatus status)
	{
		// Several status bits can be set at once; the order of the tests below decides which
		// single outcome wins, since the first match returns.
		long flags = (long)status;
		if (flags == 0)
			return TlsCertificateAcceptance.Accept;
		if ((flags & 0x10020L) != 0)
			return TlsCertificateAcceptance.UnknownAuthority;
		if ((flags & 0x4L) != 0)
			return TlsCertificateAcceptance.Revoked;
		if ((flags & 0x80000000L) != 0)
			return (TlsCertificateAcceptance)(-3);
		if ((flags & 0x8L) != 0)
			return TlsCertificateAcceptance.Bad;
		if ((flags & 0x2000000000L) != 0)
			return (TlsCertificateAcceptance)(-1);
		if ((flags & 0x1L) != 0)
			return TlsCertificateAcceptance.Expired;
		if ((flags & 0x10100000000L) != 0)
			return TlsCertificateAcceptance.Other;
		if ((flags & 0x10L) != 0)
			return TlsCertificateAcceptance.Bad;
		if ((flags & 0x1000040L) != 0)
			return (TlsCertificateAcceptance)(-2);
		// Bits not mapped above fall through to a generic rejection.
		return TlsCertificateAcceptance.Other;
	}
}
