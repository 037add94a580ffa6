using System.Threading;
using System.Threading.Tasks;
using Rebex.TlsProxy.Core.Http;

namespace Rebex.TlsProxy.Core
{
    /// <summary>
    /// One request and its response. Either the server's response or the proxy's own answer
    /// (400) claims it, never both.
    /// </summary>
    internal class HttpExchange
    {
        private readonly TaskCompletionSource requestDone = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly TaskCompletionSource responseDone = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        private int claimed;

        public HttpExchange(int id)
        {
            Id = id;
        }

        /// <summary>
        /// Number of the exchange on its connection, for the log.
        /// </summary>
        public int Id { get; }

        /// <summary>
        /// Status of the response, or the outcome when there was none.
        /// </summary>
        public HttpResponseStatus ResponseStatus { get; set; }

        /// <summary>
        /// The request was HEAD, so its response has no content.
        /// </summary>
        public bool IsHeadRequest { get; set; }

        /// <summary>
        /// Connection header of the request.
        /// </summary>
        public HttpReaderConnectionOptions RequestConnectionOptions { get; set; }

        /// <summary>
        /// Completes when the request has been passed on.
        /// </summary>
        public Task RequestDone => requestDone.Task;

        /// <summary>
        /// Completes when the response has been passed on.
        /// </summary>
        public Task ResponseDone => responseDone.Task;

        /// <summary>
        /// True while nobody has claimed the response.
        /// </summary>
        public bool IsResponseUnclaimed => Volatile.Read(ref claimed) == 0;

        /// <summary>
        /// Claims the response; false when it was claimed already.
        /// </summary>
        public bool TryClaimResponse() => Interlocked.CompareExchange(ref claimed, 1, 0) == 0;

        /// <summary>
        /// After an interim (1xx) response: the final response is still to come.
        /// </summary>
        public void ExpectFinalResponse()
        {
            ResponseStatus = null;
            Volatile.Write(ref claimed, 0);
        }

        public void CompleteRequest() => requestDone.TrySetResult();

        /// <summary>
        /// Completes the response; an outcome is kept only when no status was known.
        /// </summary>
        public void CompleteResponse(HttpResponseStatus outcome)
        {
            if (outcome != null && !responseDone.Task.IsCompleted)
                ResponseStatus ??= outcome;
            responseDone.TrySetResult();
        }
    }
}
