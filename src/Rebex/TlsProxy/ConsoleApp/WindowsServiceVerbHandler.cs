/*
 * Runs the interactive Windows service install and uninstall. Both request elevation first and
 * then ask the user questions on the console. Install checks for an existing registration and
 * stops it, prepares the Event Log source and resolves the service account. It grants the
 * log-on-as-service right when missing, warns about missing folder permissions, registers the
 * service with the chosen start mode and can start it. Uninstall stops and removes the service
 * only after confirmation.
 */
using System.Runtime.Versioning;
using System.Security.Principal;
using System.ServiceProcess;
using Rebex.TlsProxy.ConsoleApp;
using Rebex.TlsProxy.ConsoleApp.Cli;
using Rebex.TlsProxy.Service;
using Rebex.TlsProxy;
using Rebex.TlsProxy.Config;
using Rebex.TlsProxy.Logging;
using Rebex.TlsProxy.Service.Services;
using Rebex.TlsProxy.Util.Acl;

namespace Rebex.TlsProxy.ConsoleApp;

/// <summary>
/// CLI verb handler for Windows service install/uninstall.
/// </summary>
[SupportedOSPlatform("windows")]
internal class WindowsServiceVerbHandler
{
    private readonly WindowsServiceInstaller installHandler;
    private readonly ConsoleAppVerbHandler verbHandler;

    /// <summary>
    /// Initializes a new instance of the <see cref="WindowsServiceVerbHandler"/> class.
    /// </summary>
    public WindowsServiceVerbHandler(WindowsServiceInstaller svcInstallHandler, ConsoleAppVerbHandler handler)
    {
        installHandler = svcInstallHandler ?? throw new ArgumentNullException(nameof(svcInstallHandler));
        verbHandler = handler ?? throw new ArgumentNullException(nameof(handler));
    }

    /// <summary>
    /// Registers Windows Service.
    /// </summary>
    public void Install()
    {
        Console.WriteLine("Rebex TLS Proxy installation");
        Console.WriteLine();
        // Elevation is requested before any prompt or service change.
        WindowsElevation.RestartElevated("--wait-for-keypress");

        if (ConsoleWriter.ReadYesNo("Install Rebex TLS Proxy as Windows Service", true))
        {
            InstallService(installHandler);
        }
        else
        {
            Console.WriteLine("You can run the application manually by typing 'tlsproxy run' in the command line.");
        }

        Console.WriteLine();
        ConsoleWriter.WriteLine(ConsoleColor.Green, "Installation completed successfully");
    }

    /// <summary>
    /// Unregisters Windows Service.
    /// </summary>
    public void Uninstall()
    {
        Console.WriteLine("Rebex TLS Proxy uninstaller");
        Console.WriteLine();
        WindowsElevation.RestartElevated("--wait-for-keypress");

        // The success line is printed even when the service is not registered or the user
        // declines.
        UninstallService(installHandler, "Rebex TLS Proxy");

        ConsoleWriter.WriteLine(ConsoleColor.Green, "Uninstallation completed successfully");
    }

    /// <summary>
    /// This always throws, after printing the red message. The Exception return type only lets
    /// callers write "throw ErrorExit(...)" so the compiler sees the path ends.
    /// </summary>
    private Exception ErrorExit(string msg, params object[] args)
    {
        ConsoleWriter.WriteLine(ConsoleColor.Red, msg, args);
        throw ExceptionExtensions.Report(new Exception());
    }

