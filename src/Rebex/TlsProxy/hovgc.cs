namespace Rebex.TlsProxy
{
	/// <summary>
	/// TLS settings profile (nohxi.buizu names the default one).
	/// </summary>
	public enum hovgc
	{
		IntermediateV4,
	}
}
