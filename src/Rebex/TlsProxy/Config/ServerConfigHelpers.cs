using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Principal;
using DasMulli.Win32.ServiceUtils;
using Rebex.TlsProxy.Util;
using Rebex.TlsProxy.Util.Acl;

namespace Rebex.TlsProxy.Config
{
    /// <summary>
    /// Windows account helper functions.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class ServerConfigHelpers
    {
        /// <summary>
        /// These are alternative spellings of one account. AnyEquals compares them
        /// case-insensitively, so their order does not matter.
        /// </summary>
        public static readonly string[] ReadPathAccessRightsSystemAccountNames =
        {
            "NT AUTHORITY\\SYSTEM",
            "SYSTEM",
            "LOCALSYSTEM",
            Win32ServiceCredentials.LocalSystem.UserName,
        };

        public static readonly string[] ReadPathAccessRightsLocalServiceAccountNames =
        {
            "NT AUTHORITY\\LOCAL SERVICE",
            Win32ServiceCredentials.LocalService.UserName
        };

        public static readonly string[] ReadPathAccessRightsNetworkServiceAccountNames =
        {
            "NT AUTHORITY\\NETWORK SERVICE",
            Win32ServiceCredentials.NetworkService.UserName
        };

        /// <summary>
        /// Resolves a user name to its identifier. Throws <see cref="KeyNotFoundException"/> if the user can't be resolved.
        /// </summary>
        /// <param name="username">the username to resolve</param>
        /// <returns>the identifier of the user</returns>
        /// <exception cref="KeyNotFoundException">Thrown when the user was not found.</exception>
        [SupportedOSPlatform("windows")]
        public static SecurityIdentifier ResolveUser(string username)
        {
            return ResolveUserToSecurityIdentifier(username) ??
                   throw new KeyNotFoundException($"User '{username}' was not found");
        }

        /// <summary>
        /// Determines whether username is equal to any of the alternative, i.e. when "NT AUTHORITY\SYSTEM" equals to "SYSTEM".
        /// Comparison is case-insensitive.
        /// </summary>
        /// <param name="alternativeUsernames">the alternative names of an account</param>
        /// <param name="username">the username to look up</param>
        /// <returns>true if the username is contained</returns>
        public static bool AnyEquals(string[] alternativeUsernames, string username)
        {
            // A null username equals no entry and yields false.
            return alternativeUsernames.Any(u => string.Equals(username, u, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Performs an OS-dependent mapping from username to <see cref="Win32ServiceCredentials"/>.
        /// </summary>
        /// <param name="username">the username</param>
        /// <param name="promptPassword">function to prompt the password if the username doesn't map to a known account</param>
        /// <returns>the mapped <see cref="Win32ServiceCredentials"/></returns>
        public static Win32ServiceCredentials MapAccount(string username, Func<string> promptPassword = null)
        {
            // Well-known accounts map to built-in credentials that need no password. Only other
            // names reach the password prompt.
            if (AnyEquals(ReadPathAccessRightsSystemAccountNames, username))
            {
                return Win32ServiceCredentials.LocalSystem;
            }
            if (AnyEquals(ReadPathAccessRightsLocalServiceAccountNames, username))
            {
                return Win32ServiceCredentials.LocalService;
            }
            if (AnyEquals(ReadPathAccessRightsNetworkServiceAccountNames, username))
            {
                return Win32ServiceCredentials.NetworkService;
            }

            // Without a prompt function the password stays null.
            var password = promptPassword?.Invoke();
            return new Win32ServiceCredentials(username, password);
        }

        /// <summary>
        /// Resolves a user name into its Security Identifier.
        /// </summary>
        /// <param name="username">the username</param>
        /// <returns>the resolved Security Identifier or null if the account can't be translated</returns>
        /// <exception cref="ArgumentException">the username is not specified</exception>
        [SupportedOSPlatform("windows")]
        public static SecurityIdentifier ResolveUserToSecurityIdentifier(string username)
        {
            // Empty and whitespace-only names are rejected as well, not only null.
            if (string.IsNullOrWhiteSpace(username)) throw new ArgumentNullException(nameof(username));

            // Well-known names are resolved to their fixed SIDs without an account lookup.
            if (AnyEquals(ReadPathAccessRightsSystemAccountNames, username))
            {
                return new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            }
            if (AnyEquals(ReadPathAccessRightsLocalServiceAccountNames, username))
            {
                return new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null);
            }
            if (AnyEquals(ReadPathAccessRightsNetworkServiceAccountNames, username))
            {
                return new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null);
            }

            var account = new NTAccount(username);
            try
            {
                // Translate throws IdentityNotMappedException, a SystemException, for unknown
                // names. Returning null lets ResolveUser turn that into a KeyNotFoundException.
                return (SecurityIdentifier)account.Translate(typeof(SecurityIdentifier));
            }
            catch (SystemException)
            {
                return null;
            }
        }
    }
}
