/*
 * Maps a parsed command-line verb object to the action it stands for, resolving the needed
 * services from a Castle Windsor kernel only when that verb runs. SupportedVerbTypes is the list
 * of verb classes offered to the parser, and HandleVerb then matches the parsed object by its
 * type. Common verbs are matched first, and the Windows service verbs only inside an
 * OperatingSystem.IsWindows check, so both the type list and the dispatch agree with the
 * Windows-only attributes. Only 'run' returns something long-lived: the object that keeps the
 * proxy running, which the caller disposes to stop it; every other verb finishes its work and
 * returns null.
 */
using Castle.MicroKernel;
using Rebex.TlsProxy.Cli;
using Rebex.TlsProxy.Config;
using Rebex.TlsProxy.ConsoleApp.Cli;
using Rebex.TlsProxy.Core;
using Rebex.TlsProxy.Service.Services;

namespace Rebex.TlsProxy.ConsoleApp;

/// <summary>
/// Offers the verbs of the console application and runs the handler of a parsed verb.
/// </summary>
public class ConsoleAppVerbHandler
{
    /// <summary>
    /// The verb classes the command line is parsed into; the Windows service verbs only on Windows.
    /// </summary>
    public static readonly Type[] SupportedVerbTypes = OperatingSystem.IsWindows()
        ? [.. CommonVerbTypes(), .. WindowsVerbTypes()]
        : CommonVerbTypes();

    /// <summary>
    /// IssueTrial, IssueFree and IssuePro options all reach the single IssueLicenseCliOptions case
    /// in HandleVerb, so they must derive from that type or they fall through to
    /// NotSupportedException.
    /// </summary>
    private static Type[] CommonVerbTypes() =>
    [
        typeof(DefaultCliOptions),
        typeof(RunCliOptions),
        typeof(TunnelAddCliOptions),
        typeof(TunnelListCliOptions),
        typeof(TunnelRemoveCliOptions),
        typeof(CertGenCliOptions),
        typeof(CertInfoCliOptions),
        typeof(TlsInfoCliOptions),
        typeof(IssueTrialCliOptions),
        typeof(IssueFreeCliOptions),
        typeof(IssueProCliOptions),
    ];

    /// <summary>
    /// InstallCliOptions and UninstallCliOptions go to WindowsServiceVerbHandler, while the Svc
    /// types are matched through their abstract bases and go to WindowsServiceInstaller.
    /// </summary>
    private static Type[] WindowsVerbTypes() =>
    [
        typeof(InstallCliOptions),
        typeof(UninstallCliOptions),
        typeof(SvcInstallCliOptions),
        typeof(SvcUninstallCliOptions),
        typeof(SvcStartCliOptions),
        typeof(SvcStopCliOptions),
        typeof(SvcRestartCliOptions),
    ];

    private readonly IKernel kernel;

    public ConsoleAppVerbHandler(IKernel kernel)
    {
        // Fails at construction on a null kernel, because most verbs resolve their handler through
        // it.
        this.kernel = kernel ?? throw new ArgumentNullException(nameof(kernel));
    }

    /// <summary>
    /// Runs the verb. Returns the running proxy for 'run' (disposing it stops the proxy), null for the other verbs.
    /// </summary>
    public IDisposable HandleVerb(VerbOptionsBase options)
    {
        // C# takes the first matching case, so the guarded DefaultCliOptions cases must come
        // before the bare one; when both ShowVersion and ShowLicense are set, only the version is
        // shown.
        switch (options)
        {
            case DefaultCliOptions o when o.ShowVersion:
                Console.WriteLine($"{nohxi.ProductName} {nohxi.liyii}");
                return null;
            case DefaultCliOptions o when o.ShowLicense:
                Licensing.Cli.LicenseVerbHandler.ShowLicense();
                return null;
            case DefaultCliOptions:
                VerbOptionsBase.DisplayDefaultHelp();
                return null;

            case RunCliOptions:
                Licensing.Cli.LicenseVerbHandler.CheckLicense();
                // The license is checked before the runner is resolved, and the runner's result is
                // returned unchanged, so the caller owns it.
                return kernel.GetInstance<ServiceRunner>().Run(new ProxySettings { FailWithoutListeners = true });

            case TunnelAddCliOptions o:
                kernel.GetInstance<ConfigurationState>().AddTunnel(o.ToTunnel());
                return null;
            case TunnelListCliOptions o:
                kernel.GetInstance<ConfigurationState>().ListTunnels(o.Verbose);
                return null;
            // Name is tested before Index, so when both are given only the name is used; with
            // neither, the third case reports a validation error rather than an unsupported verb.
            case TunnelRemoveCliOptions { Name: not null } o:
                kernel.GetInstance<ConfigurationState>().RemoveTunnelsByName(o.Name);
                return null;
            case TunnelRemoveCliOptions { Index: not null } o:
                kernel.GetInstance<ConfigurationState>().RemoveTunnelAt(o.Index.Value);
                return null;
            case TunnelRemoveCliOptions:
                throw new FluentValidation.ValidationException("Specify the tunnel to remove by --name or --index.");

            case CertGenCliOptions o:
                kernel.GetInstance<GenerateCertVerbHandler>().Generate(o);
                return null;
            case CertInfoCliOptions o:
                kernel.GetInstance<CertInfoVerbHandler>().Show(o);
                return null;
            case TlsInfoCliOptions:
                new TlsInfoVerbHandler().Show();
                return null;

            case IssueLicenseCliOptions o:
                Licensing.Cli.LicenseVerbHandler.Issue(o);
                return null;
        }

        // Reached only when no common case matched; on other platforms every remaining verb ends
        // in the NotSupportedException below.
        if (OperatingSystem.IsWindows())
        {
            switch (options)
            {
                case InstallCliOptions:
                    kernel.GetInstance<WindowsServiceVerbHandler>().Install();
                    return null;
                case UninstallCliOptions:
                    kernel.GetInstance<WindowsServiceVerbHandler>().Uninstall();
                    return null;
                // These cases test the abstract bases, so any concrete svc verb is caught here;
                // start, stop and restart choose their action themselves through Run.
                case SvcInstallCliOptionsBase o:
                    ServiceInstaller().Install(o);
                    return null;
                case SvcUninstallCliOptionsBase:
                    ServiceInstaller().Uninstall();
                    return null;
                case SvcStartStopCliOptionsBase o:
                    o.Run(ServiceInstaller());
                    return null;
            }
        }

        // Also reached for a type in SupportedVerbTypes that has no case above.
        throw new NotSupportedException($"Verb {options.GetType().Name} is not supported.");
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private WindowsServiceInstaller ServiceInstaller() => kernel.GetInstance<WindowsServiceInstaller>(nohxi.ServiceName);
}
