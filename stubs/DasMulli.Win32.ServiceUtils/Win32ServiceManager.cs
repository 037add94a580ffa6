// Stand-in for DasMulli.Win32.ServiceUtils (no registry serves it here): service definition, account and the
// registration of a service through the Service Control Manager API of advapi32; its failures are Win32Exception.
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace DasMulli.Win32.ServiceUtils;

/// <summary>The account a service runs as; built-in accounts have no password.</summary>
public readonly record struct Win32ServiceCredentials(string UserName, string Password)
{
    /// <summary>The Service Control Manager takes a missing account as LocalSystem.</summary>
    public static Win32ServiceCredentials LocalSystem => new(null, null);

    public static Win32ServiceCredentials LocalService => new(@"NT AUTHORITY\LocalService", null);

    public static Win32ServiceCredentials NetworkService => new(@"NT AUTHORITY\NetworkService", null);
}

/// <summary>What a service is registered with.</summary>
public sealed class ServiceDefinition
{
    public ServiceDefinition(string serviceName, string binaryPath)
    {
        ServiceName = serviceName;
        BinaryPath = binaryPath;
    }

    public string ServiceName { get; }

    /// <summary>The command line the Service Control Manager starts the service with.</summary>
    public string BinaryPath { get; }

    public string DisplayName { get; set; }

    public string Description { get; set; }

    public Win32ServiceCredentials Credentials { get; set; } = Win32ServiceCredentials.LocalSystem;

    public bool AutoStart { get; set; }
}

/// <summary>Creates, updates and deletes services of the local Service Control Manager.</summary>
public sealed class Win32ServiceManager
{
    private const uint SC_MANAGER_CONNECT = 0x1, SC_MANAGER_CREATE_SERVICE = 0x2;
    private const uint SERVICE_ALL_ACCESS = 0xF01FF, DELETE = 0x10000;
    private const uint SERVICE_WIN32_OWN_PROCESS = 0x10, SERVICE_AUTO_START = 2, SERVICE_DEMAND_START = 3, SERVICE_ERROR_NORMAL = 1;
    private const uint SERVICE_CONFIG_DESCRIPTION = 1;
    private const int ERROR_SERVICE_DOES_NOT_EXIST = 1060;

    /// <summary>Registers the service, or changes the registration of an existing one; does not start it.</summary>
    public void CreateOrUpdateService(ServiceDefinition definition)
    {
        var manager = Check(OpenSCManager(null, null, SC_MANAGER_CONNECT | SC_MANAGER_CREATE_SERVICE));
        try
        {
            var startType = definition.AutoStart ? SERVICE_AUTO_START : SERVICE_DEMAND_START;
            // Built-in accounts take an empty password; LocalSystem must be named for a change to reach it.
            var user = definition.Credentials.UserName ?? "LocalSystem";
            var password = definition.Credentials.Password ?? "";
            var service = OpenService(manager, definition.ServiceName, SERVICE_ALL_ACCESS);
            var exists = service != IntPtr.Zero;
            if (!exists && Marshal.GetLastPInvokeError() == ERROR_SERVICE_DOES_NOT_EXIST)
                service = Check(CreateService(manager, definition.ServiceName, definition.DisplayName, SERVICE_ALL_ACCESS,
                    SERVICE_WIN32_OWN_PROCESS, startType, SERVICE_ERROR_NORMAL, definition.BinaryPath, null, IntPtr.Zero,
                    null, user, password));
            else if (!exists)
                throw new Win32Exception();
            try
            {
                if (exists)
                    Check(ChangeServiceConfig(service, SERVICE_WIN32_OWN_PROCESS, startType, SERVICE_ERROR_NORMAL,
                        definition.BinaryPath, null, IntPtr.Zero, null, user, password, definition.DisplayName));
                var description = new ServiceDescription { Description = definition.Description };
                Check(ChangeServiceConfig2(service, SERVICE_CONFIG_DESCRIPTION, ref description));
            }
            finally
            {
                CloseServiceHandle(service);
            }
        }
        finally
        {
            CloseServiceHandle(manager);
        }
    }

    /// <summary>Marks the service for deletion; it goes once it stops and no handle is open to it.</summary>
    public void DeleteService(string serviceName)
    {
        var manager = Check(OpenSCManager(null, null, SC_MANAGER_CONNECT));
        try
        {
            var service = Check(OpenService(manager, serviceName, DELETE));
            try
            {
                Check(DeleteServiceNative(service));
            }
            finally
            {
                CloseServiceHandle(service);
            }
        }
        finally
        {
            CloseServiceHandle(manager);
        }
    }

    private static IntPtr Check(IntPtr handle) => handle != IntPtr.Zero ? handle : throw new Win32Exception();

    private static void Check(bool success)
    {
        if (!success) throw new Win32Exception();
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ServiceDescription
    {
        public string Description;
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenSCManager(string machineName, string databaseName, uint desiredAccess);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenService(IntPtr manager, string serviceName, uint desiredAccess);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateService(IntPtr manager, string serviceName, string displayName, uint desiredAccess,
        uint serviceType, uint startType, uint errorControl, string binaryPath, string loadOrderGroup, IntPtr tagId,
        string dependencies, string serviceStartName, string password);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ChangeServiceConfig(IntPtr service, uint serviceType, uint startType, uint errorControl,
        string binaryPath, string loadOrderGroup, IntPtr tagId, string dependencies, string serviceStartName,
        string password, string displayName);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ChangeServiceConfig2(IntPtr service, uint infoLevel, ref ServiceDescription info);

    [DllImport("advapi32.dll", EntryPoint = "DeleteService", SetLastError = true)]
    private static extern bool DeleteServiceNative(IntPtr service);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(IntPtr handle);
}
