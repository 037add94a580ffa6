using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Principal;
using DasMulli.Win32.ServiceUtils;
using Rebex.TlsProxy.Config;
using Rebex.TlsProxy.Service.Security;

namespace Rebex.TlsProxy.Service.Services;

/// <summary>
///     Extensions for managing the Windows service.
/// </summary>
[SupportedOSPlatform("windows")]
public static partial class WindowsServices
{
    /// <summary>
    /// Caches the installed definition after the first read. A null result, meaning the service is
    /// not installed, is cached too.
    /// </summary>
    private static bool _usingRealService;
    private static ServiceDefinition _productionServiceDefinition;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private static readonly ServiceDefinition _serviceDefinition;

    static WindowsServices()
    {
        var environment = HostEnvironment.Current;
        // The service command line quotes the executable path and appends the configuration path
        // and the run-as-service arguments.
        _serviceDefinition = new ServiceDefinition("RebexTlsProxy",
            $"\"{environment.ApplicationFullName}\" {environment.GetServiceArguments(environment.ConfigurationPath, "run --run-as-service")}")
        {
            DisplayName = "Rebex TLS Proxy",
            Description = "Rebex TLS Proxy"
        };
    }

    /// <summary>
    ///     Definition of service that is running in this execution.
    /// </summary>
    /// <remarks>
    ///     This definition isn't read from real service machinery but from code and thus can be in direct conflict with
    ///     production service if they differ.
    /// </remarks>
    public static ServiceDefinition GeneratedServiceDefinition => _serviceDefinition;

    /// <summary>
    ///     Definition of the service that was installed on machine or null if service isn't installed actually.
    /// </summary>
    public static ServiceDefinition ProductionServiceDefinition(bool recheck = false)
    {
        // Pass recheck after installing or removing the service, or this returns the stale cached
        // value.
        if (recheck || !_usingRealService)
        {
            _productionServiceDefinition = WindowsServicesCore.ReadProductionServiceDefinition("RebexTlsProxy");
            _usingRealService = true;
        }

        return _productionServiceDefinition;
    }

    /// <summary>
    ///     Get full account name from service definition.
    /// </summary>
    /// <param name="sd">Service definition to read user name from.</param>
    /// <returns>Value of the user name that the service operates under.</returns>
    public static string GetServiceUserName(this ServiceDefinition sd)
    {
        if (sd == null) throw new ArgumentNullException(nameof(sd));

        // LocalSystem credentials are compared as a whole value and mapped to "SYSTEM". Any other
        // account returns its stored user name.
        return sd.Credentials == Win32ServiceCredentials.LocalSystem
            ? SystemServiceUser
            : sd.Credentials.UserName;
    }

    /// <summary>
    ///     Get viable <see cref="SecurityIdentifier" /> for Service account.
    /// </summary>
    /// <param name="sd">Service definition to get SID for.</param>
    /// <returns>SID to use to set SDDL.</returns>
    public static SecurityIdentifier GetAndVerifyServiceAccountSid(this ServiceDefinition sd)
    {
        if (sd == null) throw new ArgumentNullException(nameof(sd));

        return ServerConfigHelpers.ResolveUserToSecurityIdentifier(GetServiceUserName(sd));
    }
}
