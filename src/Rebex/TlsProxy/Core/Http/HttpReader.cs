/*
 * Parses HTTP/1.x messages off a proxied stream for a TLS proxy: it checks the start line, reads
 * header lines one at a time while tracking connection options and body framing, then reads the
 * body in pieces. All reads go through one LineReceiver. A line that fails a check is put back
 * into that receiver, so the same bytes can be read again by other code. The call order is
 * readConnection first, then readHeader once per header line, then readBody until it signals the
 * end. The transfer coding and remaining length set by readHeader are the state that readBody acts
 * on.
 */
using Rebex.TlsProxy;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Globalization;

using Rebex.Net;
using Rebex.TlsProxy.Core;
namespace Rebex.TlsProxy.Core.Http;

internal class HttpReader
{
    /// <summary>
    /// Header names are kept in lower case because readHeader's switch compares them exactly, so a
    /// parsed name matches only in this form.
    /// </summary>
    public const string httpHeaderUpgrade = "upgrade";
    public const string httpHeaderConnection = "connection";
    public const string httpHeaderContentLength = "content-length";
    public const string httpHeaderTransferEncoding = "transfer-encoding";
    public const string httpHeaderHost = "host";
    public const string httpHeaderUserAgent = "user-agent";
    public const string httpHeaderXRealIp = "x-real-ip";
    public const string httpHeaderXForwardedFor = "x-forwarded-for";
    public const string httpHeaderXSslCert = "x-ssl-cert";

    const byte httpSp = (byte)' ';

    private readonly LineReceiver byteReader;

    /// <summary>
    /// Not reset by readConnection, so a value from an earlier message stays until a Connection
    /// header in a later message changes it.
    /// </summary>
    private HttpReaderConnectionOptions currentConnectionOptions;
    private TransferCoding currentTransferCoding;
    /// <summary>
    /// Besides a byte count, chunked mode stores states in this field: -1 means a chunk size line
    /// comes next, 0 means the line end after chunk data comes next, -2 means the zero-size last
    /// chunk was read and its closing empty line comes next, and -3 means that line was read.
    /// </summary>
    private long expectedRemainingDataLength;


    // ------------- //
    // connectionOptions //
    // ------------- //
    public HttpReaderConnectionOptions connectionOptions
    {
        get { return this.currentConnectionOptions; }
        internal set { this.currentConnectionOptions = value; }
    }

    // ---------------------------- //
    // currentTransferCoding //
    // ---------------------------- //
    public TransferCoding messageTransferCoding
    {
        get { return this.currentTransferCoding; }
    }


    // ---------------------------- //
    // expectedRemainingDataLength //
    // ---------------------------- //
    public long messageDataLength
    {
        get { return this.expectedRemainingDataLength; }
    }

    public HttpReader(ProxyStream stream, int bufferSize)
    {
        this.byteReader = new LineReceiver(stream, bufferSize);
    }

    /// <summary>
    /// Returns true while the reader has any unconsumed buffered bytes
    /// </summary>
    public bool moreBytesAvailable
    {
        // Bytes already pulled in by line reads wait here, and they come before anything still
        // unread in the stream.
        get { return this.byteReader.Buffer.Count > 0; }
    }


    /// <summary>
    /// Reads only the start line. It resets the transfer coding so headers of the new message begin
    /// from None, and it returns the raw line, line end included, for the caller to forward.
    /// </summary>
    public async Task<(TlsWithMetaStreamReceiveMessageResult, ArraySegment<byte>)> readConnection(bool isRequest)
    {
        this.currentTransferCoding = TransferCoding.None;
        var (result, consumedReadBuffer) = await this.byteReader.ReceiveLineAsync().ConfigureAwait(false);
        if (result != TlsWithMetaStreamReceiveMessageResult.Ok)
        {
            return (result, consumedReadBuffer);
        }

        if (isRequest)
        {
            // A request line needs two separate spaces with "HTTP/" right after the last one. For
            // example, in "GET / HTTP/1.1" plus CRLF (16 bytes) the spaces are at 3 and 5, and 5 +
            // 8 < 16 passes, so indexes 6 to 10 are checked.
            var firstSpace = SegmentHelpers.indexOf(consumedReadBuffer, httpSp);
            var lastSpace = SegmentHelpers.lastIndexOf(consumedReadBuffer, httpSp);

            if (lastSpace < 0
                || lastSpace == firstSpace
                || lastSpace + 8 >= consumedReadBuffer.Count
                || consumedReadBuffer[++lastSpace] != (byte)'H'
                || consumedReadBuffer[++lastSpace] != (byte)'T'
                || consumedReadBuffer[++lastSpace] != (byte)'T'
                || consumedReadBuffer[++lastSpace] != (byte)'P'
                || consumedReadBuffer[++lastSpace] != (byte)'/')
            {
                // this is not an HTTP request at all
                this.byteReader.PutBack(consumedReadBuffer);
                return (TlsWithMetaStreamReceiveMessageResult.ProtocolError, consumedReadBuffer);
            }
        }
        else
        {
            // A status line must start with "HTTP/" and its first space must be at index 8 or
            // later. "HTTP/1.1 200" passes with its space at 8, while "HTTP/2 200" fails with its
            // space at 6.
            var firstSpace = SegmentHelpers.indexOf(consumedReadBuffer, httpSp);

            if (firstSpace < 8
                || consumedReadBuffer[0] != (byte)'H'
                || consumedReadBuffer[1] != (byte)'T'
                || consumedReadBuffer[2] != (byte)'T'
                || consumedReadBuffer[3] != (byte)'P'
                || consumedReadBuffer[4] != (byte)'/')
            {
                // this is not an HTTP response at all
                this.byteReader.PutBack(consumedReadBuffer);
                return (TlsWithMetaStreamReceiveMessageResult.ProtocolError, consumedReadBuffer);
            }
        }


        return (TlsWithMetaStreamReceiveMessageResult.Ok, consumedReadBuffer);
    }

