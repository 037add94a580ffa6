namespace Rebex.TlsProxy.Core.Http;

internal enum TlsWithMetaStreamReceiveMessageResult
{
    Ok,
    EOF,
    ProtocolError,
}

internal enum TransferCoding
{
    None,
    Length,
    Chunked,
    Conflicting,
    InvalidLength,
    UnsupportedEncoding,
}

/// <summary>
/// The value of the last Connection header; NotSpecified means none was seen.
/// </summary>
internal enum HttpReaderConnectionOptions
{
    NotSpecified,
    Persistent,
    Close,
    Upgrade,
}
