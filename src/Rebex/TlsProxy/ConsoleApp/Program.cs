/*
 * Entry point. It sets up a startup logger, parses the command line into a verb, builds the
 * dependency-injection container and hands the verb to ConsoleAppVerbHandler. The run verb swaps
 * in file logging, plus coloured console logging when not a service, and an audit logger; other
 * verbs log to the console. On Windows, service mode runs the handler inside a Win32 service host.
 * Otherwise the handler runs directly and WaitForExit holds the returned proxy until Ctrl+C or end
 * of input. Errors become exit code -1, and logs are always flushed before an optional key-press
 * wait.
 */
using System.Reflection;
using Castle.Core;
using Castle.MicroKernel.ComponentActivator;
using DasMulli.Win32.ServiceUtils;
using FluentValidation;
using Rebex.TlsProxy;
using Rebex.TlsProxy.Cli;
using Rebex.TlsProxy.Config;
using Rebex.TlsProxy.ConsoleApp;
using Rebex.TlsProxy.ConsoleApp.Cli;
using Rebex.TlsProxy.Logging;
using Rebex.TlsProxy.Service.Logging;
using Serilog;
using Serilog.Core;
using Serilog.Formatting.Display;
using TlsProxyHost;

namespace Rebex.TlsProxy.ConsoleApp;

/// <summary>
/// Program Entrance
/// </summary>
internal class Program
{
    private const string DefaultFileName = "tlsproxy-{Date}.log";
    private const string LogTemplate = "{Timestamp:HH:mm:ss} {Level:u3} {Message}{NewLine}{Exception}";

    static int Main(string[] args)
    {
        // initialize Serilog logger as soon as possible
        Log.Logger = LoggingHelper.CreateStartupLogger(CliParser.IsRunningAsService(args));

        bool waitForKeyPress = false;
        try
        {
            var options = CliParser.Parse<VerbOptionsBase>(ConsoleAppVerbHandler.SupportedVerbTypes, args);
            if (options == null)
            {
                // A null result means parsing failed, and the process ends with -1 without
                // building the container.
                return -1;
            }
        
            var kernel = DependencyInjection.CreateContainer().Kernel;
            var handler = new ConsoleAppVerbHandler(kernel);

            if (options is RunCliOptions)
            {
                // for run operation, override logging on config side
                Log.Information("Running: {Location:l} on {MachineName:l}.", ProgramSettings.ExecutablePath, Environment.MachineName);
                Log.Information("Loading config: {Config:l}.", ProgramSettings.ConfigFilePath);
                // The configuration comes from the container, so a failure to load it shows up as
                // a ComponentActivatorException in the catch below.
                var config = KernelExtensions.GetInstance<TlsProxyConfiguration>(kernel);
                // A service has no console, so only the file logger is used. An interactive run
                // writes to both the file and the coloured console.
                Log.Logger = options.RunAsService ?
                    LoggingHelper.CreateFileLogger(config.Logging, DefaultFileName) :
                    LoggingHelper.Combine(new Logger[] { LoggingHelper.CreateFileLogger(config.Logging, DefaultFileName), LoggingHelper.CreateColoredConsoleLogger(options.LogLevel, LogTemplate) });

                // use different configuration for audit
                AccessLogger.ConfiguredLogger = LoggingHelper.CreateAccessFileLogger(config.Logging, "tlsproxy-audit-{Date}.log");
            }
            else
            {
                // for all other operations, use logging on console side
                Log.Logger = LoggingHelper.CreateConsoleLogger(options.LogLevel);
            }

            if (options.RunAsService && OperatingSystem.IsWindows())
            {
                // The verb is only run when the service host invokes the callback; on this path
                // nothing waits for a key press.
                var serviceHost = new ProxyWindowsService(() => handler.HandleVerb(options));
                var tlsProxyService = new Win32ServiceHost(serviceHost);
                tlsProxyService.Run();
            }
            else
            {
                // This is set only here, so the key-press prompt in finally never appears in
                // Windows service mode.
                waitForKeyPress = options.WaitForKeyPressUponExit;
                var proxy = handler.HandleVerb(options);
                WaitForExit(proxy, options.RunAsService);
            }
        }
        catch (ComponentActivatorException ex) // composition root
        {
            // Each step unwraps one level only when the type matches exactly, and a mismatch gives
            // null, which falls back to ex. E.g. ComponentActivatorException → Exception →
            // TargetInvocationException → X logs X.
            var innerException = GetSpecificException<TargetInvocationException>(GetSpecificException<Exception>(GetSpecificException<ComponentActivatorException>(ex))) ?? ex;
            Log.Error(innerException, "An exception occurred during initialization of required services");
            return -1;
        }
        catch (ValidationException ex)
        {
            // The message is logged only when UpdateIsReported returns false.
            if (!ExceptionExtensions.UpdateIsReported(ex, true))
                Log.Error("{ValidationError:l}", ex.Message);
            return -1;
        }
        catch (Exception ex)
        {
            if (!ExceptionExtensions.UpdateIsReported(ex, true))
                Log.Error(ex, ex.Message);
            return -1;
        }
        finally
        {
            // Logs are flushed before the prompt, so all output is written even if the user closes
            // the window at the prompt. The early return -1 paths also pass through here.
            Log.CloseAndFlush();
            if (waitForKeyPress)
            {
                Console.WriteLine("Press any key to exit");
                Console.ReadKey(true);
            }
        }

        return 0;
    }

    /// <summary>
    /// Keeps main thread busy while proxy is running.
    /// If the program is a console application, it waits until ctrl+c is hit.
    /// </summary>
    /// <param name="proxy">Running proxy.</param>
    /// <param name="runAsService">Indication that the code runs as service.</param>
    private static void WaitForExit(IDisposable? proxy, bool runAsService)
    {
        // A null proxy, as with verbs that start no listeners, means there is nothing to wait for
        // or dispose.
        if (proxy == null)
            return;

        var waiter = new TaskCompletionSource();

        Console.WriteLine("Press Ctrl+C to exit ...");
        Console.CancelKeyPress += (_, ea) =>
        {
            // Cancelling the event keeps the process from ending at once, so the proxy below is
            // still disposed.
            ea.Cancel = true;
            waiter.TrySetCanceled();
        };

        if (runAsService)
        {
            // As a service only Ctrl+C ends the wait; the cancelled task's exception from Wait is
            // swallowed.
            try { waiter.Task.Wait(); } catch { /* Nothing */ }
        }
        else
        {
            // Typed lines are ignored; the background loop ends only when input closes (ReadLine
            // returns null) or the waiter completes.
            var cmdWaiter = Task.Run(() => { while (!waiter.Task.IsCompleted) { if (Console.ReadLine() == null) { return; } } });
            try { Task.WaitAny(waiter.Task, cmdWaiter); } catch { /* Nothing */ }
        }

        try
        {
            // Errors during shutdown are swallowed, so exit still goes through Main's normal
            // return.
            proxy.Dispose();
        }
        catch
        {
            // Nothing
        }
    }

    /// <summary>
    /// The type test is exact, so subclasses of TException do not match and give null.
    /// </summary>
    internal static Exception? GetSpecificException<TException>(Exception? ex)
        => ex != null && ex.GetType() == typeof(TException) ? ex.InnerException : null;
}