    /// <summary>
    /// Tracks framing over repeated headers. A first Content-Length gives Length, a second gives
    /// InvalidLength, and any mix with Transfer-Encoding gives Conflicting.
    /// </summary>
    private TransferCoding codingAfterContentLength()
        => this.currentTransferCoding switch
        {
            TransferCoding.None => TransferCoding.Length,
            TransferCoding.Length => TransferCoding.InvalidLength,
            TransferCoding.Chunked => TransferCoding.Conflicting,
            TransferCoding.Conflicting => TransferCoding.Conflicting,
            TransferCoding.InvalidLength => TransferCoding.InvalidLength,
            TransferCoding.UnsupportedEncoding => TransferCoding.Conflicting,
            _ => throw new InvalidOperationException("Unexpected content transfer encoding encountered."),
        };

    /// <summary>
    /// A second Transfer-Encoding header after Chunked gives UnsupportedEncoding, and one after any
    /// Content-Length gives Conflicting.
    /// </summary>
    private TransferCoding codingAfterTransferEncoding()
        => this.currentTransferCoding switch
        {
            TransferCoding.None => TransferCoding.Chunked,
            TransferCoding.Length => TransferCoding.Conflicting,
            TransferCoding.Chunked => TransferCoding.UnsupportedEncoding,
            TransferCoding.Conflicting => TransferCoding.Conflicting,
            TransferCoding.InvalidLength => TransferCoding.Conflicting,
            TransferCoding.UnsupportedEncoding => TransferCoding.UnsupportedEncoding,
            _ => throw new InvalidOperationException("Unexpected content transfer encoding encountered."),
        };

