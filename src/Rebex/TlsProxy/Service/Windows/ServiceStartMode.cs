/*
 * Declares a contract for quoting a service path, the start modes, and the commands a caller can
 * request, where None means no command.
 */
namespace Rebex.TlsProxy.Service.Windows
{
	public interface IServicePathFormatter
	{
		string QuotePath(string servicePath);
	}

	public enum ServiceStartMode
	{
		Automatic = 0,
		AutomaticDelayed = 1,
		Manual = 2,
		Disabled = 3,
	}

	public enum ServiceCommand
	{
		None = 0,
		Install = 1,
		Uninstall = 2,
		Start = 3,
		Stop = 4,
		Restart = 5,
	}
}
