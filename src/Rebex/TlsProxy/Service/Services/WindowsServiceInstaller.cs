using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Versioning;
using System.ServiceProcess;
using DasMulli.Win32.ServiceUtils;
using Rebex.TlsProxy.Cli;
using Rebex.TlsProxy.Config;
using Rebex.TlsProxy.Service.Security;
using Serilog;
using ServiceStatus = Rebex.TlsProxy.Service.ServiceStatus;

namespace Rebex.TlsProxy.Service.Services;

/// <summary>
///     Main tools for handling the Windows Services.
/// </summary>
[SupportedOSPlatform("windows")]
public class WindowsServiceInstaller
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly ServiceDefinition _definition;

    /// <summary>
    ///     Construct a new instance of <see cref="WindowsServiceInstaller" />.
    /// </summary>
    /// <param name="sd">Service definition to install or manage.</param>
    public WindowsServiceInstaller(ServiceDefinition sd)
    {
        _definition = sd ?? throw new ArgumentNullException(nameof(sd));
    }

    /// <summary>
    ///     Service definition of controlled service.
    /// </summary>
    public ServiceDefinition Definition => _definition;

    /// <summary>
    ///     The real install method that is used when installing service from the command line switch.
    /// </summary>
    /// <param name="svcInstallCli">Parsed options of the command line switch.</param>
    public void Install(SvcInstallCliOptionsBase svcInstallCli)
    {
        // First, set preference for this execution.
        WindowsElevation.RestartElevated("--wait-for-keypress");

        // A blank or whitespace user falls back to the default service account.
        if (string.IsNullOrWhiteSpace(svcInstallCli.ServiceUser))
            svcInstallCli.ServiceUser = SvcInstallCliOptionsBase.DefaultSvcUser;

        var credentials =
            ServerConfigHelpers.MapAccount(svcInstallCli.ServiceUser, () =>
            {
                // An explicit password on the command line skips the interactive prompt. A null
                // from the prompt aborts the install.
                var pwd = svcInstallCli.ServicePassword ??
                          ConsoleInputTools.PromptForPasswordWithConfirmation(
                              $"Enter password for user {svcInstallCli.ServiceUser}: ",
                              "Retype password: ",
                              "Passwords do not match!");

                if (pwd == null) throw ExceptionExtensions.LogAsError(new InvalidOperationException());
                return pwd;
            });

        // Checked after the credentials are built, so an unsupported start mode can fail after the
        // password prompt has already run.
        if (svcInstallCli.StartMode != ServiceStartMode.Automatic &&
            svcInstallCli.StartMode != ServiceStartMode.Manual)
            throw ExceptionExtensions.LogAsError(
                new ArgumentException(
                    "Startup mode can be set only to automatic or manual. " +
                    "Other startup modes are not supported."));

        // Mutates the shared definition passed to the constructor, so the caller's instance sees
        // the new credentials and start mode.
        _definition.Credentials = credentials;
        _definition.AutoStart = svcInstallCli.StartMode == ServiceStartMode.Automatic;

        // Creates or updates, so running this on an existing service overwrites its settings.
        WindowsServiceManager.DoCreateService(_definition);
        Log.Information("Created or updated service {Service}", _definition.ServiceName);
    }

    /// <summary>
    ///     Try to restart the service.
    /// </summary>
    public void Restart()
    {
        WindowsElevation.RestartElevated("--wait-for-keypress");
        // Every command first forces the key-press wait for this execution, then throws unless the
        // service reaches the expected state.
        if (WindowsServiceManager.DoRestartService(_definition.ServiceName) != ServiceStatus.Started)
            throw ExceptionExtensions.LogAsError(new InvalidOperationException("Unable to restart service"));
    }

    /// <summary>
    ///     Try to start the service.
    /// </summary>
    public void Start()
    {
        WindowsElevation.RestartElevated("--wait-for-keypress");
        if (WindowsServiceManager.DoStartService(_definition.ServiceName) != ServiceStatus.Started)
            throw ExceptionExtensions.LogAsError(new InvalidOperationException("Unable to start service"));
    }

    /// <summary>
    ///     Stop the service.
    /// </summary>
    public void Stop()
    {
        WindowsElevation.RestartElevated("--wait-for-keypress");
        if (WindowsServiceManager.DoStopService(_definition.ServiceName) != ServiceStatus.Stopped)
            throw ExceptionExtensions.LogAsError(new InvalidOperationException("Unable to stop service"));
    }

    /// <summary>
    ///     Uninstall definition of the service.
    /// </summary>
    public void Uninstall()
    {
        WindowsElevation.RestartElevated("--wait-for-keypress");
        // A missing service is only logged as a warning, so uninstalling twice does not throw.
        WindowsServiceManager.DoMarkDelete(_definition.ServiceName);
    }

    /// <summary>
    ///     Tell if a service is already registered
    /// </summary>
    /// <returns>Presence of service.</returns>
    public bool IsRegistered()
    {
        // Case-insensitive, matching how the service manager treats service names.
        return ServiceController.GetServices().Any(s =>
                                                       string.Equals(s.ServiceName, _definition.ServiceName,
                                                                     StringComparison.InvariantCultureIgnoreCase));
    }

    /// <summary>
    ///     Present user with suggestion to troubleshoot service start problems.
    /// </summary>
    public static void ReportRuntimeExecutionError(string cliOption)
    {
        ConsoleWriter.WriteLine(ConsoleColor.Red, "Unable to start the service. Please check / try the following:");
        ConsoleWriter.Write(ConsoleColor.White, "- Try starting the application from the command line (");
        ConsoleWriter.Write(ConsoleColor.Cyan, cliOption);
        ConsoleWriter.WriteLine(ConsoleColor.White, ") to see if there are any errors in the configuration file.");
        ConsoleWriter.WriteLine(ConsoleColor.White, "- Ensure the service user has read access to the installation folder and read/write access to 'config' subfolder.");
        ConsoleWriter.WriteLine(ConsoleColor.White, "- Ensure the service user can logon as a service.");
    }
}
