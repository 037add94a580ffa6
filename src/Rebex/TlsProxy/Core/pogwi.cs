using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Rebex.TlsProxy.Core
{
    /// <summary>
    /// The HTTP exchanges of one connection in order: the request side opens one per request and
    /// the response side takes them in the same order to pair each response with its request.
    /// </summary>
    internal class pogwi
    {
        private readonly Channel<jgghu> pending = Channel.CreateUnbounded<jgghu>();
        private int lastId;
        private volatile cbodn state;

        /// <param name="ignoreParserErrors">Pass the rest of a stream on unchanged after a parser error.</param>
        public pogwi(bool ignoreParserErrors)
        {
            jafkx = ignoreParserErrors;
        }

        public bool jafkx { get; }

        public cbodn trqsz => state;

        /// <summary>
        /// Opens the exchange of the next request, or returns null once either side has finished.
        /// </summary>
        public Task<jgghu> gueaw()
        {
            if (state != cbodn.qkqql)
                return Task.FromResult<jgghu>(null);

            var exchange = new jgghu(Interlocked.Increment(ref lastId));
            pending.Writer.TryWrite(exchange);
            return Task.FromResult(exchange);
        }

        /// <summary>
        /// Waits for the next exchange that expects a response; null when none is left after finishing.
        /// </summary>
        public async Task<jgghu> nsbuj()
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
        public void xfprj(bool closing)
        {
            if (state == cbodn.qkqql)
                state = closing ? cbodn.nitej : cbodn.vqdan;
            pending.Writer.TryComplete();
        }
    }
}
