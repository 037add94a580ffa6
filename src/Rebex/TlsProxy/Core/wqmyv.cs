namespace Rebex.TlsProxy.Core
{
    /// <summary>
    /// The log of an HTTP message processor.
    /// </summary>
    internal interface wqmyv
    {
        bool vgnkv(Rebex.LogLevel level);

        void bkcpq(Rebex.LogLevel level, string message);
    }

    internal interface vqnus
    {
    }

    internal interface cfkbc
    {
    }
}
