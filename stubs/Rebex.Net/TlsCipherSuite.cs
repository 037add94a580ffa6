// Stand-in for Rebex.Net.TlsCipherSuite (Rebex TLS library): a flag set of cipher suites, one member per suite,
// named as IANA names it without the "TLS_" prefix (so the member names also match System.Net.Security.TlsCipherSuite
// once "TLS_" is put back). The bit places follow the suite-set masks of the program (ProtocolExtensions aliases,
// nohxi constants): VULNERABLE, WEAK, the rest of DEFAULT, and SECURE (forward secrecy with AEAD, and TLS 1.3).
namespace Rebex.Net
{
	[Flags]
	public enum TlsCipherSuite : long
	{
		None = 0,

		// vulnerable: no encryption, export grade, RC4, single DES, anonymous key exchange
		RSA_WITH_NULL_MD5 = 1L << 0,
		RSA_WITH_NULL_SHA = 1L << 1,
		RSA_EXPORT_WITH_RC4_40_MD5 = 1L << 2,
		RSA_WITH_RC4_128_MD5 = 1L << 3,
		RSA_WITH_RC4_128_SHA = 1L << 4,
		RSA_EXPORT_WITH_DES40_CBC_SHA = 1L << 5,
		RSA_WITH_DES_CBC_SHA = 1L << 7,
		DHE_RSA_WITH_DES_CBC_SHA = 1L << 8,
		DHE_DSS_WITH_DES_CBC_SHA = 1L << 11,
		DH_anon_WITH_RC4_128_MD5 = 1L << 12,
		DH_anon_WITH_AES_128_CBC_SHA = 1L << 16,
		DH_anon_WITH_AES_256_CBC_SHA = 1L << 17,
		DH_anon_WITH_3DES_EDE_CBC_SHA = 1L << 18,
		ECDHE_RSA_WITH_RC4_128_SHA = 1L << 19,
		ECDHE_ECDSA_WITH_RC4_128_SHA = 1L << 20,
		RSA_WITH_NULL_SHA256 = 1L << 35,
		ECDH_anon_WITH_AES_128_CBC_SHA = 1L << 41,

		// weak: no forward secrecy, 3DES, SHA-1 MAC with CBC, DSS
		DHE_RSA_WITH_3DES_EDE_CBC_SHA = 1L << 6,
		RSA_WITH_AES_128_CBC_SHA = 1L << 9,
		RSA_WITH_AES_256_CBC_SHA = 1L << 10,
		DHE_DSS_WITH_3DES_EDE_CBC_SHA = 1L << 13,
		DHE_DSS_WITH_AES_128_CBC_SHA = 1L << 14,
		DHE_DSS_WITH_AES_256_CBC_SHA = 1L << 15,
		ECDHE_ECDSA_WITH_3DES_EDE_CBC_SHA = 1L << 21,
		RSA_WITH_AES_128_GCM_SHA256 = 1L << 22,
		RSA_WITH_AES_256_GCM_SHA384 = 1L << 23,
		RSA_WITH_CAMELLIA_128_CBC_SHA = 1L << 26,
		RSA_WITH_CAMELLIA_256_CBC_SHA = 1L << 28,
		ECDHE_RSA_WITH_AES_128_CBC_SHA = 1L << 30,
		ECDHE_RSA_WITH_AES_256_CBC_SHA = 1L << 31,
		DHE_RSA_WITH_AES_128_CBC_SHA = 1L << 34,
		RSA_WITH_3DES_EDE_CBC_SHA = 1L << 36,
		ECDHE_RSA_WITH_3DES_EDE_CBC_SHA = 1L << 37,
		DHE_RSA_WITH_AES_256_CBC_SHA = 1L << 40,
		RSA_WITH_AES_128_CBC_SHA256 = 1L << 46,
		RSA_WITH_AES_256_CBC_SHA256 = 1L << 47,

		// neither weak nor secure: forward secrecy with CBC
		ECDHE_RSA_WITH_AES_128_CBC_SHA256 = 1L << 24,
		ECDHE_RSA_WITH_AES_256_CBC_SHA384 = 1L << 25,
		DHE_RSA_WITH_AES_128_CBC_SHA256 = 1L << 27,
		DHE_RSA_WITH_AES_256_CBC_SHA256 = 1L << 29,
		ECDHE_ECDSA_WITH_AES_128_CBC_SHA256 = 1L << 32,
		ECDHE_ECDSA_WITH_AES_256_CBC_SHA384 = 1L << 33,
		ECDHE_ECDSA_WITH_AES_128_CBC_SHA = 1L << 38,
		ECDHE_ECDSA_WITH_AES_256_CBC_SHA = 1L << 39,

		// secure: forward secrecy with AEAD (TLS 1.2), and the TLS 1.3 suites
		ECDHE_RSA_WITH_AES_128_GCM_SHA256 = 1L << 42,
		ECDHE_RSA_WITH_AES_256_GCM_SHA384 = 1L << 43,
		DHE_RSA_WITH_AES_128_GCM_SHA256 = 1L << 44,
		DHE_RSA_WITH_AES_256_GCM_SHA384 = 1L << 45,
		ECDHE_ECDSA_WITH_AES_128_GCM_SHA256 = 1L << 48,
		ECDHE_ECDSA_WITH_AES_256_GCM_SHA384 = 1L << 49,
		AES_128_GCM_SHA256 = 1L << 50,
		AES_256_GCM_SHA384 = 1L << 51,
		CHACHA20_POLY1305_SHA256 = 1L << 52,
		ECDHE_RSA_WITH_CHACHA20_POLY1305_SHA256 = 1L << 58,
		ECDHE_ECDSA_WITH_CHACHA20_POLY1305_SHA256 = 1L << 59,
	}
}
