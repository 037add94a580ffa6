/*
 * Adapts a factory of long-running work to the Win32 service interface: Start calls the factory
 * and keeps the returned disposable, and Stop disposes it and clears it so a later Start can run
 * the factory again.
 */
namespace Rebex.TlsProxy.ConsoleApp;

public class ProxyWindowsService : DasMulli.Win32.ServiceUtils.IWin32Service
{
    public string ServiceName => "RebexTlsProxy";

    private System.IDisposable runner;
    private readonly System.Func<System.IDisposable> runnerFunc;

    public ProxyWindowsService(System.Func<System.IDisposable> runnerFunc)
    {
        this.runnerFunc = runnerFunc ?? throw new System.ArgumentNullException("runnerFunc");
    }

    public void Start(string[] startupArguments, DasMulli.Win32.ServiceUtils.ServiceStoppedCallback serviceStoppedCallback)
    {
        // A second Start while work is running is ignored, so the factory is never invoked twice.
        if (runner != null) return;

        runner = runnerFunc();
        if (runner == null)
            throw new System.InvalidOperationException("We expect long-running action.");
    }

    public void Stop()
    {
        runner?.Dispose();
        runner = null;
    }
}
