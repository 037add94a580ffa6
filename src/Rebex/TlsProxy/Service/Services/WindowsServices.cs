/*
 * Holds the account name reported for services running as LocalSystem.
 */
using System.ServiceProcess;
using DasMulli.Win32.ServiceUtils;

namespace Rebex.TlsProxy.Service.Services;

public static partial class WindowsServices
{
    public const string SystemServiceUser = "SYSTEM";
}
