using System;

namespace Rebex.TlsProxy.Util.Acl
{
    /// <summary>
    /// Bits of a Windows file access mask, as <see cref="WindowsEffectivePermissions.EffectiveFileAccessMask"/> returns it.
    /// </summary>
    [Flags]
    public enum NativeIO : uint
    {
        FILE_APPEND_DATA = 0x0004,
        FILE_DELETE_CHILD = 0x0040,
        FILE_GENERIC_READ = 0x120089,
        FILE_GENERIC_WRITE = 0x120116,

        /// <summary>Everything needed to read a file or list a folder.</summary>
        Read = FILE_GENERIC_READ,
        /// <summary>Everything needed to write or append to a file, or to create files in a folder.</summary>
        Write = FILE_GENERIC_WRITE | FILE_APPEND_DATA,
    }
}
