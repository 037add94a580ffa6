using System;
using System.Text;
using System.Threading.Tasks;
using Rebex.Security.Certificates;
using Rebex.TlsProxy.Configuration.Model;
using Rebex.TlsProxy.Core.Http;

namespace Rebex.TlsProxy.Core
{
    /// <summary>
    /// Helpers of the HTTP processors: segments, the channel as a byte source, the client
    /// certificate as a header value.
    /// </summary>
    internal static class HttpProcessorHelpers
    {
        public static ProxyStream CreateStream(TunnelChannel channel) => new ChannelStream(channel);

        public static bool IsEmpty(ArraySegment<byte> segment) => segment.Count == 0;

        /// <summary>
        /// The first count bytes at most.
        /// </summary>
        public static ArraySegment<byte> Truncate(ArraySegment<byte> segment, long count)
        {
            return segment.Count > count ? segment.Slice(0, (int)count) : segment;
        }

        /// <summary>
        /// first followed by second, in a new array.
        /// </summary>
        public static ArraySegment<byte> Concat(ArraySegment<byte> first, ArraySegment<byte> second)
        {
            var bytes = new byte[first.Count + second.Count];
            if (first.Count > 0) first.CopyTo(bytes, 0);
            if (second.Count > 0) second.CopyTo(bytes, first.Count);
            return bytes;
        }

        /// <summary>
        /// second followed by first.
        /// </summary>
        public static ArraySegment<byte> ConcatReversed(ArraySegment<byte> first, ArraySegment<byte> second) => Concat(second, first);

        /// <summary>
        /// The certificate for the X-SSL-Cert header: URL-encoded PEM, or the DER bytes in Base16 or Base64.
        /// </summary>
        public static string FormatCertificateHeader(Certificate certificate, ValueEncoding format)
        {
            var der = certificate.X509.RawData;
            switch (format)
            {
                case ValueEncoding.UrlEncoded:
                    return Uri.EscapeDataString(certificate.X509.ExportCertificatePem());
                case ValueEncoding.Base16:
                    return Convert.ToHexString(der);
                case ValueEncoding.Base64:
                    return Convert.ToBase64String(der);
                default:
                    return "";
            }
        }

        private class ChannelStream : ProxyStream
        {
            private readonly TunnelChannel channel;

            public ChannelStream(TunnelChannel channel) => this.channel = channel;

            public Task<int> ReadAsync(ArraySegment<byte> buffer) => channel.ReadAsync(buffer);
        }
    }

    internal static class HttpLogText
    {
        /// <summary>
        /// Encoding of HTTP text written to the log (one character per byte).
        /// </summary>
        public static readonly Encoding Encoding = Encoding.Latin1;
    }
}
