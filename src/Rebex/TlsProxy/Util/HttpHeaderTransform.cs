/*
 * Chooses whether the client IP is left out, appended, or prepended to an HTTP header.
 */
using System.Reflection;

namespace Rebex.TlsProxy.Util
{
	[Obfuscation(Exclude = true, Feature = "applyToPrivate;applyToChildren")]
	public enum HttpHeaderTransform
	{
		None,
		AppendClientIP,
		PrependClientIP
	}
}
