using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using Rebex.TlsProxy.Config;
using Rebex.TlsProxy.Service.Services;

namespace Rebex.TlsProxy.Util.Acl
{
    /// <summary>
    /// Calculates the effective user/group permissions of a path on Windows platforms.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class WindowsEffectivePermissions
    {
        /// <summary>
        /// wraps all needed API calls:
        /// - GetNamedSecurityInfo to get the SecurityDescriptor of the object
        /// - AuthzInitializeResourceManager to initialize an authorization resource manager that is used to create the Context
        /// - AuthzInitializeContextFromSid to convert the SID of the user into an authorization context structure
        /// - AuthzAccessCheck to calculate the AccessMask.
        /// </summary>
        private const string authzLibrary = "authz.dll";
        /// <summary>
        /// One resource manager serves the whole process. If the static constructor fails, every
        /// later use of this type throws TypeInitializationException.
        /// </summary>
        private static readonly IntPtr _rm;

        /// <summary>
        /// create Resource Manager on library load
        /// </summary>
        static WindowsEffectivePermissions()
        {
            if (!AuthzInitializeResourceManager(0x00000001, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, null, out _rm))
                throw MakeWin32Exception();
        }

        /// <summary>
        /// returns true when an account has a certain privilege or false if not.
        /// </summary>
        /// <param name="sid">Account.</param>
        /// <returns>True on privileged or false otherwise.</returns>
        public static bool HasUserLogOnAsServicePrivilege(SecurityIdentifier sid)
        {
            // The right name is compared exactly, including case.
            return Array.Exists(ServiceRights.GetAccountRights(sid), r => r.Equals(ServiceRights.SeServiceLogonRight));
        }
        /// <summary>
        /// Convert windows SID to NT account string (if possible).
        /// </summary>
        /// <param name="sid">The account SID.</param>
        /// <returns>The NT account name.</returns>
        public static string AccountSidToWindowsAccountString(SecurityIdentifier sid)
        {
            // Translate throws IdentityNotMappedException when the SID has no account name.
            var account = (NTAccount)sid.Translate(typeof(NTAccount));
            return account.Value;
        }

        /// <summary>
        /// Checks the requested file rights of the given logon user and returns those which are not granted.
        /// <para>This method does not return file flags other than Read, Write and Delete.</para>
        /// </summary>
        /// <param name="path">The path to check.</param>
        /// <param name="usersid">The users SID.</param>
        /// <param name="rights">The rights to check.</param>
        /// <returns>The requested file access rights which are not granted.</returns>
        public static FileAccessRights CalculateFileAccessRightsByAccountName(string path, SecurityIdentifier usersid, FileAccessRights rights)
        {
            // The result lists only rights that were requested and not granted. For example,
            // requesting Read|Write when only read is granted returns Write.
            var effective = FileAccessRights.None;
            var serviceAccessRights = EffectiveFileAccessMask(usersid, path);

            // HasFlag needs every bit of the mask, so Read counts as missing unless all of
            // FILE_GENERIC_READ is granted.
            effective |= GetFlags(FileAccessRights.Read, NativeIO.FILE_GENERIC_READ);
            effective |= GetFlags(FileAccessRights.Write, NativeIO.FILE_GENERIC_WRITE | NativeIO.FILE_APPEND_DATA);
            // Delete is tested through FILE_DELETE_CHILD, the right to delete entries inside a
            // directory.
            effective |= GetFlags(FileAccessRights.Delete, NativeIO.FILE_DELETE_CHILD);

            return effective;

            FileAccessRights GetFlags(FileAccessRights flag, NativeIO mask) =>
                rights.HasFlag(flag) && !serviceAccessRights.HasFlag(mask) ? flag : FileAccessRights.None;
        }

        /// <summary>
        /// Checks the requested file rights of the service logon user and returns those which are not granted.
        /// <para>This method does not return file flags other than Read, Write and Delete.</para>
        /// </summary>
        /// <param name="path">The path to check.</param>
        /// <param name="rights">The rights to check.</param>
        /// <returns>The requested file access rights which are not granted or null if the service account configuration is invalid.</returns>
        public static FileAccessRights? CalculateServiceFileAccessRights(string path, FileAccessRights rights)
        {
            var serviceDefinition = WindowsServices.ProductionServiceDefinition(false);
            var serviceAccount = serviceDefinition?.GetAndVerifyServiceAccountSid();
            // Null means either no service definition or no resolvable log-on account.
            if (serviceAccount == null) return null;
            return CalculateFileAccessRightsByAccountName(path, serviceAccount, rights);
        }

        /// <summary>
        /// Grants the given identitiy the logon as privilege entry.
        /// </summary>
        /// <param name="sid">The account SID.</param>
        public static void GrantUserLogOnAsServicePrivilege(SecurityIdentifier sid)
        {
            ServiceRights.AddAccountRights(sid, ServiceRights.SeServiceLogonRight);
        }

        /// <summary>
        /// Returns the effective file access mask of the given account.
        /// </summary>
        /// <param name="sid">The account SID.</param>
        /// <param name="path">The file or directory path.</param>
        /// <returns>The granted access mask.</returns>
        /// <exception cref="ArgumentNullException">The SID or the path is null.</exception>
        /// <exception cref="ArgumentException">The path doesn't exist.</exception>
        public static NativeIO EffectiveFileAccessMask(SecurityIdentifier sid, string path)
        {
            if (sid == null) throw new ArgumentNullException(nameof(sid));
            if (path == null) throw new ArgumentNullException(nameof(path));
            // The path must exist, either as a file or as a directory.
            if (!File.Exists(path) && !Directory.Exists(path)) throw new ArgumentException(nameof(path));

            // Owner and group are requested with the DACL because the access check evaluates the
            // whole descriptor.
            const SecurityInformation secInfo = SecurityInformation.DACL_SECURITY_INFORMATION | SecurityInformation.GROUP_SECURITY_INFORMATION | SecurityInformation.OWNER_SECURITY_INFORMATION;

            // The descriptor is allocated by the system and released with LocalFree in the finally
            // block. The ignored out pointers point into it.
            ThrowOnError(GetNamedSecurityInfo(path, SE_OBJECT_TYPE.SE_FILE_OBJECT, secInfo, out _, out _,
                out _, out _, out var sd));

            var sidArray = new byte[sid.BinaryLength];
            sid.GetBinaryForm(sidArray, 0);

            var ctxt = new Luid();
            var pctxt = IntPtr.Zero;
            // Four bytes hold the single ACCESS_MASK, matching ResultListLength 1.
            var pAccessMask = Marshal.AllocHGlobal(4);
            var psid = Marshal.AllocHGlobal(sidArray.Length);
            var resultPtr = IntPtr.Zero;
            // The SID bytes are copied to unmanaged memory because the native call takes a
            // pointer.
            Marshal.Copy(sidArray, 0, psid, sidArray.Length);

            var request = new AccessRequest
            {
                DesiredAccess             = 0x02000000,  //MAXIMUM_ALLOWED, rights to check.
                PrincipalSelfSid          = null,  //sid used to get self permissions.
                ObjectTypeList            = null,//types(guids) thi access may apply too.
                ObjectTypeListLength      = 0,     //how many guide object types have we supplied.
                OptionalArguments         = IntPtr.Zero //optional application supplied parameters used for conditional ACE's
            };

            var result = new AccessReply
            {
                ResultListLength = 1,
                GrantedAccessMask = pAccessMask,
                SaclEvaluationResults = IntPtr.Zero,
                Error = Marshal.AllocHGlobal(1020)
            };

            try
            {
                // Init
                if (!AuthzInitializeContextFromSid(0, psid, _rm, IntPtr.Zero, ctxt, IntPtr.Zero, out pctxt))
                    throw MakeWin32Exception();

                // check
                if (!AuthzAccessCheck(0, pctxt, ref request, IntPtr.Zero, sd, null, 0, ref result, out resultPtr))
                    throw MakeWin32Exception();

                // The mask is read as an int and cast to uint so the high bits carry over
                // unchanged.
                var mask = (uint)Marshal.ReadInt32(result.GrantedAccessMask);

                return (NativeIO)mask;
            }
            finally
            {
                Marshal.FreeHGlobal(pAccessMask);
                Marshal.FreeHGlobal(psid);
                Marshal.FreeHGlobal(result.Error);
                AuthzFreeContext(pctxt);
                LocalFree(sd);
            }
        }

        /// <summary>
        /// GetNamedSecurityInfo returns its error code directly rather than through the last error,
        /// hence this separate path.
        /// </summary>
        private static void ThrowOnError(int err)
        {
            if (err == 0) return;
            throw MakeWin32Exception(err);
        }

        internal static Exception MakeWin32Exception(int? err = default)
        {
            // The last error is read only when no code is given. It is valid because the imports
            // set SetLastError.
            err ??= Marshal.GetLastWin32Error();
            throw new Win32Exception(err.Value);
        }

        //structures
        private struct AccessReply
        {
            public int ResultListLength;
            public IntPtr GrantedAccessMask;
            public IntPtr SaclEvaluationResults;
            public IntPtr Error;
        }

        /// <summary>
        /// The field order must match the native request structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct AccessRequest
        {
            public int DesiredAccess;
            public byte[] PrincipalSelfSid;
            public ObjAry[] ObjectTypeList;
            public int ObjectTypeListLength;
            public IntPtr OptionalArguments;
        }

        private struct ObjAry
        {
            ObjectTypeFlags op;
            int level;
            IntPtr sid;
        }

        /// <summary>
        /// The LUID is passed by value and left all zero, since the call does not use it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Auto)]
        private struct Luid
        {
            public uint LowPart;
            public int HighPart;
        }

        [Flags]
        private enum SecurityInformation : uint
        {
            OWNER_SECURITY_INFORMATION  = (0x00000001),
            GROUP_SECURITY_INFORMATION  = (0x00000002),
            DACL_SECURITY_INFORMATION   = (0x00000004),
            SACL_SECURITY_INFORMATION   = (0x00000008),

            GENERIC_ALL     = 0x10000000,
            GENERIC_EXEC    = 0x20000000,
            GENERIC_WRITE   = 0x40000000,
            GENERIC_READ    = 0x80000000,
        }

        private enum SE_OBJECT_TYPE
        {
            SE_UNKNOWN_OBJECT_TYPE = 0,
            SE_FILE_OBJECT = 1,
        }

        private enum ObjectTypeFlags
        {
            ACCESS_OBJECT_GUID = 0x0,
            ACCESS_PROPERTY_SET_GUID = 0x1,
            ACCESS_PROPERTY_GUID = 0x2,
            ACCESS_MAX_LEVEL = 0x4,
        }

        [DllImport("advapi32.dll", EntryPoint = "GetNamedSecurityInfo", CharSet = CharSet.Auto)]
        private static extern int GetNamedSecurityInfo(string pObjectName, SE_OBJECT_TYPE ObjectType,
            SecurityInformation SecurityInfo, out IntPtr pSidOwner, out IntPtr pSidGroup, out IntPtr pDacl, out IntPtr pSacl,
            out IntPtr pSecurityDescriptor);

        [DllImport(authzLibrary, EntryPoint = "AuthzInitializeContextFromSid", CharSet = CharSet.Unicode,
            SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool AuthzInitializeContextFromSid(int Flags,
            IntPtr UserSid,
            IntPtr AuthzResourceManager,
            IntPtr pExpirationTime,
            Luid Identitifier, //this is not used and can be set to an all-0 value.
            IntPtr DynamicGroupArgs,
            out IntPtr pAuthzClientContext);

        [DllImport(authzLibrary, EntryPoint = "AuthzFreeContext", SetLastError = true)]
        private static extern bool AuthzFreeContext(IntPtr hAuthzClientContext);

        [DllImport(authzLibrary, EntryPoint = "AuthzFreeResourceManager", SetLastError = true)]
        private static extern bool AuthzFreeResourceManager(IntPtr hAuthzResourceManager);

        [DllImport(authzLibrary, EntryPoint = "AuthzInitializeResourceManager", CharSet = CharSet.Unicode,
            SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool AuthzInitializeResourceManager(int flags,
            IntPtr pfnAccessCheck,
            IntPtr pfnComputeDynamicGroups,
            IntPtr pfnFreeDynamicGroups,
            string name,
            out IntPtr rm);

        [DllImport(authzLibrary, EntryPoint = "AuthzAccessCheck", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool AuthzAccessCheck(int flags,
            IntPtr hAuthzClientContext,
            ref AccessRequest pRequest,
            IntPtr AuditEvent,
            IntPtr pSecurityDescriptor,
            byte[] OptionalSecurityDescriptorArray,
            int OptionalSecurityDescriptorCount,
            ref AccessReply pReply,
            out IntPtr phAccessCheckResults);

        [DllImport("kernel32.dll", EntryPoint = "LocalFree", SetLastError = true)]
        private static extern IntPtr LocalFree(IntPtr hMem);
    }
}
