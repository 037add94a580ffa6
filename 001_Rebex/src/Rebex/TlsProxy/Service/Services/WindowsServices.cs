using System.ServiceProcess;
using DasMulli.Win32.ServiceUtils;
using Rebex.TlsProxy.Service.Cli;

namespace Rebex.TlsProxy.Service.Services;

public static partial class WindowsServices
{
    /// <summary>
    /// Name reported for services running under LocalSystem.
    /// </summary>
    public const string SystemServiceUser = "SYSTEM";
}
