using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using Rebex.TlsProxy.Util.Acl.Native;

namespace Rebex.TlsProxy.Util.Acl
{
    /// <summary>
    /// Windows Service Rights helper class.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class ServiceRights
    {
        /// <summary>
        /// The logon as service right.
        /// </summary>
        public const string SeServiceLogonRight = "SeServiceLogonRight";

        /// <summary>
        /// Grant the given account "logon as a service rights" using the LSA API.
        /// <para>See https://support.microsoft.com/en-us/kb/327618?wa=wsignin1.0.</para>
        /// </summary>
        /// <param name="account">The security identifier of the account to grant rights onto.</param>
        /// <param name="privileges">The privileges, e.g. "SeServiceLogonRight".</param>
        public static void AddAccountRights(SecurityIdentifier account, params string[] privileges)
        {
            // The handle is opened before the try, so a failed open never reaches LsaClose.
            var lsaHandle = OpenPolicyHandle();
            try
            {
                // One LSA string is built per privilege, and the count passed equals the array
                // length.
                var unicodeStrings = System.Array.ConvertAll(privileges, s => new LSA_UNICODE_STRING(s));
                CheckLsaError(LsaFunctions.LsaAddAccountRights(lsaHandle, ToBinaryArray(account), unicodeStrings, (uint)privileges.Length));
            }
            finally
            {
                // LsaClose runs even when adding rights fails. A close error thrown here would
                // replace the earlier exception.
                CheckLsaError(LsaFunctions.LsaClose(lsaHandle));
            }
        }

        /// <summary>
        /// Returns all account privileges for the given user identifier or an empty array of not set.
        /// </summary>
        /// <param name="account">Security identifier.</param>
        /// <returns>The account privileges.</returns>
        public static string[] GetAccountRights(SecurityIdentifier account)
        {
            var ptr = OpenPolicyHandle();
            uint ntsResult;
            nint rightsPtr;

            try
            {
                ntsResult = LsaFunctions.LsaEnumerateAccountRights(ptr, ToBinaryArray(account), out rightsPtr, out var count);

                // STATUS_OBJECT_NAME_NOT_FOUND: the account has no rights assigned
                if (ntsResult == 0xC0000034)
                {
                    // An account with no rights yields an empty array instead of an exception.
                    return System.Array.Empty<string>();
                }

                CheckLsaError(ntsResult);

                try
                {
                    // The LSA buffer holds count contiguous structures. If the structure is 16
                    // bytes, entry 2 starts at offset 32.
                    var result = new string[count];

                    for (var index = 0; index < count; index++)
                    {
                        result[index] = Marshal.PtrToStructure<LSA_UNICODE_STRING>(rightsPtr + (Marshal.SizeOf<LSA_UNICODE_STRING>() * index)).Buffer;
                    }

                    return result;
                }
                finally
                {
                    // Each Buffer is copied into a managed string before the LSA-allocated memory
                    // is freed here.
                    CheckLsaError(LsaFunctions.LsaFreeMemory(rightsPtr));
                }
            }
            finally
            {
                CheckLsaError(LsaFunctions.LsaClose(ptr));
            }
        }

        /// <summary>
        /// Converts the given LSA_API NT status to the Windows error code (which has equivalent sibling).
        /// </summary>
        /// <param name="ntsReturn">The NT status returned by the LSA API.</param>
        /// <exception cref="Win32Exception">The status is not a success.</exception>
        private static void CheckLsaError(uint ntsReturn)
        {
            if (ntsReturn == 0) return; // success

            // NT status codes are mapped to Win32 codes so that Win32Exception can produce a
            // readable message.
            uint win32ErrorCode = LsaFunctions.LsaNtStatusToWinError(ntsReturn);
            throw new Win32Exception((int)win32ErrorCode);
        }

        /// <summary>
        /// Converts the given SID to a byte array.
        /// </summary>
        /// <param name="account">SID.</param>
        /// <returns>The sid as byte array.</returns>
        private static byte[] ToBinaryArray(SecurityIdentifier account)
        {
            var array = new byte[account.BinaryLength];
            account.GetBinaryForm(array, 0);
            return array;
        }

        /// <summary>
        /// Opens the LSA policy and returns the handle.
        /// </summary>
        /// <returns>The policy handle.</returns>
        private static nint OpenPolicyHandle()
        {
            var lsaOa = new LSA_OBJECT_ATTRIBUTES();
            // Opening with all policy rights fails with access denied when the process lacks
            // administrative rights.
            const int access = 0x1FFF; // all policy specific access rights
            // A zero system name opens the policy of the local machine.
            CheckLsaError(LsaFunctions.LsaOpenPolicy(System.IntPtr.Zero, ref lsaOa, access, out var handle));
            return handle;
        }
    }
}
