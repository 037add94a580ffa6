using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Rebex.TlsProxy.Core
{
    /// <summary>
    /// The HTTP exchanges of one connection in order: the request side opens one per request and
    /// the response side takes them in the same order to pair each response with its request.
    /// </summary>
    internal class HttpExchangeQueue
    {
        private readonly Channel<HttpExchange> pending = Channel.CreateUnbounded<HttpExchange>();
        private int lastId;
        private volatile HttpExchangeQueueState state;

        /// <param name="ignoreParserErrors">Pass the rest of a stream on unchanged after a parser error.</param>
        public HttpExchangeQueue(bool ignoreParserErrors)
        {
            IgnoreParserErrors = ignoreParserErrors;
        }

        public bool IgnoreParserErrors { get; }

        public HttpExchangeQueueState State => state;

        /// <summary>
        /// Opens the exchange of the next request, or returns null once either side has finished.
        /// </summary>
        public Task<HttpExchange> OpenExchangeAsync()
        {
            if (state != HttpExchangeQueueState.Active)
                return Task.FromResult<HttpExchange>(null);

            var exchange = new HttpExchange(Interlocked.Increment(ref lastId));
            pending.Writer.TryWrite(exchange);
            return Task.FromResult(exchange);
        }

        /// <summary>
        /// Waits for the next exchange that expects a response; null when none is left after finishing.
        /// </summary>
        public async Task<HttpExchange> NextExchangeAsync()
        {
            while (await pending.Reader.WaitToReadAsync().ConfigureAwait(false))
            {
                if (pending.Reader.TryRead(out var exchange))
                    return exchange;
            }

            return null;
        }

        /// <summary>
        /// One side has finished; closing means the rest of the connection is relayed raw.
        /// </summary>
        public void Finish(bool closing)
        {
            if (state == HttpExchangeQueueState.Active)
                state = closing ? HttpExchangeQueueState.Closing : HttpExchangeQueueState.Closed;
            pending.Writer.TryComplete();
        }
    }
}
