namespace Rebex.TlsProxy.Configuration.Model
{
	/// <summary>
	/// TLS versions allowed on an endpoint (config key 'tlsVersions', option '--in-tls-versions'...).
	/// </summary>
	[Flags]
	public enum TlsVersions
	{
		None = 0,
		Ssl30 = 1,
		Tls10 = 2,
		Tls11 = 4,
		Tls12 = 8,
		Tls13 = 16,
		Default = Tls12 | Tls13,
	}

	/// <summary>
	/// Relaxations of the server certificate check (config key 'validationOptions'). The low 32 bits are
	/// the matching CertificateValidationOptions flags; AcceptAll has no such flag.
	/// </summary>
	[Flags]
	public enum CertificateCheck : long
	{
		None = 0,
		SkipRevocationCheck = 0x1,
		IgnoreInvalidTime = 0x2,
		IgnoreCommonNameMismatch = 0x4,
		AcceptAll = 0x100000000L,
	}

	/// <summary>
	/// Encoding of a value written into an HTTP header (config key 'httpXSslCert').
	/// </summary>
	public enum ValueEncoding
	{
		None,
		UrlEncoded,
		Base16,
		Base64,
	}
}
