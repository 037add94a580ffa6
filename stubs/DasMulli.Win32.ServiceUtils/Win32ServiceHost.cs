// Stand-in for DasMulli.Win32.ServiceUtils (no registry serves it here): the service contract and the host that
// runs it inside the Windows Service Control Manager, built on System.ServiceProcess.ServiceBase.
using System.ServiceProcess;

namespace DasMulli.Win32.ServiceUtils;

/// <summary>Lets a service report that it stopped on its own.</summary>
public delegate void ServiceStoppedCallback();

/// <summary>A service run by <see cref="Win32ServiceHost"/>.</summary>
public interface IWin32Service
{
    string ServiceName { get; }

    void Start(string[] startupArguments, ServiceStoppedCallback serviceStoppedCallback);

    void Stop();
}

/// <summary>Runs an <see cref="IWin32Service"/> as the service of this process.</summary>
public sealed class Win32ServiceHost
{
    private readonly IWin32Service service;

    public Win32ServiceHost(IWin32Service service)
    {
        this.service = service ?? throw new ArgumentNullException(nameof(service));
    }

    /// <summary>Blocks until the Service Control Manager stops the service; returns its exit code.</summary>
    public int Run()
    {
        using var host = new Host(service);
        ServiceBase.Run(host);
        return host.ExitCode;
    }

    private sealed class Host : ServiceBase
    {
        private readonly IWin32Service service;

        public Host(IWin32Service service)
        {
            this.service = service;
            ServiceName = service.ServiceName;
            CanStop = true;
        }

        protected override void OnStart(string[] args) => service.Start(args, Stop);

        protected override void OnStop() => service.Stop();
    }
}
