namespace Rebex.TlsProxy.Service.Security;

/// <summary>
/// Contexts in which the program skips work that needs the console or the Service Control Manager.
/// </summary>
public enum RunContext
{
    /// <summary>Service operations are skipped and reported as done; no elevated restart.</summary>
    Special,
    /// <summary>Passwords are not read from the console (<see cref="ElevationTools.PresetPassword"/> is used).</summary>
    NoConsoleInput,
}

/// <summary>
/// Tells in which <see cref="RunContext"/> the program runs. Nothing in this program sets one, so it runs in none.
/// </summary>
public static class ElevationTools
{
    public static bool IsRunContext(RunContext context) => false;

    /// <summary>The password used in <see cref="RunContext.NoConsoleInput"/>; none is set.</summary>
    public static string PresetPassword => null;
}
