/*
 * Handles the request messages of HTTP exchanges and pairs each with an HttpExchange taken from a
 * queue it shares with the response endpoint. The protected overrides are hooks of HttpEndpoint;
 * AttachQueue must be called first, since it sets the queue, the tunnel definition and the reader
 * they rely on. The request side opens exchanges and completes their requests, and waits on
 * ResponseDone wherever it must not move ahead of the response, such as after an upgrade or a
 * parser error. The header rewriting switches are read straight from the tunnel definition.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Rebex.TlsProxy;
using Rebex.TlsProxy.Core.Http;

namespace Rebex.TlsProxy.Core
{
    internal class HttpRequestEndpoint : HttpEndpoint, IHttpRequestProcessor
    {
        #region Properties

        public override string MessageKind { get { return "request"; } }

        public override bool IsRequestSide { get { return true; } }
        public override bool IsResponseSide { get { return false; } }

        public override bool UseHostOverride { get { return definition.HttpUseHostOverride; } }
        public override bool AddRealIp { get { return definition.HttpXRealIp; } }
        public override bool AddForwardedFor { get { return definition.HttpXForwardedFor; } }

        /// <summary>
        /// These two switches are on whenever the definition holds a value for them, whatever that
        /// value is.
        /// </summary>
        public override bool AddClientCertificate { get { return definition.HttpXCertHeader.HasValue; } }
        public override bool RewriteUserAgent { get { return definition.HttpUserAgentTransform.HasValue; } }
        #endregion

        public HttpRequestEndpoint(string name, TunnelChannel? channel, int bufferSize) : base(name, channel, bufferSize)
        {
        }

        #region Public methods

        /// <summary>
        /// Replaces the queue and definition and builds a new HttpReader over rawStream, sized to
        /// the current buffer.
        /// </summary>
        public void AttachQueue(HttpExchangeQueue queue, TunnelDef tunnelDefinition)
        {
            exchangeQueue = queue;
            definition = tunnelDefinition;
            reader = new HttpReader(rawStream, buffer.Count);
        }

        #endregion

        #region Hook propagation connections

        protected override async Task FinishExchangeAsync()
        {
            // After an upgrade was seen, the request is completed only once the response is done
            // or closingToken cancels the wait.
            if (upgradeSeen == true)
            {
                await currentExchange.ResponseDone.WaitAsync(closingToken).ConfigureAwait(false);
            }

            currentExchange.CompleteRequest();
        }

        protected override async Task<HttpExchange?> TakeExchangeAsync()
        {
            // Opening a new exchange while the current request is still running throws.
            if ((currentExchange != null) && (currentExchange.RequestDone.IsCompleted == false)) throw new InvalidOperationException("Invalid Request init method call.");

            HttpExchange? message = await exchangeQueue.OpenExchangeAsync().ConfigureAwait(false);
            // A null exchange while the queue is still Active is treated as a broken state and
            // throws; in any other queue state null is passed on to the caller.
            if ((message == null) && (exchangeQueue.State == HttpExchangeQueueState.Active)) throw new InvalidOperationException("Invalid Request state.");

            return message;
        }

        protected override async Task AnswerParserErrorAsync()
        {
            outputLength = 0;

            // Loops until this side claims the response. If the response side already has a final
            // status, the request is only completed and awaited, and no 400 is written; while
            // there is no status or only an interim (1xx) one, it polls every 10 ms.
            while (currentExchange.TryClaimResponse() == false)
            {
                HttpResponseStatus? state = currentExchange.ResponseStatus;
                if ((state == null) || (state.IsInterim == true))
                {
                    await Task.Delay(10).ConfigureAwait(false);
                }
                else
                {
                    await CompleteAndWaitAsync(HttpProcessorState.ParserError, HttpProcessorState.ParserError).ConfigureAwait(false);
                    return;
                }
            }

            // The 400 must not overtake the previous exchange's response on the connection, so
            // that response is awaited first.
            if (previousExchange != null)
            {
                await previousExchange.ResponseDone.WaitAsync(closingToken).ConfigureAwait(false);
            }

            // The 400 is written only if the connection is still open and the previous response
            // did not close it; otherwise nothing is sent.
            if ((closed == false) && (previousExchange?.ResponseStatus?.ClosesConnection != true))
            {
                if (IsTrafficLogEnabled() == true)
                {
                    LogTraffic($"HTTP response({currentExchange?.Id}): HTTP/1.1 400 BAD request not understood by proxy.");
                }

                // The status is set before writing, so the exchange carries ProxyBadRequest even
                // if the write fails.
                currentExchange.ResponseStatus = HttpResponseStatus.ProxyBadRequest;

                await WriteAsync(BadRequestResponse).ConfigureAwait(false);

                return;
            }
        }

        protected override async Task CompleteAndWaitAsync(HttpProcessorState expected, HttpProcessorState next)
        {
            // Called only in state expected; it moves to next only after the response side has
            // finished, e.g. ParserError to ParserError when called from AnswerParserErrorAsync.
            if (processorState != expected) throw new InvalidOperationException("Method called on invalid state.");

            currentExchange.CompleteRequest();

            await currentExchange.ResponseDone.WaitAsync(closingToken).ConfigureAwait(false);

            processorState = next;
        }

        #endregion
    }
}
