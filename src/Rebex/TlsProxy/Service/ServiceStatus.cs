/*
 * Service states a query can report, where Unknown is 0, the default value.
 */
using System.Reflection;

namespace Rebex.TlsProxy.Service
{
	[Obfuscation(Exclude = true, Feature = "applyToPrivate;applyToChildren")]
	public enum ServiceStatus
	{
		Unknown = 0,
		NotFound,
		Stopped,
		Stopping,
		Started,
		Starting,
		Unauthorized
	}
}
