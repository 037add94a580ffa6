/*
 * Drives one Windows service through the ServiceController API and reports the outcome as the
 * program's own ServiceStatus. Each public operation reads the current status, maps it through
 * AdaptStatus, and then either issues a start or stop command or waits for a pending transition to
 * finish, logging the result. Commands go through ExecuteOrFail, which turns an access-denied
 * error into Unauthorized. Every wait goes through WaitFor, which has a five-second limit and then
 * reads the status again. The instance owns its ServiceController and must be disposed.
 */
using System;
using System.ComponentModel;
using System.Runtime.Versioning;
using System.ServiceProcess;
using Serilog;

namespace Rebex.TlsProxy.Service.Services;

/// <summary>
///     Main tools for handling the Windows Services.
/// </summary>
[SupportedOSPlatform("windows")]
public class WindowsServiceController : IDisposable
{
    /// <summary>
    /// Limit for each single wait. An operation that waits for a pending state and then issues a
    /// command can take up to twice this.
    /// </summary>
    private static readonly TimeSpan _timeout = TimeSpan.FromSeconds(5);
    private readonly ServiceController _controller;
    private readonly string _name;

    /// <summary>
    ///     Construct a new instance of <see cref="WindowsServiceController" />.
    /// </summary>
    /// <param name="serviceName">Name of the service to control.</param>
    public WindowsServiceController(string serviceName)
    {
        _name = serviceName ?? throw new ArgumentNullException(nameof(serviceName));
        // Creating the controller does not check that the service exists; a missing service shows
        // up later as NotFound from Status.
        _controller = new ServiceController(serviceName);
    }

