/*
 * Grants and lists Windows LSA account rights for a security identifier, such as the service logon
 * right. Each public method opens a local LSA policy handle, passes the SID in binary form to the
 * native call and closes the handle in a finally block. Every native status goes through
 * ThrowIfError, so a nonzero status surfaces as a Win32Exception.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace Rebex.TlsProxy.Util.Acl.Native
{
    [SupportedOSPlatform("windows")]
    public static class LsaAccountRights
    {
        // ReSharper disable once InconsistentNaming
        public const string SeServiceLogonRight = "SeServiceLogonRight";

        public static void AddAccountRights(SecurityIdentifier securityIdentifier, params string[] rights)
        {
            // This method owns the handle and closes it in the finally below, whether the add
            // succeeds or throws.
            IntPtr lsaPolicyHandle = OpenLsaPolicy();
            try
            {
                // Each right name becomes a native Unicode string. The count passed next is the
                // array length, so an empty params call passes zero rights.
                LSA_UNICODE_STRING[] privileges = Array.ConvertAll(rights, s => new LSA_UNICODE_STRING(s));
                ThrowIfError(LsaFunctions.LsaAddAccountRights(
                    lsaPolicyHandle,
                    GetBinary(securityIdentifier),
                    privileges,
                    (uint)rights.Length));

            }
            finally
            {
                ThrowIfError(LsaFunctions.LsaClose(lsaPolicyHandle));
            }
        }

        public static string[] GetAccountRights(SecurityIdentifier securityIdentifier)
        {
            var lsaPolicyHandle = OpenLsaPolicy();
            try
            {
                uint result = LsaFunctions.LsaEnumerateAccountRights(lsaPolicyHandle, GetBinary(securityIdentifier), out IntPtr privilegesPtr, out uint countOfRights);
                // This status is treated as an account holding no rights, so an empty array is
                // returned instead of an exception.
                if (result == 0xC0000034) // STATUS_OBJECT_NAME_NOT_FOUND
                {
                    return Array.Empty<string>();
                }

                ThrowIfError(result);
                try
                {
                    var rights = new string[countOfRights];
                    for (var i = 0; i < countOfRights; i++)
                    {
                        // The entries sit back to back in the native buffer, so entry i is read at
                        // an offset of i times the structure size. Every entry is read here,
                        // before the buffer is freed in the finally below.
                        rights[i] = Marshal.PtrToStructure<LSA_UNICODE_STRING>(privilegesPtr + Marshal.SizeOf<LSA_UNICODE_STRING>() * i).Buffer;
                    }
                    return rights;
                }
                finally
                {
                    ThrowIfError(LsaFunctions.LsaFreeMemory(privilegesPtr));
                }
            }
            finally
            {
                ThrowIfError(LsaFunctions.LsaClose(lsaPolicyHandle));
            }
        }

        private static void ThrowIfError(uint result)
        {
            if (result == 0)
            {
                return;
            }

            // Zero means success. Any other NTSTATUS is translated to a Win32 error code, so the
            // exception carries the matching system message.
            uint winErrorCode = LsaFunctions.LsaNtStatusToWinError(result);
            throw new System.ComponentModel.Win32Exception((int)winErrorCode);
        }

        private static byte[] GetBinary(SecurityIdentifier sid)
        {
            var arr = new byte[sid.BinaryLength];
            sid.GetBinaryForm(arr, 0);
            return arr;
        }

        /// <summary>
        ///     Обертка над LsaOpenPolicy.
        /// </summary>
        /// <returns>Дескриптор политики.</returns>
        private static IntPtr OpenLsaPolicy()
        {
            LSA_OBJECT_ATTRIBUTES objectAttributes = new LSA_OBJECT_ATTRIBUTES();
            const int access = 0x1FFF;

            ThrowIfError(LsaFunctions.LsaOpenPolicy(IntPtr.Zero, ref objectAttributes, access, out IntPtr policyHandle));
            return policyHandle;
        }
    }
}
