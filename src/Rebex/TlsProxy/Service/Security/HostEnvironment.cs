
namespace Rebex.TlsProxy.Service.Security;

/// <summary>
/// The command line the Windows service starts this program with (see <see cref="Services.WindowsServices"/>).
/// </summary>
public sealed class HostEnvironment
{
    private readonly ProcessProperties process = new ProcessProperties();

    public static HostEnvironment Current { get; } = new HostEnvironment();

    public string ApplicationFullName => process.ServerFilePath;

    public string ConfigurationPath => ProgramSettings.ConfigFilePath;

    /// <summary>
    /// The program always reads the configuration beside its binary and has no option naming it, so
    /// <paramref name="configurationPath"/> does not go on the command line; the dll does when run through dotnet.
    /// </summary>
    public string GetServiceArguments(string configurationPath, string arguments)
        => process.BuildServerFileArguments(process.ServerFileArguments, arguments);
}
