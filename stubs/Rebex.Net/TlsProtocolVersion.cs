// Stand-in for Rebex.Net.TlsProtocolVersion (Rebex TLS library, not available here): the protocol version a
// TLS connection negotiated.
namespace Rebex.Net
{
	public enum TlsProtocolVersion
	{
		None = 0,
		Ssl30,
		Tls10,
		Tls11,
		Tls12,
		Tls13,
	}
}