    // Read parts of body from ByteReader
    // fill buffer by text body
    public async Task<int> readBody(ArraySegment<byte> buffer)
    {
        if (buffer.Count == 0)
        {
            return 0;
        }

        switch (this.currentTransferCoding)
        {
            case TransferCoding.None:
            {
                // With no framing header, data is passed on as long as the stream yields it, and
                // no end of body is tracked.
                return await this.readDataFromBuffering(buffer, buffer.Count).ConfigureAwait(false);
            }

            // fill buffer by length limited body with the CONTENT LENGTH
            case TransferCoding.Length:
            {
                if (this.expectedRemainingDataLength == 0)
                {
                    return 0;
                }

                // Asks for at most the remaining length. For example, with Content-Length 10 and a
                // 4096-byte buffer, up to 10 bytes are read, and later calls ask only for what is
                // left until it reaches 0.
                var localBytesReadCount = await this.readDataFromBuffering(buffer, this.expectedRemainingDataLength).ConfigureAwait(false);

                this.expectedRemainingDataLength -= localBytesReadCount;
                return localBytesReadCount;
            }

            // fill buffer by body with the Chunked transfer encoding
            case TransferCoding.Chunked:
            {
                // Chunk size lines and line ends are copied into the buffer along with the chunk
                // data, so the count covers the chunked framing as well as the data.
                int usefulBytesCount = 0;

                // The loop stops when one byte or less of space is left.
                while (buffer.Count > 1)
                {
                    if (this.expectedRemainingDataLength > 0)
                    {
                        // How much, at most, can we read? Chunk size, buffer size, whichever is smaller.
                        var localBytesReadCount = await this.readDataFromBuffering(buffer, this.expectedRemainingDataLength).ConfigureAwait(false);
                        if (localBytesReadCount > 0)
                        {
                            this.expectedRemainingDataLength -= localBytesReadCount;
                            buffer = buffer.Slice(localBytesReadCount);
                            usefulBytesCount += localBytesReadCount;
                            continue;
                        }

                        return usefulBytesCount;
                    }

                    if (this.expectedRemainingDataLength == -1)
                    {
                        // A chunk size line is expected now.
                        if (buffer.Count < 32)
                        {
                            // Because the whole size line is copied into the buffer, at least 32
                            // bytes of space are required. If nothing has been produced yet, the
                            // call throws; otherwise it returns what it has so the caller can
                            // retry with a fresh buffer.
                            if (usefulBytesCount == 0) throw new InvalidOperationException("Not enough space in the buffer.");
                            return usefulBytesCount;
                        }
                        var localBytesReadCount = await this.readNewChunkSizeTag(buffer).ConfigureAwait(false);
                        if (localBytesReadCount < 0)
                        {
                            return -2;
                        }
                        if (localBytesReadCount == 0)
                        {
                            // couldn't read the bytes from the buffer
                            return usefulBytesCount;
                        }

                        buffer = buffer.Slice(localBytesReadCount);
                        usefulBytesCount += localBytesReadCount;

                        // A chunk size of 0 marks the last chunk, so -2 is stored in place of 0
                        // and the closing empty line can be told apart from the one after ordinary
                        // chunk data.
                        if (this.expectedRemainingDataLength == 0)
                        {
                            this.expectedRemainingDataLength = -2;
                        }
                        continue;
                    }

                    // de-chunk
                    if (this.expectedRemainingDataLength == 0 || this.expectedRemainingDataLength == -2)
                    {
                        // The line ending after the chunk data is expected now.
                        var localBytesReadCount = await this.skipCrlf(buffer).ConfigureAwait(false);
                        if (localBytesReadCount < 0)
                        {
                            return -2;
                        }
                        if (localBytesReadCount == 0)
                        {
                            // couldn't read the bytes from the buffer
                            return usefulBytesCount;
                        }

                        // Moves 0 to -1 so a new size line is read next, or -2 to -3 so a further
                        // call returns -1. The call returns here so that each chunk ends one call.
                        this.expectedRemainingDataLength = this.expectedRemainingDataLength - 1;
                        return usefulBytesCount + localBytesReadCount;
                    }

                    // Reached only in state -3, after the closing empty line.
                    return -1;
                }

                if (usefulBytesCount == 0) throw new InvalidOperationException("Not enough single space in the buffer.");
                return usefulBytesCount;
            }

            default:
            {
                throw new InvalidOperationException("Unexpected content transfer encoding encountered.");
            }
        }
    }

    public async Task<(TlsWithMetaStreamReceiveMessageResult, HttpHeader)> readHeader()
    {
        var (result, line) =
            await this.byteReader.ReceiveLineAsync().ConfigureAwait(false);

        if (result != TlsWithMetaStreamReceiveMessageResult.Ok)
        {
            return (result, null);
        }

        var parsedHeader = new HttpHeader(line);

        // The parsed header is returned in every case, so the caller can forward it whether or not
        // it affected the reader's state.
        switch (parsedHeader.name)
        {
            case httpHeaderConnection:
            {
                // The value is a list of options, e.g. "keep-alive, Upgrade"; each one is read.
                foreach (string option in parsedHeader.value.ToLowerInvariant().Split(',', StringSplitOptions.TrimEntries))
                {
                    // Options are applied in order, so the last recognised one wins. "keep-alive,
                    // Upgrade" ends as Upgrade.
                    switch (option)
                    {
                        case "keep-alive":
                        {
                            this.currentConnectionOptions = HttpReaderConnectionOptions.Persistent;
                            break;
                        }
                        case "close":
                        {
                            this.currentConnectionOptions = HttpReaderConnectionOptions.Close;
                            break;
                        }
                        case httpHeaderUpgrade:
                        {
                            this.currentConnectionOptions = HttpReaderConnectionOptions.Upgrade;
                            break;
                        }
                        default:
                            break;
                    }
                }
                break;
            }

            case httpHeaderContentLength:
            {
                // The value is parsed only when this is the first length header. After a
                // duplicate, the state is InvalidLength and the stored count is left as it was.
                this.currentTransferCoding = codingAfterContentLength();
                if (this.currentTransferCoding == TransferCoding.Length &&
                    (!long.TryParse(parsedHeader.value, out this.expectedRemainingDataLength) || this.expectedRemainingDataLength < 0))
                {
                    // header format problem
                    currentTransferCoding = TransferCoding.InvalidLength;
                }
                break;
            }

            case httpHeaderTransferEncoding:
            {
                this.currentTransferCoding = codingAfterTransferEncoding();
                if (this.currentTransferCoding == TransferCoding.Chunked)
                {
                    // Only the exact value "chunked", in any letter case, counts. A list such as
                    // "gzip, chunked" becomes UnsupportedEncoding. The size line state -1 is set
                    // in either case.
                    if (!string.Equals(parsedHeader.value, "chunked", StringComparison.OrdinalIgnoreCase))
                        this.currentTransferCoding = TransferCoding.UnsupportedEncoding;
                    this.expectedRemainingDataLength = -1;
                }
                break;
            }

            default:
                break;
        }


        return (TlsWithMetaStreamReceiveMessageResult.Ok, parsedHeader);
    }

