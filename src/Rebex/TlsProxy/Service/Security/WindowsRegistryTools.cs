using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Rebex.TlsProxy.Service.Security;

/// <summary>
///     Helpers for access to Windows registry.
/// </summary>
[SupportedOSPlatform("windows")]
public static class WindowsRegistryTools
{
    /// <summary>
    ///     Read all sub-keys of supplied registry path.
    /// </summary>
    /// <param name="parentPath">
    ///     Path to the registry key. Should start with a root key abbreviation like <c>HKLM</c>.
    /// </param>
    /// <returns>List of sub-keys, or null if the key doesn't exist.</returns>
    /// <exception cref="FormatException">
    ///     The root key abbreviation or its separator rom key path is missing.
    /// </exception>
    /// <exception cref="NotSupportedException">Unknown root key abbreviation.</exception>
    public static IList<RegistryKey> ReadAllSubKeys(string parentPath)
    {
        // Splits at the first separator only, so "HKLM\Software\X" gives root "HKLM" and key path
        // "Software\X". Both '/' and '\' are accepted.
        var pathSeparatorIndex = parentPath.IndexOfAny(new[] { '/', '\\' });
        if (pathSeparatorIndex == -1) throw new FormatException();

        var rootPath = parentPath[..pathSeparatorIndex];
        var keyPath = parentPath[(pathSeparatorIndex + 1)..];
        var root = DecipherHiveToken(rootPath);
        // The parent key is disposed on return, but the opened sub-keys are not. The caller owns
        // and must dispose each returned RegistryKey.
        using var parent = root.OpenSubKey(keyPath);

        // A missing parent key yields null, not an empty list. A sub-key that vanishes between
        // listing and opening becomes a null entry in the array.
        return parent?.GetSubKeyNames()
                      .Select(parent.OpenSubKey)
                      .ToArray();
    }

    /// <summary>
    /// Only HKLM is recognised, case-insensitively. Any other root token throws
    /// NotSupportedException.
    /// </summary>
    private static RegistryKey DecipherHiveToken(string hive)
    {
        switch (hive.ToUpperInvariant())
        {
            case "HKLM":
                return Registry.LocalMachine;
            default:
                throw new NotSupportedException();
        }
    }
}
