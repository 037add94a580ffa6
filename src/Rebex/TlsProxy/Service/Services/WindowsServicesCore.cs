/*
 * Reads the installed configuration of a named Windows service directly from the service control
 * manager through advapi32 calls, and runs controller commands for the derived
 * WindowsServiceManager. ReadProductionServiceDefinition opens the manager and then the service.
 * It queries the configuration twice, once to size a buffer and once to fill it, and builds a
 * ServiceDefinition from the binary path, account and display name. WindowsServiceManager wraps
 * service creation, start, stop, restart and deletion, and in the Special run context each of
 * these returns at once. Create and delete log access-denied errors with a hint before rethrowing
 * them.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using DasMulli.Win32.ServiceUtils;
using Rebex.TlsProxy.Config;
using Rebex.TlsProxy.Service.Security;
using ServiceStatus = Rebex.TlsProxy.Service.ServiceStatus;

namespace Rebex.TlsProxy.Service.Services;

[SupportedOSPlatform("windows")]
public class WindowsServicesCore
{
    private const int ERROR_INVALID_HANDLE = 6;
    private const int ERROR_INSUFFICIENT_BUFFER = 122;
    private const int ERROR_INVALID_NAME = 123;
    private const int ERROR_SERVICE_DOES_NOT_EXIST = 1060;
    /// <summary>
    /// Requests listing rights on the manager and configuration query rights on the service, which
    /// are enough to read the service but not to change it.
    /// </summary>
    private const uint SC_MANAGER_ENUMERATE_SERVICE = 0x00000004;
    private const uint SERVICE_QUERY_CONFIG = 0x00000001;

    /// <summary>
    /// Protected so the class cannot be created directly but can be derived from.
    /// </summary>
    protected WindowsServicesCore()
    {
    }

    public static ServiceDefinition ReadProductionServiceDefinition(string serviceName)
    {
        var hSCManager = IntPtr.Zero;
        var hService = IntPtr.Zero;
        var config = IntPtr.Zero;
        try
        {
            hSCManager = OpenSCManager(null, null, SC_MANAGER_ENUMERATE_SERVICE);
            if (hSCManager == IntPtr.Zero)
                throw new System.ComponentModel.Win32Exception();

            hService = OpenService(hSCManager, serviceName, SERVICE_QUERY_CONFIG);
            if (hService == IntPtr.Zero)
            {
                // An invalid or unknown service name means the service is not installed, which is
                // reported as null. Other failures throw with the last Win32 error.
                var lastError = Marshal.GetLastWin32Error();
                switch (lastError)
                {
                    case ERROR_INVALID_NAME:
                    case ERROR_SERVICE_DOES_NOT_EXIST:
                        return null;
                    default:
                        throw new System.ComponentModel.Win32Exception();
                }
            }

            // The first call passes no buffer to learn the required size. It is expected to fail
            // with ERROR_INSUFFICIENT_BUFFER, so success here or any other error is treated as a
            // failure.
            if (QueryServiceConfig(hService, IntPtr.Zero, 0, out var configSize))
                throw new InvalidOperationException();

            if (Marshal.GetLastWin32Error() != ERROR_INSUFFICIENT_BUFFER)
                throw new System.ComponentModel.Win32Exception();

            config = Marshal.AllocHGlobal((int)configSize);
            if (!QueryServiceConfig(hService, config, configSize, out configSize))
                throw new System.ComponentModel.Win32Exception();

            // Marshalling copies the LPWStr fields into managed strings, so the values stay valid
            // after the buffer is freed in finally.
            var qscBlob = Marshal.PtrToStructure<ServiceConfigInfo>(config);
            // The account name is mapped with a null second argument, where the installer passes a
            // password prompt instead.
            var definition =
                new ServiceDefinition(serviceName, qscBlob.lpBinaryPathName)
                {
                    Credentials = ServerConfigHelpers.MapAccount(qscBlob.lpServiceStartName, null),
                    DisplayName = qscBlob.lpDisplayName
                };
            return definition;
        }
        finally
        {
            if (hSCManager != IntPtr.Zero) CloseServiceHandle(hSCManager);
            if (hService != IntPtr.Zero) CloseServiceHandle(hService);
            // FreeHGlobal ignores IntPtr.Zero, so a return or throw before the allocation needs no
            // extra check here.
            Marshal.FreeHGlobal(config);
        }
    }

    public static ServiceStatus DoStatusOfService(string serviceName)
    {
        return ExecuteCommand(serviceName, c => c.Status);
    }

    /// <summary>
    /// Creates a controller for each call and disposes it once the command returns, so no
    /// controller outlives one operation.
    /// </summary>
    protected static T ExecuteCommand<T>(string serviceName, Func<WindowsServiceController, T> command)
    {
        using var controller = new WindowsServiceController(serviceName);
        return command(controller);
    }

    /// <summary>
    /// Field order mirrors the native QUERY_SERVICE_CONFIGW record, and the default sequential
    /// layout keeps that order; reordering the fields would misread the buffer.
    /// </summary>
    private struct ServiceConfigInfo
    {
        public uint dwServiceType;
        public uint dwStartType;
        public uint dwErrorControl;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string lpBinaryPathName;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string lpLoadOrderGroup;

        public uint dwTagId;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string lpDependencies;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string lpServiceStartName;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string lpDisplayName;
    }

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(IntPtr hSCObject);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenSCManager(string lpMachineName, string lpDatabaseName, uint dwDesiredAccess);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, uint dwDesiredAccess);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryServiceConfig(IntPtr hService, IntPtr intPtrQueryConfig, uint cbBufSize,
                                                  out uint pcbBytesNeeded);

    [DllImport("kernel32.dll")]
    private static extern uint GetLastError();
}

[SupportedOSPlatform("windows")]
public class WindowsServiceManager : WindowsServicesCore
{
    private WindowsServiceManager()
    {
    }

    public static void DoCreateService(ServiceDefinition service)
    {
        // In the Special run context each manager method returns at once without contacting the
        // service manager. The methods that return a status report their target status as reached.
        if (ElevationTools.IsRunContext(RunContext.Special)) return;
        try
        {
            var manager = new Win32ServiceManager();
            manager.CreateOrUpdateService(service);
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            // Error 5 gets an administrator hint. Every Win32 error is logged and then rethrown
            // with its original stack.
            if (e.NativeErrorCode == 5 /*Access is denied*/)
                Serilog.Log.Error("Unable to create or update service - access is denied. Run the command as an Administrator.");
            else
                Serilog.Log.Error("Unable to create or update service: {Error}", e.Message);

            ExceptionExtensions.LogAsError(e);
            throw;
        }
    }

    public static ServiceStatus DoRestartService(string serviceName)
    {
        if (ElevationTools.IsRunContext(RunContext.Special)) return ServiceStatus.Started;
        return ExecuteCommand(serviceName, controller => controller.Restart());
    }

    public static ServiceStatus DoStartService(string serviceName)
    {
        if (ElevationTools.IsRunContext(RunContext.Special)) return ServiceStatus.Started;
        return ExecuteCommand(serviceName, controller => controller.Start());
    }

    public static ServiceStatus DoStopService(string serviceName)
    {
        if (ElevationTools.IsRunContext(RunContext.Special)) return ServiceStatus.Stopped;
        return ExecuteCommand(serviceName, controller => controller.Stop());
    }

    public static void DoMarkDelete(string serviceName)
    {
        if (ElevationTools.IsRunContext(RunContext.Special)) return;
        try
        {
            var manager = new Win32ServiceManager();
            manager.DeleteService(serviceName);
            Serilog.Log.Information("Uninstalled service {Service}", serviceName);
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            ExceptionExtensions.LogAsError(e);
            // Only a missing service (1060) is tolerated, as a warning; access denied and any
            // other error are rethrown after logging.
            switch (e.NativeErrorCode)
            {
                case 5 /*Access is denied*/:
                    Serilog.Log.Error("Unable to uninstall service - access is denied. Run the command as an Administrator.");
                    throw;
                case 1060 /*ERROR_SERVICE_DOES_NOT_EXIST*/:
                    Serilog.Log.Warning("Unable to uninstall service - service {Service} does not exist.", serviceName);
                    break;
                default:
                    Serilog.Log.Error("Unable to uninstall service: {Error}", e.Message);
                    throw;
            }
        }
    }
}
