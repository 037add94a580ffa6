/*
 * Platform invoke declarations for the Windows LSA policy functions in advapi32. A caller opens a
 * policy handle, adds or enumerates rights for an account given as a SID byte array, frees any
 * returned buffer with LsaFreeMemory, and closes the handle with LsaClose. Each function returns
 * an NTSTATUS value, which LsaNtStatusToWinError converts to a Win32 error code.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Rebex.TlsProxy.Util.Acl.Native
{
	/// <summary>
	/// Counted UTF-16 string of the LSA functions; lengths are in bytes, without the terminating zero.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct LSA_UNICODE_STRING
	{
		public ushort Length;
		public ushort MaximumLength;
		/// <summary>
		/// Marshaled as a pointer to a zero-terminated UTF-16 string, which is why MaximumLength
		/// counts one extra character.
		/// </summary>
		[MarshalAs(UnmanagedType.LPWStr)]
		public string Buffer;

		/// <summary>
		/// For "abc", Length is 6 and MaximumLength is 8. The ushort casts wrap above 32767
		/// characters, so rights names must stay short.
		/// </summary>
		public LSA_UNICODE_STRING(string s)
		{
			Buffer = s;
			Length = (ushort)(s.Length * sizeof(char));
			MaximumLength = (ushort)(Length + sizeof(char));
		}
	}

	/// <summary>
	/// Passed by ref to LsaOpenPolicy, and a default instance leaves every member zero.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	[Obfuscation(Exclude = true, Feature = "applyToPrivate;applyToChildren")]
	internal struct LSA_OBJECT_ATTRIBUTES
	{
		public uint Length;
		public IntPtr RootDirectory;
		public LSA_UNICODE_STRING ObjectName;
		public uint Attributes;
		public IntPtr SecurityDescriptor;
		public IntPtr SecurityQualityOfService;
	}

#pragma warning disable IDE1006 // Naming Styles
	/// <summary>
	/// Flags are ORed together for LsaOpenPolicy's desiredAccess, which is an int, and every value
	/// here fits in 32 bits.
	/// </summary>
	[Flags]
	[Obfuscation(Exclude = true, Feature = "applyToPrivate;applyToChildren")]
	internal enum LSA_AccessPolicy : long
	{
		POLICY_VIEW_LOCAL_INFORMATION = 0x00000001L,
		POLICY_VIEW_AUDIT_INFORMATION = 0x00000002L,
		POLICY_GET_PRIVATE_INFORMATION = 0x00000004L,
		POLICY_TRUST_ADMIN = 0x00000008L,
		POLICY_CREATE_ACCOUNT = 0x00000010L,
		POLICY_CREATE_SECRET = 0x00000020L,
		POLICY_CREATE_PRIVILEGE = 0x00000040L,
		POLICY_SET_DEFAULT_QUOTA_LIMITS = 0x00000080L,
		POLICY_SET_AUDIT_REQUIREMENTS = 0x00000100L,
		POLICY_AUDIT_LOG_ADMIN = 0x00000200L,
		POLICY_SERVER_ADMIN = 0x00000400L,
		POLICY_LOOKUP_NAMES = 0x00000800L,
		POLICY_NOTIFICATION = 0x00001000L,
	}

	[Obfuscation(Exclude = true, Feature = "applyToPrivate;applyToChildren")]
	internal static class LsaFunctions
	{
		/// <summary>
		/// countOfRights must equal the number of entries in userRights, and a zero return means
		/// success.
		/// </summary>
		[DllImport("advapi32.dll",
			SetLastError = true,
			PreserveSig = true,
			EntryPoint = "LsaAddAccountRights")]
		public static extern uint LsaAddAccountRights(
			IntPtr policyHandle,
			[MarshalAs(UnmanagedType.LPArray)] byte[] accountSid,
			LSA_UNICODE_STRING[] userRights,
			uint countOfRights);

		[DllImport("advapi32.dll",
			SetLastError = true,
			PreserveSig = true,
			EntryPoint = "LsaClose")]
		public static extern uint LsaClose(IntPtr lsaHandle);

		/// <summary>
		/// userRights receives an LSA-allocated array of countOfRights LSA_UNICODE_STRING entries.
		/// The caller reads them from the pointer and then releases the block with LsaFreeMemory.
		/// </summary>
		[DllImport("advapi32.dll",
			SetLastError = true,
			PreserveSig = true,
			EntryPoint = "LsaEnumerateAccountRights")]
		public static extern uint LsaEnumerateAccountRights(
			IntPtr policyHandle,
			[MarshalAs(UnmanagedType.LPArray)] byte[] accountSid,
			out IntPtr userRights,
			out uint countOfRights);

		[DllImport("advapi32.dll",
			SetLastError = true,
			PreserveSig = true,
			EntryPoint = "LsaFreeMemory")]
		public static extern uint LsaFreeMemory(IntPtr buffer);

		/// <summary>
		/// Converts an NTSTATUS returned by the other functions into a Win32 error code, for
		/// example to build a Win32Exception.
		/// </summary>
		[DllImport("advapi32.dll",
			SetLastError = true,
			PreserveSig = true,
			EntryPoint = "LsaNtStatusToWinError")]
		public static extern uint LsaNtStatusToWinError(uint status);

		/// <summary>
		/// A zero systemName selects the local machine. The returned handle stays open until it is
		/// passed to LsaClose.
		/// </summary>
		[DllImport("advapi32.dll",
			PreserveSig = true,
			EntryPoint = "LsaOpenPolicy")]
		public static extern uint LsaOpenPolicy(
			IntPtr systemName,
			ref LSA_OBJECT_ATTRIBUTES objectAttributes,
			int desiredAccess,
			out IntPtr policyHandle);
	}
#pragma warning restore IDE1006 // Naming Styles
}
