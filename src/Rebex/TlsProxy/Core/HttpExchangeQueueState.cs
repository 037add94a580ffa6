namespace Rebex.TlsProxy.Core
{
    /// <summary>
    /// State of the exchange queue: active, closing (the rest is relayed raw), closed.
    /// </summary>
    internal enum HttpExchangeQueueState
    {
        Active,
        Closing,
        Closed,
    }
}