    /// <summary>
    ///     Current status of the service.
    /// </summary>
    public ServiceStatus Status
    {
        get
        {
            try
            {
                // A missing service makes ServiceController throw InvalidOperationException, which
                // is reported as NotFound.
                var status = _controller.Status;
                return AdaptStatus(status);
            }
            catch (InvalidOperationException)
            {
                return ServiceStatus.NotFound;
            }
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        _controller.Dispose();
    }

    /// <summary>
    ///     Try to restart the service.
    /// </summary>
    /// <returns><see cref="ServiceStatus.Started" /> when restart succeeds, otherwise error status.</returns>
    public ServiceStatus Restart()
    {
        // Restart starts the service again only when the stop reached Stopped. Any other result,
        // such as Unauthorized or NotFound, is returned unchanged without a start attempt.
        var status = Stop();
        if (status != ServiceStatus.Stopped) return status;
        return Start();
    }

    /// <summary>
    /// Walks the service to Started through the case labels. Started stops it, Stopping waits until
    /// Stopped, Stopped starts it, and Starting waits until Running and then jumps to the Started
    /// case. A case that ends in any other status breaks out, and the method then logs an error and
    /// returns the current status.
    /// </summary>
    private ServiceStatus ForceRestart()
    {
        switch (Status)
        {
            case ServiceStatus.Stopped:
                return Start();
            case ServiceStatus.Stopping:
                Log.Information("Waiting for service {Service} to stop before starting anew", _name);
                var waitStat = WaitFor(ServiceControllerStatus.Stopped);
                // Repeats this case for as long as the wait still reports Stopping.
                if (waitStat == ServiceStatus.Stopping) goto case ServiceStatus.Stopping;
                if (waitStat == ServiceStatus.Stopped)
                {
                    Log.Information("Service {Service} stopped.", _name);
                    goto case ServiceStatus.Stopped;
                }

                break;
            case ServiceStatus.Started:
                Log.Information("Attempting to restart service {Service}", _name);
                var stat = Stop();
                if (stat == ServiceStatus.Stopping) goto case ServiceStatus.Stopping;
                if (stat == ServiceStatus.Stopped) goto case ServiceStatus.Stopped;
                break;
            case ServiceStatus.Starting:
                while ((waitStat = WaitFor(ServiceControllerStatus.Running)) == ServiceStatus.Starting)
                    Log.Information("Service {Service} is already starting up - waiting for restart",
                                    _name);

                if (waitStat == ServiceStatus.Started) goto case ServiceStatus.Started;
                break;
        }

        var currentStatus = Status;
        Log.Error("Unable to restart service {Service} - service status: {Status}", _name, currentStatus);
        return currentStatus;
    }

    /// <summary>
    ///     Try to start the service.
    /// </summary>
    /// <returns>New status of the service.</returns>
    public ServiceStatus Start()
    {
        switch (Status)
        {
            case ServiceStatus.Starting:
                Log.Information("Service {Service} is starting", _name);
                var status = WaitFor(ServiceControllerStatus.Running);
                LogStartStatus(status);
                return status;
            case ServiceStatus.Stopped:
                Log.Information("Service {Service} is starting", _name);
                // Stopped is the only case that issues a start command at once. Starting only
                // waits, and Stopping waits and then starts.
                status = ExecuteOrFail(c => c.Start(), ServiceControllerStatus.Running);
                LogStartStatus(status);
                return status;
            case ServiceStatus.Stopping:
                Log.Information("Waiting for {Service} to stop before starting anew", _name);
                status = WaitFor(ServiceControllerStatus.Stopped);
                if (status == ServiceStatus.Stopped)
                {
                    Log.Information("Service {Service} stopped - starting again", _name);
                    status = ExecuteOrFail(c => c.Start(), ServiceControllerStatus.Running);
                }

                LogStartStatus(status);
                return status;
            // Started, NotFound and any other status are returned as they are; Started is logged
            // as running and the rest as errors.
            default:
                var currentStatus = Status;
                LogStartStatus(currentStatus);
                return currentStatus;
        }
    }

    /// <summary>
    ///     Stop the service.
    /// </summary>
    /// <returns>New status of the service.</returns>
    public ServiceStatus Stop()
    {
        switch (Status)
        {
            case ServiceStatus.Starting:
                Log.Information("Waiting for service {Service} to start before stopping", _name);
                var waitStat = WaitFor(ServiceControllerStatus.Running);
                if (waitStat == ServiceStatus.Started)
                {
                    Log.Information("Service {Service} started - stopping", _name);
                    // The stop command is sent only once the pending start has completed;
                    // otherwise the wait result is returned.
                    waitStat = ExecuteOrFail(c => c.Stop(), ServiceControllerStatus.Stopped);
                }

                LogStopStatus(waitStat);
                return waitStat;
            case ServiceStatus.Started:
                Log.Information("Service {Service} is stopping", _name);
                var stat = ExecuteOrFail(c => c.Stop(), ServiceControllerStatus.Stopped);
                LogStopStatus(stat);
                return stat;
            case ServiceStatus.Stopping:
                Log.Information("Service {Service} is stopping", _name);
                var finalState = WaitFor(ServiceControllerStatus.Stopped);
                LogStopStatus(finalState);
                return finalState;
            default:
                var currentState = Status;
                LogStopStatus(currentState);
                return currentState;
        }
    }

    /// <summary>
    /// Paused counts as Stopped, ContinuePending as Starting and PausePending as Stopping. All
    /// seven defined ServiceControllerStatus values are mapped, so the NotSupportedException is
    /// reached only for an undefined value.
    /// </summary>
    private static ServiceStatus AdaptStatus(ServiceControllerStatus status)
    {
        switch (status)
        {
            case ServiceControllerStatus.Running:
                return ServiceStatus.Started;

            case ServiceControllerStatus.StartPending:
            case ServiceControllerStatus.ContinuePending:
                return ServiceStatus.Starting;

            case ServiceControllerStatus.StopPending:
            case ServiceControllerStatus.PausePending:
                return ServiceStatus.Stopping;

            case ServiceControllerStatus.Stopped:
            case ServiceControllerStatus.Paused:
                return ServiceStatus.Stopped;
            default:
                throw new NotSupportedException();
        }
    }

    private ServiceStatus ExecuteOrFail(Action<ServiceController> action, ServiceControllerStatus targetStatus)
    {
        try
        {
            // Native error 5 is access denied. That case returns Unauthorized without waiting, and
            // any other exception propagates.
            action(_controller);
        }
        catch (InvalidOperationException e) when ((e.InnerException as Win32Exception)?.NativeErrorCode == 5)
        {
            return ServiceStatus.Unauthorized;
        }

        return WaitFor(targetStatus);
    }

    private ServiceStatus WaitFor(ServiceControllerStatus otherCommandStatus)
    {
        // WaitForStatus throws System.ServiceProcess.TimeoutException when the target is not
        // reached within the limit. Nothing here catches it, so callers get that exception rather
        // than a pending status.
        _controller.WaitForStatus(otherCommandStatus, _timeout);

        return Status;
    }

    private void LogStartStatus(ServiceStatus status)
    {
        if (status == ServiceStatus.Started)
            Log.Information("Service {Service} up and running.", _name);
        else
            Log.Error("Unable to start service {Service} - service status: {Status}", _name, status);
    }

    private void LogStopStatus(ServiceStatus status)
    {
        if (status == ServiceStatus.Stopped)
            Log.Information("Service {Service} is stopped.", _name);
        else
            Log.Error("Unable to stop service {Service} - service status: {Status}", _name, status);
    }
}
