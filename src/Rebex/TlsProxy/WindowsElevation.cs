/*
 * Relaunches the current program with administrator rights on Windows. IsAdministrator checks
 * whether the current token's owner is the built-in Administrators group. When that is false and
 * the Special run context is not active, RestartElevated starts the same executable with the same
 * arguments through the shell's runas verb, which shows the elevation prompt. It then exits the
 * current process with code 0.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using Rebex.TlsProxy.Service.Security;

namespace Rebex.TlsProxy;

[SupportedOSPlatform("windows")]
public static class WindowsElevation
{
	#region Properties

    public static bool IsAdministrator
    {
	    get
	    {
		    var owner = WindowsIdentity.GetCurrent().Owner;
		    if (owner == null) throw new InvalidOperationException();
		    return owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid);
	    }
    }

    #endregion
	
	#region Methods

    public static void RestartElevated(string extraArgument = "--wait-for-keypress")
    {
	    if (!IsAdministrator && !ElevationTools.IsRunContext(RunContext.Special))
	    {
		    var fileName = Process.GetCurrentProcess().MainModule.FileName;
		    IEnumerable<string> arguments = Environment.GetCommandLineArgs();
		    // When the host is dotnet.exe, the first argument is kept and passed to it again.
		    // Otherwise the first argument, the program's own name, is dropped.
		    if (!fileName.EndsWith("dotnet.exe")) arguments = System.Linq.Enumerable.Skip(arguments, 1);
		    // Each argument is handed on as an item of the argument list, so quotes and trailing
		    // backslashes reach the new process unchanged.
		    var argumentList = System.Linq.Enumerable.ToList(arguments);
		    // The extra argument goes last, and a blank value adds nothing.
		    if (!string.IsNullOrWhiteSpace(extraArgument)) argumentList.Add(extraArgument);
		    var processStartInfo = new ProcessStartInfo(fileName, argumentList)
		    {
			    Verb = "runas", 
			    UseShellExecute = true
		    };
		    Process.Start(processStartInfo);
		    // If the user declines the elevation prompt, Process.Start throws a Win32Exception and
		    // this exit is not reached.
		    Environment.Exit(0);
	    }
    }
	
	#endregion
}
