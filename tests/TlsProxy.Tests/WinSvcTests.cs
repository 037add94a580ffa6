/*
 * Exercises the Windows service commands and the service object without a Service Control Manager.
 * It covers parsing of the service verbs, the generated service definition, how accounts are
 * mapped to credentials, and the start and stop life cycle. The service takes a factory delegate
 * that starts the proxy and returns an IDisposable, so the tests put counters in place of the real
 * proxy.
 */
using System.Reactive.Disposables;
using DasMulli.Win32.ServiceUtils;
using Rebex.TlsProxy.Cli;
using Rebex.TlsProxy.Config;
using Rebex.TlsProxy.ConsoleApp;
using Rebex.TlsProxy.ConsoleApp.Cli;
using Rebex.TlsProxy.Service.Services;
using Xunit;

namespace TlsProxy.Tests;

/// <summary>
/// The Windows service verbs as far as they run without a Service Control Manager.
/// </summary>
public class WinSvcTests
{
    /// <summary>
    /// The verb classes offered to the parser; a two-word command such as "svc start" has to
    /// resolve to one class among them.
    /// </summary>
    private static readonly Type[] ServiceVerbTypes =
    [
        typeof(InstallCliOptions), typeof(UninstallCliOptions), typeof(SvcInstallCliOptions), typeof(SvcUninstallCliOptions),
        typeof(SvcStartCliOptions), typeof(SvcStopCliOptions), typeof(SvcRestartCliOptions),
    ];

    [Theory]
    [InlineData("install", typeof(InstallCliOptions))]
    [InlineData("uninstall", typeof(UninstallCliOptions))]
    [InlineData("svc install", typeof(SvcInstallCliOptions))]
    [InlineData("svc uninstall", typeof(SvcUninstallCliOptions))]
    [InlineData("svc start", typeof(SvcStartCliOptions))]
    [InlineData("svc stop", typeof(SvcStopCliOptions))]
    [InlineData("svc restart", typeof(SvcRestartCliOptions))]
    public void ServiceVerbsParseIntoTheirClasses(string command, Type verbType)
    {
        // Splitting on spaces passes "svc" and the sub-verb as separate arguments, as a shell
        // would.
        Assert.IsType(verbType, CliParser.Parse<VerbOptionsBase>(ServiceVerbTypes, command.Split(' ')));
    }

    [Fact]
    public void CommandStringOfMultiWordVerb()
    {
        Assert.Equal("tlsproxy svc restart", CliParser.GetCommandString(typeof(SvcRestartCliOptions)));
    }

    [Fact]
    public void ServiceRunsThisProgramUnderTheNameItIsHostedWith()
    {
        var definition = WindowsServices.GeneratedServiceDefinition;

        Assert.Equal("RebexTlsProxy", definition.ServiceName);
        // The service object reports the same name the definition installs it under; a factory
        // returning null is enough because nothing is started.
        Assert.Equal(definition.ServiceName, new ProxyWindowsService(() => null).ServiceName);
        // The binary, quoted, then the dll when run through dotnet.
        Assert.Matches(@"^""[^""]+""( ""[^""]+\.dll"")? run --run-as-service$", definition.BinaryPath);
    }

    [Theory]
    [InlineData(@"NT AUTHORITY\NetworkService", @"NT AUTHORITY\NetworkService", null)]
    [InlineData("localsystem", null, null)]
    [InlineData(@"NT AUTHORITY\LOCAL SERVICE", @"NT AUTHORITY\LocalService", null)]
    [InlineData(@"EXAMPLE\proxy", @"EXAMPLE\proxy", "secret")]
    public void ServiceAccountAsksPasswordOnlyForOtherThanBuiltInAccounts(string account, string? user, string? password)
    {
        var asked = false;
        var credentials = ServerConfigHelpers.MapAccount(account, () => { asked = true; return "secret"; });

        Assert.Equal(new Win32ServiceCredentials(user, password), credentials);
        Assert.Equal(password != null, asked);
    }

    [Fact]
    public void ServiceStartRunsTheProxyOnceAndStopDisposesIt()
    {
        var runs = 0;
        var disposed = false;
        var service = new ProxyWindowsService(() => { runs++; return Disposable.Create(() => disposed = true); });

        service.Start([], null);
        // A second Start while the service is running must not call the factory again.
        service.Start([], null);
        Assert.Equal(1, runs);
        service.Stop();
        Assert.True(disposed);
        // A factory that returns null makes Start throw.
        Assert.Throws<InvalidOperationException>(() => new ProxyWindowsService(() => null).Start([], null));
    }
}
