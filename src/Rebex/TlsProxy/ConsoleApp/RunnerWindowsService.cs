/*
 * Adapts a runner factory to the Windows service interface under the fixed service name
 * RebexTlsProxy. Start creates the runner through the factory and keeps it as a disposable, and
 * Stop disposes and clears it, so a start after a stop creates a fresh runner.
 */
using System;
using DasMulli.Win32.ServiceUtils;

namespace Rebex.TlsProxy.ConsoleApp
{
    public class RunnerWindowsService : IWin32Service
    {
        private IDisposable runningAction;
        private readonly Func<IDisposable> runnerFactory;

        public RunnerWindowsService(Func<IDisposable> runnerFunc)
        {
            runnerFactory = runnerFunc ?? throw new ArgumentNullException(nameof(runnerFunc));
        }

        public void Start(string[] startupArguments, ServiceStoppedCallback serviceStoppedCallback)
        {
            // A second Start while a runner is held does nothing.
            if (runningAction != null)
                return;

            runningAction = runnerFactory();
            // A null from the factory throws, leaving no runner stored.
            if (runningAction == null)
                throw new InvalidOperationException("We expect long-running action.");
        }

        public void Stop()
        {
            runningAction?.Dispose();
            runningAction = null;
        }

        public string ServiceName => "RebexTlsProxy";
    }
}
