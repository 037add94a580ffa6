using System.Net;

namespace Rebex.TlsProxy.Core
{
    /// <summary>
    /// Access (audit) log of listeners and connections.
    /// </summary>
    public interface IAccessLog
    {
        void NewListener(int id, IPAddress address, string message, string ruleName);

        void Request(int id, IPAddress address, string message, string ruleName);

        void NewConnection(int id, IPAddress address, string message, string ruleName);
    }
}
