/*
 * Response-side counterpart of HttpRequestEndpoint: it takes exchanges from the same
 * HttpExchangeQueue and completes their responses. AttachQueue must run first to set the queue,
 * the tunnel definition and the reader. Completion is split between the two sides: this side marks
 * ResponseDone and waits on RequestDone, while the request side does the reverse, so neither moves
 * to its next state before its partner finishes. Interim responses do not complete an exchange, so
 * a final response on the same exchange can still follow.
 */
#region Imports

using System;
using System.Linq;
using System.Threading.Tasks;
using Rebex.TlsProxy;
using Rebex.TlsProxy.Core.Http;

#endregion

namespace Rebex.TlsProxy.Core
{
    internal class HttpResponseEndpoint : HttpEndpoint, IHttpResponseProcessor
    {

        #region Properties

        public override string MessageKind { get { return "response"; } }

        public override bool IsRequestSide { get { return false; } }
        public override bool IsResponseSide { get { return true; } }

        #endregion

        #region Constructors
        public HttpResponseEndpoint(string name, TunnelChannel? channel, int bufferSize) : base(name, channel, bufferSize)
        {
        }

        #endregion

        #region Public methods

        public void AttachQueue(HttpExchangeQueue queue, TunnelDef tunnelDefinition)
        {
            exchangeQueue = queue;
            definition = tunnelDefinition;
            reader = new HttpReader(rawStream, buffer.Count);
        }

        #endregion

        #region Hook propagation connections

        protected override Task FinishExchangeAsync()
        {
            // Finishing without a parsed status means the hook ran out of order, so it throws.
            if ((currentExchange.ResponseStatus == null))
            {
                throw new InvalidOperationException("Invalid Response finish method call.");
            }

            // Only a final status completes the response; a 1xx leaves the exchange open for the
            // final one, e.g. 100 Continue followed by 200.
            if ((currentExchange.ResponseStatus.IsInterim == false))
            {
                currentExchange.CompleteResponse(null);
            }

            return Task.CompletedTask;
        }

        protected override async Task<HttpExchange?> TakeExchangeAsync()
        {
            if (currentExchange != null && !currentExchange.ResponseDone.IsCompleted) throw new InvalidOperationException("Invalid Response init method call.");

            HttpExchange? message = await exchangeQueue.NextExchangeAsync().ConfigureAwait(false);
            if (message == null && exchangeQueue.State == HttpExchangeQueueState.Active) throw new InvalidOperationException($"Invalid Response state.");

            return message;
        }

        protected override Task AnswerParserErrorAsync()
        {
            outputLength = 0;

            // A parser error on the response side ends the queue with Finish(false) and then hands
            // ProxyBadRequest to CompleteAllAsync.
            exchangeQueue.Finish(false);

            return CompleteAllAsync(HttpResponseStatus.ProxyBadRequest);
        }

        protected override async Task CompleteAndWaitAsync(HttpProcessorState expected, HttpProcessorState next)
        {
            // Mirror of the request side: throws outside state expected, completes the response,
            // then waits for the request before moving to next.
            if (processorState != expected) throw new InvalidOperationException("Method called on invalid state.");

            currentExchange.CompleteResponse(null);

            await currentExchange.RequestDone.WaitAsync(closingToken).ConfigureAwait(false);

            processorState = next;
        }

        #endregion
    }
}