    /// <summary>
    /// Returns the size line's byte count after copying it into the buffer, 0 at end of stream, or
    /// -1 when no line was found or the size is bad.
    /// </summary>
    private async Task<int> readNewChunkSizeTag(ArraySegment<byte> buffer)
    {
        var readsLine =
            await this.byteReader.ReceiveLineAsync().ConfigureAwait(false);

        if (readsLine.Item1 == TlsWithMetaStreamReceiveMessageResult.EOF)
        {
            // Chunked body not ended properly.
            return 0;
        }

        if (readsLine.Item1 == TlsWithMetaStreamReceiveMessageResult.ProtocolError)
        {
            // Chunk size line not found.
            return -1;
        }

        // Only bare hex digits are accepted. "1A" plus CRLF stores 26 and returns 4, while a line
        // with anything after the digits fails to parse and is put back.
        var intString = TextEncodings.ascii.GetString(SegmentHelpers.trimLineEnd(readsLine.Item2));
        if (intString.Length == 0
            || !long.TryParse(intString, NumberStyles.AllowHexSpecifier, null, out this.expectedRemainingDataLength)
            || this.expectedRemainingDataLength < 0)
        {
            // Bogus chunk size. Return the line to the reader.
            this.byteReader.PutBack(readsLine.Item2);
            return -1;
        }

        readsLine.Item2.CopyTo(buffer);
        return readsLine.Item2.Count;
    }

    /// <summary>
    /// Expects an empty line (just a line end) and copies it through. It returns its length, 0 at
    /// end of stream, or -1 when the line holds data.
    /// </summary>
    private async Task<int> skipCrlf(ArraySegment<byte> destination)
    {
        var eolRead =
            await this.byteReader.ReceiveLineAsync().ConfigureAwait(false);

        if (eolRead.Item1 == TlsWithMetaStreamReceiveMessageResult.EOF)
        {
            // Chunked body not ended properly.
            return 0;
        }

        if (eolRead.Item1 == TlsWithMetaStreamReceiveMessageResult.ProtocolError)
        {
            // Chunked body delimiter not found.
            return (-1);
        }
        ArraySegment<byte> emptyLine = eolRead.Item2;
        if (SegmentHelpers.trimLineEnd(emptyLine).Count > 0)
        {
            // Not the expected empty line. Return it to the reader.
            this.byteReader.PutBack(emptyLine);
            return (-1);
        }

        emptyLine.CopyTo(destination);
        return emptyLine.Count;
    }

    /// <summary>
    /// Drains whatever is buffered without touching the stream and passes no length limit.
    /// </summary>
    public int readExisting(ArraySegment<byte> buffer)
    {
        return this.byteReader.Buffer.CopyTo(buffer, null);
    }


    /// <summary>
    /// Buffered bytes must be used first; reading the stream directly while bytes are buffered
    /// would deliver later bytes ahead of earlier ones.
    /// </summary>
    private async Task<int> readDataFromBuffering(ArraySegment<byte> buffer, long readLength)
    {
        if (this.moreBytesAvailable)
        {
            return this.byteReader.Buffer.CopyTo(buffer, readLength);
        }

        // How much, at most, can we read? Chunk size, buffer size, whichever is smaller.
        var readingBufferLength = (int)Math.Min(buffer.Count, readLength);

        return await this.byteReader.ReceiveDirectAsync(buffer.Slice(0, readingBufferLength)).ConfigureAwait(false);
    }


    /// <summary>
    /// Header name prefixes with the ": " separator, as ASCII bytes, for writing header lines.
    /// </summary>
    public static readonly ArraySegment<byte> hostHeader = TextEncodings.ascii.GetBytes("Host: ");
    public static readonly ArraySegment<byte> userAgentHeader = TextEncodings.ascii.GetBytes("User-Agent: ");
    public static readonly ArraySegment<byte> xRealIpHeader = TextEncodings.ascii.GetBytes("X-Real-IP: ");
    public static readonly ArraySegment<byte> xForwardedForHeader = TextEncodings.ascii.GetBytes("X-Forwarded-For: ");
    public static readonly ArraySegment<byte> xSslCert = TextEncodings.ascii.GetBytes("X-SSL-CERT: ");
}
