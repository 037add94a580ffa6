namespace Rebex.TlsProxy
{
	/// <summary>
	/// TLS settings profile (nohxi.DefaultTlsProfile names the default one).
	/// </summary>
	public enum TlsProfile
	{
		IntermediateV4,
	}
}
