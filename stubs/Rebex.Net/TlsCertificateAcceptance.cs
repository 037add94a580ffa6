// Stand-in for Rebex.Net.TlsCertificateAcceptance (Rebex TLS library, not available here): the answer a
// certificate verifier gives on the peer's certificate. Only Accept lets a handshake go on; any other value
// (also values outside the named ones) refuses the peer.
namespace Rebex.Net
{
	public enum TlsCertificateAcceptance
	{
		Accept = 0,
		Other = 1,
		Bad = 2,
		Expired = 3,
		Revoked = 4,
		UnknownAuthority = 5,
	}
}
