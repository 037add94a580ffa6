namespace Rebex.TlsProxy.Core
{
    /// <summary>
    /// The log of an HTTP message processor.
    /// </summary>
    internal interface IHttpProcessorLog
    {
        bool IsLogEnabled(Rebex.LogLevel level);

        void Log(Rebex.LogLevel level, string message);
    }

    internal interface IHttpRequestProcessor
    {
    }

    internal interface IHttpResponseProcessor
    {
    }
}
