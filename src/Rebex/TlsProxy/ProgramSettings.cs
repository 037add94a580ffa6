/*
 * Gathers process-wide paths and small text helpers. Relative paths resolve against a base
 * directory that is computed once: the executing assembly's folder, or AppContext.BaseDirectory
 * when the assembly has no file location. The static constructor fixes the license file list: the
 * license file in the config directory, then the trial and free license files in the base
 * directory. CheckFolderAccess only logs warnings on Windows.
 */
using Rebex;
using Rebex.Net;
using Rebex.TlsProxy;
using Rebex.TlsProxy.Util;
using Serilog;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Versioning;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Rebex.TlsProxy;

public static class ProgramSettings
{
    #region Constants

    public const string ConfigFileName = "config.yaml";
    public const string LicenseFileName = "license.key";
    public const string FreeLicenseFileName = "license-free.key";
    public const string TrialLicenseFileName = "license-trial.key";

    #endregion

    #region Properties

    public static string ConfigFilePath => Path.Combine(ConfigDirectory, ConfigFileName);

    static readonly ProcessProperties defaultInstance;

    public static ProcessProperties DefaultInstance => defaultInstance;

    static readonly string[] licenseFilePaths;

    public static string[] LicenseFilePaths => licenseFilePaths;

    static readonly char[] quoteChars;

    /// <summary>
    /// The executable name gains ".exe" only on Windows.
    /// </summary>
    public static string ExecutablePath => ResolveFromBaseDirectory("tlsproxy" + (OperatingSystem.IsWindows() ? ".exe" : ""));

    public static string ConfigDirectory => ResolveFromBaseDirectory("config");

    static string baseDirectory;

    /// <summary>
    /// The location is empty when the assembly is not loaded from a file, as in single-file
    /// publishing, so the app context's base directory is used then.
    /// </summary>
    public static string BaseDirectory => baseDirectory ??= string.IsNullOrEmpty(Assembly.GetExecutingAssembly()?.Location) ? AppContext.BaseDirectory : Path.GetDirectoryName(Assembly.GetExecutingAssembly()?.Location);
	
    #endregion

    static ProgramSettings()
    {
	    defaultInstance = new ProcessProperties();
	    quoteChars = new[] { ';', '"' };
	    var licensePath = Path.Combine(ConfigDirectory, LicenseFileName);
	    var freeLicensePath = Path.Combine(BaseDirectory, FreeLicenseFileName);
	    var trialLicensePath = Path.Combine(BaseDirectory, TrialLicenseFileName);
	    licenseFilePaths =
	    [
		    licensePath,
		    trialLicensePath,
		    freeLicensePath,
	    ];

    }

    #region Methods

    public static string ResolveFromBaseDirectory(string path) => ResolvePath(BaseDirectory, path);
    
    public static string ResolveFromCurrentDirectory(string path) => ResolvePath(Directory.GetCurrentDirectory(), path);

    /// <summary>
    /// Null gives null and rooted paths come back unchanged. A relative path is combined and
    /// normalized, so "config" under "/opt/app" gives "/opt/app/config". A SecurityException falls
    /// back to the combined path without normalizing it.
    /// </summary>
    public static string ResolvePath(string directory, string path)
    {
	    if (path == null) return null;
	    if (Path.IsPathRooted(path)) return path;
	    var value = Path.Combine(directory, path);
	    try
	    {
		    return Path.GetFullPath(value);
	    }
	    catch (SecurityException)
	    {
		    return value;
	    }
    }
    
    [SupportedOSPlatform("windows")]
    public static void CheckFolderAccess(string folder, FileAccessRights rights)
    {
	    // A missing folder only logs a warning and skips the rights check.
	    if (!Directory.Exists(folder))
	    {
		    Log.Warning("Specified folder does not exist (yet). User won't be able to access the folder.");
		    return;
	    }

	    // A null result becomes no flags, so nothing is reported. Each of the Read, Write and
	    // Delete flags present is listed as missing in a single warning that names the service
	    // user.
	    var missingRights = Rebex.TlsProxy.Util.Acl.WindowsEffectivePermissions.CalculateServiceFileAccessRights(folder, rights).GetValueOrDefault();
	    var missingAccess = new System.Collections.Generic.List<string>();
	    if (missingRights.HasFlag(FileAccessRights.Read)) missingAccess.Add("read");
	    if (missingRights.HasFlag(FileAccessRights.Write)) missingAccess.Add("write");
	    if (missingRights.HasFlag(FileAccessRights.Delete)) missingAccess.Add("delete");
	    if (missingAccess.Count > 0) Log.Warning("Service user {User:l} does not have " + string.Join(", ", missingAccess) + " access to the specified folder.", Rebex.TlsProxy.Service.Services.WindowsServices.GetServiceUserName(Rebex.TlsProxy.Service.Services.WindowsServices.ProductionServiceDefinition(false)));
    }

    public static string FormatWithName(string value, string name)
    {
	    // FormatWithName("abc", "Main") gives "Main (abc)". A blank name returns the value alone.
	    if (string.IsNullOrWhiteSpace(name)) return value;
	    return name + " (" + value + ")";
    }

    public static string QuoteIfNeeded(string value)
    {
	    // Quotes only values that contain a semicolon or a double quote, so a;b becomes "a;b".
	    // Backslashes are doubled before quotes are escaped, so a"b becomes "a\"b" and the added
	    // backslashes are not doubled again.
	    if (value.IndexOfAny(quoteChars) < 0) return value;
	    return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }
    
	#endregion
}
