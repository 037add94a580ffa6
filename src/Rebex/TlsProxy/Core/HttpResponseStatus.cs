using System;
using System.Text;

namespace Rebex.TlsProxy.Core
{
    /// <summary>
    /// Status of an HTTP response, or an outcome of an exchange that got no response from the server.
    /// </summary>
    internal class HttpResponseStatus
    {
        /// <summary>The proxy answered 400 itself.</summary>
        public static readonly HttpResponseStatus ProxyBadRequest = new HttpResponseStatus(400, true);

        /// <summary>The connection closed before a response.</summary>
        public static readonly HttpResponseStatus ClosedBeforeResponse = new HttpResponseStatus(0, true);

        /// <summary>Processing failed.</summary>
        public static readonly HttpResponseStatus ProcessingFailed = new HttpResponseStatus(0, true);

        /// <summary>Parsing stopped; the rest is relayed raw.</summary>
        public static readonly HttpResponseStatus ParsingStopped = new HttpResponseStatus(0, true);

        private readonly int status;

        private HttpResponseStatus(int status, bool? closes)
        {
            this.status = status;
            ClosesConnection = closes;
        }

        /// <summary>
        /// From a status line such as "HTTP/1.1 200 OK".
        /// </summary>
        public HttpResponseStatus(ArraySegment<byte> headline)
        {
            var parts = Encoding.ASCII.GetString(headline).Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length > 1) int.TryParse(parts[1], out status);
        }

        /// <summary>101 Switching Protocols.</summary>
        public bool IsSwitchingProtocols => status == 101;

        /// <summary>An interim response (1xx other than 101); the final one follows.</summary>
        public bool IsInterim => status >= 100 && status < 200 && status != 101;

        /// <summary>A 1xx, 204 or 304 response, which has no content whatever its headers say.</summary>
        public bool NoContent => (status >= 100 && status < 200) || status == 204 || status == 304;

        /// <summary>True when the connection is known to end after this exchange.</summary>
        public bool? ClosesConnection { get; }
    }
}