    private void InstallService(WindowsServiceInstaller installer)
    {
        if (ConsoleWriter.RunCheckWithProgress<bool>("Checking existing service", installer.IsRegistered, null))
        {
            if (!ConsoleWriter.ReadYesNo("Service already exists - reinstall", true))
                return;
            // An existing service is stopped before reinstalling; it is not removed here, and the
            // install below runs over it.
            ConsoleWriter.RunActionWithProgress("Stopping service", installer.Stop);
        }

        ConsoleWriter.RunActionWithProgress("Ensuring access to Event Log", LoggingHelper.CreateWindowsEventLog);

        var options = new SvcInstallCliOptions();
        string svcUser = ConsoleWriter.ReadValue("Run the service as user", SvcInstallCliOptions.DefaultSvcUser);
        // The check passes only when the user name resolves to a security identifier.
        var svcId = ConsoleWriter.RunCheckWithProgress<SecurityIdentifier>("Checking user exists", () => ServerConfigHelpers.ResolveUserToSecurityIdentifier(svcUser),
            (sid) => sid != null);
        if (svcId == null)
            throw ErrorExit($"User {svcUser} cannot be found.");
        svcUser = WindowsEffectivePermissions.AccountSidToWindowsAccountString(svcId); // normalizes user name

        bool hasSrvcLogon = ConsoleWriter.RunWithProgressResult<bool>("Checking user can logon as service", () => WindowsEffectivePermissions.HasUserLogOnAsServicePrivilege(svcId),
            (hasPrivilege) => hasPrivilege ? (ConsoleColor.Green, "YES") : (ConsoleColor.Yellow, "NO"));
        // The privilege is granted only when the check found it missing.
        if (!hasSrvcLogon)
            ConsoleWriter.RunActionWithProgress($"Granting {svcUser} logon as service privilege", () => WindowsEffectivePermissions.GrantUserLogOnAsServicePrivilege(svcId));

        // Missing read access only gives a warning, and installation goes on.
        if (!ConsoleWriter.RunCheckWithProgress<bool>("Checking access to installation folder", () => WindowsEffectivePermissions.EffectiveFileAccessMask(svcId, ProgramSettings.BaseDirectory).HasFlag(NativeIO.Read), (hasAccess) => hasAccess))
        {
            Warn($"User {svcUser} does not have read access to {ProgramSettings.BaseDirectory} - the service will not be able to start. Please grant read permissions.");
        }

        // Both read and write are required here, since HasFlag on the combined value fails if
        // either bit is absent. The folder is made first, as the first config save would make it.
        Directory.CreateDirectory(ProgramSettings.ConfigDirectory);
        if (!ConsoleWriter.RunCheckWithProgress<bool>($"Checking access to config folder for {svcUser}", () => WindowsEffectivePermissions.EffectiveFileAccessMask(svcId, ProgramSettings.ConfigDirectory).HasFlag(NativeIO.Read | NativeIO.Write), (hasAccess) => hasAccess))
        {
            Warn(
                $"User {svcUser} does not have read/write access to {ProgramSettings.ConfigDirectory} - the service will not be able to change the config and user database. Please grant read/write permissions.");
        }

        // Only ServiceUser and StartMode come from prompts; every other install option keeps the
        // value from a new SvcInstallCliOptions.
        options.ServiceUser = svcUser;
        options.StartMode = ConsoleWriter.ReadYesNo("Start automatically when system starts", true) ? ServiceStartMode.Automatic : ServiceStartMode.Manual;
        ConsoleWriter.RunActionWithoutSpinner("Installing service", () => installer.Install(options));
        if (ConsoleWriter.ReadYesNo("Start the service immediately", true))
        {
            try
            {
                ConsoleWriter.RunActionWithProgress("Starting service", () =>
                {
                    // Any status other than Started is turned into an InvalidOperationException,
                    // so the step is shown as failed.
                    var res = WindowsServiceManager.DoStartService(installer.Definition.ServiceName);
                    if (res != ServiceStatus.Started)
                        throw new InvalidOperationException("Unable to start service");
                });
            }
            catch (System.ServiceProcess.TimeoutException ex)
            {
                // A start timeout prints a hint to run "tlsproxy.exe run" by hand, then rethrows
                // the timeout as a reported exception. Other exceptions pass through unchanged.
                WindowsServiceInstaller.ReportRuntimeExecutionError("tlsproxy.exe run");
                throw ExceptionExtensions.Report(ex);
            }
        }
    }

    private void UninstallService(WindowsServiceInstaller installer, string name)
    {
        // When the service is not registered, only a message is printed and nothing is changed.
        if (ConsoleWriter.RunCheckWithProgress<bool>($"Checking whether {name} is registered as Windows Service", installer.IsRegistered, null))
        {
            if (ConsoleWriter.ReadYesNo($"Uninstall {name}", true))
            {
                // The service is stopped before it is unregistered.
                ConsoleWriter.RunActionWithProgress("Stopping service", installer.Stop);
                ConsoleWriter.RunActionWithProgress("Uninstalling", installer.Uninstall);
            }
        }
        else
        {
            Console.WriteLine($"{name} is not registered as Windows Service");
        }
    }

    private static void Err(string errMsg)
        => ConsoleWriter.WriteLine(ConsoleColor.Red, errMsg);

    private static void Warn(string warnMsg)
        => ConsoleWriter.WriteLine(ConsoleColor.Yellow, warnMsg);
}
