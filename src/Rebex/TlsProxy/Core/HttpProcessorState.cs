namespace Rebex.TlsProxy.Core
{
    /// <summary>
    /// State of an HTTP message processor: start of message, headline, header, content, finish,
    /// upgrade, finish and relay the rest, stop, parser error.
    /// </summary>
    internal enum HttpProcessorState
    {
        StartOfMessage,
        Headline,
        Header,
        Content,
        Finish,
        Upgrade,
        FinishAndRelay,
        Stop,
        ParserError,
    }
}
