/*
 * Protocol numbers its kinds from 0 (Plain) to 4 (HTTPS), while ServiceProtocol's single member is
 * fixed at 101, outside that range.
 */
using System.Reflection;

namespace Rebex.TlsProxy
{
	[Obfuscation(Exclude = true, Feature = "applyToPrivate;applyToChildren")]
	public enum Protocol
	{
		Plain,
		TLS,
		SMTPE,
		HTTP,
		HTTPS,
	}

	[Obfuscation(Exclude = true, Feature = "applyToPrivate;applyToChildren")]
	public enum ServiceProtocol
	{
		Memory = 101,
	}
}
