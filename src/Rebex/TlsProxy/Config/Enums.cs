/*
 * Enumerations shared by the configuration code; the two Flags enums combine by bitwise OR.
 */
using System;

namespace Rebex.TlsProxy.Config {
    public enum ParsingResult {
        Success,
        UnknownVerb,
        MandatoryOptionNotSet,
        UnknownOption
    }

    public enum ProtocolKind {
        Plain,
        Tls,
        Smtpe,
        Smtp
    }

    [Flags]
    public enum FileSystemRight : uint {
        ReadData = 0x1,
        ListDirectory = 0x1,
        CreateFiles = 0x2,
        WriteData = 0x2,
        AppendData = 0x4,
        CreateDirectories = 0x4,
        ReadExtendedAttributes = 0x8,
        WriteExtendedAttributes = 0x10,
        ExecuteFile = 0x20,
        DeleteChild = 0x40,
        ReadAttributes = 0x80,
        WriteAttributes = 0x100,
        Delete = 0x10000,
        ReadPermissions = 0x20000,
        AccessChecksAndAudit = 0x80000,
        TakingOwnership = 0x40000
    }

    [Flags]
    public enum FileSystemFlags : long {
        DirectoriesOnly = 0x20000000L,
        FilesOnly = 0x40000000L,
        Unspecified = 0x0L,
        ObjectDeleted = 0x1L,
        ReservedBit32 = 0x100000000L
    }

    public enum ServiceControllerStatus {
        Stopped,
        StopPending,
        Running,
        ContinuePending,
        PausePending,
        Paused
    }
}
