using System.Diagnostics;

namespace Rebex.TlsProxy;

/// <summary>
/// Represents properties of a process.
/// </summary>
public class ProcessProperties
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ProcessProperties"/> class.
    /// </summary>
    public ProcessProperties ()
    {
        // MainModule can be null, in which case this line throws NullReferenceException.
        string currentProcessFilePath = Process.GetCurrentProcess ().MainModule.FileName;

        // dotnet has probably been used to run the application,
        // therefore tlsproxy.dll must be passed to it in this case
        if (currentProcessFilePath.ToLowerInvariant ().EndsWith ("dotnet.exe"))
        {
            this.ServerFilePath = currentProcessFilePath;
            // The dll path becomes a quoted first argument in BuildServerFileArguments.
            this.ServerFileArguments = Path.Combine (ProgramSettings.BaseDirectory, "tlsproxy.dll");
        }
        else
        {
            // ServerFileArguments stays null here, so only the user arguments are passed.
            this.ServerFilePath = Path.Combine (ProgramSettings.BaseDirectory, "tlsproxy.exe");
        }
    }

    /// <summary>
    /// Gets the path to the file that runs the server.
    /// </summary>
    public string ServerFilePath { get; }

    /// <summary>
    /// Gets the base arguments passed to the file that runs the server, or null when there are none.
    /// </summary>
    public string? ServerFileArguments { get; }

    /// <summary>
    /// Builds the arguments to the server file of current process.
    /// </summary>
    /// <param name="baseArguments">The base arguments to pass.</param>
    /// <param name="additionalArguments">The arguments by the user.</param>
    /// <returns>A <see cref="String" />.</returns>
    public string BuildServerFileArguments (string? baseArguments, string additionalArguments)
    {
        // baseArguments is wrapped in quotes so paths with spaces stay one argument;
        // additionalArguments is passed as given.
        return baseArguments == null ?
            additionalArguments :
            "\"" + baseArguments + "\" " + additionalArguments;
    }

    /// <summary>
    /// Creates and configures a new <see cref="ProcessStartInfo"/> instance.
    /// </summary>
    /// <param name="additionalArguments">The arguments to pass.</param>
    /// <param name="elevate">To run as an administrator.</param>
    /// <returns>The new <see cref="ProcessStartInfo"/>.</returns>
    public ProcessStartInfo CreateProcessStartInfo (string additionalArguments, bool elevate = false)
    {
        return BuildProcessStartInfo (ServerFilePath,
                                      ServerFileArguments,
                                      additionalArguments,
                                      elevate);
    }

    /// <summary>
    /// Creates and configures a new <see cref="ProcessStartInfo"/> instance.
    /// </summary>
    /// <param name="serverFilePath">The file path to run.</param>
    /// <param name="serverFileArguments">The default arguments.</param>
    /// <param name="additionalArguments">The arguments to pass.</param>
    /// <param name="elevate">To run as an administrator.</param>
    /// <returns>The new <see cref="ProcessStartInfo"/>.</returns>
    private ProcessStartInfo BuildProcessStartInfo (
        string serverFilePath, string? serverFileArguments, string additionalArguments, bool elevate = false)
    {
        ProcessStartInfo processStartInfo = new ProcessStartInfo (serverFilePath, BuildServerFileArguments (serverFileArguments, additionalArguments));
        if (elevate)
        {
            // The "runas" verb only takes effect through the shell, which is why shell execution
            // is turned on.
            processStartInfo.UseShellExecute = true;
            processStartInfo.Verb = "runas";
        }
        return processStartInfo;
    }
}
