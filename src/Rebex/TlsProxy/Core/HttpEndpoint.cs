/*
 * Parses an HTTP byte stream message by message and re-emits it into the endpoint's buffer,
 * rewriting or adding selected headers along the way. ReadAsync relays raw bytes while reader is
 * null, and otherwise runs RunAsync, a state machine over processorState. Each message moves from
 * StartOfMessage through Headline, Header and Content, then back to StartOfMessage, and every
 * piece reaches the buffer through WriteOutput. Messages are HttpExchange objects taken from
 * exchangeQueue; subclasses decide how they are taken and finished and how parser errors are
 * answered. Once the reader is released, later reads fall back to rawStream, and
 * CompleteMessagesAsync settles whatever exchanges remain.
 */
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Rebex;
using Rebex.Security.Certificates;
using Rebex.TlsProxy;
using Rebex.TlsProxy.Configuration.Model;
using Rebex.TlsProxy.Core.Http;
using Rebex.TlsProxy.Service.Logging;
using Rebex.TlsProxy.Util;
using Serilog.Events;

namespace Rebex.TlsProxy.Core {
	/// <summary>
	/// Subclasses pick the direction through IsRequestSide and IsResponseSide, and turn on header
	/// rewrites by overriding the five virtual flags below, all of which default to false.
	/// </summary>
	internal abstract class HttpEndpoint : ProxyEndpoint, IBufferedEndpoint, IHttpProcessorLog {
		private static readonly ArraySegment<byte> CrLf;
		protected const string BadRequestHeadline = "HTTP/1.1 400 BAD request not understood by proxy.";
		protected static readonly ArraySegment<byte> BadRequestResponse;
		private static readonly ArraySegment<byte> ClientIpPrefix;
		private static readonly ArraySegment<byte> Separator;
		/// <summary>
		/// Used for pass-through reads whenever reader is null, and for the raw relay that follows
		/// a closing finish.
		/// </summary>
		protected readonly ProxyStream rawStream;
		protected HttpExchangeQueue exchangeQueue;
		protected TunnelDef definition;
		protected HttpProcessorState processorState;
		protected HttpReader reader;
		/// <summary>
		/// Lazily computed caches. A default segment has a null array and means "not computed yet".
		/// An empty segment built from an array is not equal to default, so an empty result is
		/// cached too.
		/// </summary>
		private ArraySegment<byte> hostValue;
		private ArraySegment<byte> clientAddress;
		private ArraySegment<byte> clientCertificate;
		/// <summary>
		/// Bytes that did not fit into buffer. RunAsync emits them before doing anything else, so
		/// output order is kept.
		/// </summary>
		private ArraySegment<byte> pendingOutput;
		protected HttpExchange currentExchange;
		protected HttpExchange previousExchange;
		/// <summary>
		/// Bytes placed in buffer during the current ReadAsync call, counted from offset zero.
		/// ProcessMessagesAsync returns this value.
		/// </summary>
		protected int outputLength;
		/// <summary>
		/// Per-message flags, reset in StartNextMessageAsync. They make each injected header appear
		/// at most once, whether it replaces an existing line or is added at the blank line.
		/// </summary>
		protected bool upgradeSeen;
		protected bool hostWritten;
		protected bool userAgentWritten;
		protected bool realIpWritten;
		protected bool forwardedForWritten;
		protected bool clientCertificateWritten;
		public SocketTransclientLogger HttpAccessLog { get; set; }
		public abstract bool IsRequestSide { get; }
		public abstract bool IsResponseSide { get; }
		public abstract string MessageKind { get; }
		protected abstract Task FinishExchangeAsync();
		protected abstract Task<HttpExchange> TakeExchangeAsync();
		protected abstract Task AnswerParserErrorAsync();
		protected abstract Task CompleteAndWaitAsync(HttpProcessorState fromState, HttpProcessorState toState);
		public virtual bool UseHostOverride {
			get {
				return false;
			}
		}
		public virtual bool AddRealIp {
			get {
				return false;
			}
		}
		public virtual bool AddForwardedFor {
			get {
				return false;
			}
		}
		public virtual bool AddClientCertificate {
			get {
				return false;
			}
		}
		public virtual bool RewriteUserAgent {
			get {
				return false;
			}
		}
		static HttpEndpoint() {
			CrLf = TextEncodings.ascii.GetBytes("\r\n");
			ClientIpPrefix = TextEncodings.ascii.GetBytes("ClientIP/");
			Separator = TextEncodings.ascii.GetBytes("; ");
			string body = "<http><body>TLS Proxy was not able to parse the HTTP request.</body></http>";
			// Content-Length uses the string's character count, which equals its byte count only
			// because the body is plain ASCII.
			BadRequestResponse = TextEncodings.ascii.GetBytes("HTTP/1.1 400 BAD request not understood by proxy.\r\nConnection: close\r\nContent-Length: " + body.Length + "\r\n" + "\r\n" + body);
		}
		public HttpEndpoint(string name, TunnelChannel channel, int bufferSize) : base(name, channel, bufferSize) {
			rawStream = HttpProcessorHelpers.CreateStream(channel);
		}
		public override Task<int> ReadAsync() {
			// Returns the number of bytes now in buffer. With no parser attached, the stream is
			// copied through unchanged.
			if (reader == null) return rawStream.ReadAsync(buffer); else return ProcessMessagesAsync();
		}
		/// <summary>
		/// Starts each call with an empty buffer. Any exception drops the parser, so that reads
		/// after this call go to rawStream.
		/// </summary>
		private async Task<int> ProcessMessagesAsync() {
			outputLength = 0;
			bool failed = false;
			try {
				await RunAsync().ConfigureAwait(continueOnCapturedContext: false);
			} catch (Exception ex) {
				if (!closed) {
					LogError(ex, "HTTP " + MessageKind + " parser failed");
				}
				outputLength = 0;
				reader = null;
				failed = true;
			}
			// Runs completion once a call produced nothing or the parser was released. The
			// conditions guarantee one outcome is always chosen: failure first, then empty output,
			// then a stopped parser. For example, a relay read of 500 raw bytes with reader null
			// gives ParsingStopped, and the call still returns 500.
			if (outputLength == 0 || reader == null) {
				HttpResponseStatus outcome = null;
				if (failed) outcome = HttpResponseStatus.ProcessingFailed; else if (outputLength == 0) outcome = HttpResponseStatus.ClosedBeforeResponse; else if (reader == null) outcome = HttpResponseStatus.ParsingStopped;
				await CompleteMessagesAsync(outcome).ConfigureAwait(continueOnCapturedContext: false);
				LogMessage(LogLevel.Debug, "Processing finished.");
			}
			return outputLength;
		}
		private async Task RunAsync() {
			// Each pass fills the output buffer until it holds more than half its capacity; the
			// caller flushes outputLength bytes and calls again, so state must survive between calls.
			while (outputLength <= buffer.Count / 2) {
				// If pending bytes are still larger than the free space, WriteOutput re-queues the
				// rest and the loop ends. For example, with an 8192-byte buffer and 10000 pending
				// bytes, 8192 are copied, 1808 stay pending, and 8192 exceeds 4096, so the loop
				// stops.
				if (pendingOutput.Count > 0) {
					ArraySegment<byte> pending = pendingOutput;
					pendingOutput = ArraySegment<byte>.Empty;
					WriteOutput(pending);
					continue;
				}
				switch (processorState) {
				case HttpProcessorState.StartOfMessage:
					await StartNextMessageAsync().ConfigureAwait(continueOnCapturedContext: false);
					break;
				case HttpProcessorState.Headline:
					await ReadHeadlineAsync().ConfigureAwait(continueOnCapturedContext: false);
					break;
				case HttpProcessorState.Header:
					await ReadHeaderAsync().ConfigureAwait(continueOnCapturedContext: false);
					break;
				case HttpProcessorState.Content:
					// Body reads start only on an empty buffer, so headers are flushed first and
					// readBody always gets the whole buffer. The pass also returns after any body
					// bytes, keeping each body fill in its own flush.
					if (outputLength > 0) return;
					await ReadContentAsync().ConfigureAwait(continueOnCapturedContext: false);
					if (outputLength > 0) return;
					break;
				case HttpProcessorState.Finish:
					await FinishAsync().ConfigureAwait(continueOnCapturedContext: false);
					return;
				case HttpProcessorState.Upgrade:
					// After a protocol switch, the parser finishes and whatever follows is relayed
					// as raw bytes.
					processorState = HttpProcessorState.FinishAndRelay;
					break;
				case HttpProcessorState.FinishAndRelay:
					await FinishAsync().ConfigureAwait(continueOnCapturedContext: false);
					return;
				case HttpProcessorState.Stop:
					return;
				case HttpProcessorState.ParserError:
					await HandleParserErrorAsync().ConfigureAwait(continueOnCapturedContext: false);
					return;
				default:
					throw new InvalidOperationException("Invalid HTTP data processor state.");
				}
			}
		}
		/// <summary>
		/// Settles the current exchange, then picks one of three paths: upgrade, reuse of the same
		/// exchange for a final response after an interim one, or taking the next exchange.
		/// </summary>
		private async Task StartNextMessageAsync() {
			bool readNext = true;
			if (currentExchange != null) {
				await FinishExchangeAsync().ConfigureAwait(continueOnCapturedContext: false);
				// When IsRequestSide is false, a message with ResponseStatus.IsSwitchingProtocols ends normal parsing; with IsInterim
				// the same message object is reused instead of fetching the next one.
				if (!IsRequestSide) {
					if (currentExchange.ResponseStatus.IsSwitchingProtocols) {
						processorState = HttpProcessorState.Upgrade;
						return;
					}
					if (currentExchange.ResponseStatus.IsInterim) {
						// For example, after "100 Continue" the following "200 OK" is parsed
						// against the same exchange, and it still gets its own set of header
						// flags.
						currentExchange.ExpectFinalResponse();
						readNext = false;
					}
				} else if (upgradeSeen && currentExchange.ResponseStatus?.IsSwitchingProtocols == true) {
					processorState = HttpProcessorState.Upgrade;
					return;
				}
			}
			if (readNext) {
				HttpExchange next = await TakeExchangeAsync().ConfigureAwait(continueOnCapturedContext: false);
				// No next message: exchangeQueue.State decides between a parser error, a closing finish or
				// a plain stop.
				if (next == null) {
					HttpExchangeQueueState state = exchangeQueue.State;
					switch (state) {
					default:
						throw new InvalidOperationException("Invalid state.");
					case HttpExchangeQueueState.Active:
						processorState = HttpProcessorState.ParserError;
						break;
					case HttpExchangeQueueState.Closing:
						processorState = HttpProcessorState.FinishAndRelay;
						break;
					case HttpExchangeQueueState.Closed:
						processorState = HttpProcessorState.Stop;
						break;
					}
					return;
				}
				// previousExchange lets CompleteMessagesAsync wait on that exchange's
				// ResponseDone.
				previousExchange = currentExchange;
				currentExchange = next;
			}
			upgradeSeen = false;
			hostWritten = false;
			userAgentWritten = false;
			realIpWritten = false;
			forwardedForWritten = false;
			clientCertificateWritten = false;
			processorState = HttpProcessorState.Headline;
		}
		private async Task ReadHeadlineAsync() {
			// When the exchange's response is no longer unclaimed, this endpoint does not parse it
			// and moves from Headline to Stop through CompleteAndWaitAsync.
			if (IsResponseSide && !currentExchange.IsResponseUnclaimed) {
				await CompleteAndWaitAsync(HttpProcessorState.Headline, HttpProcessorState.Stop).ConfigureAwait(continueOnCapturedContext: false);
				return;
			}
			(TlsWithMetaStreamReceiveMessageResult result, ArraySegment<byte> headline) = await reader.readConnection(IsRequestSide).ConfigureAwait(continueOnCapturedContext: false);
			// The claim is attempted only after the read completes. If it fails, the read headline
			// is not forwarded.
			if (IsResponseSide && !currentExchange.TryClaimResponse()) {
				await CompleteAndWaitAsync(HttpProcessorState.Headline, HttpProcessorState.Stop).ConfigureAwait(continueOnCapturedContext: false);
				return;
			}
			if (result == TlsWithMetaStreamReceiveMessageResult.EOF) {
				if (IsResponseSide) {
					currentExchange.ResponseStatus = HttpResponseStatus.ClosedBeforeResponse;
				}
				// An EOF with an empty headline is a close between messages, so only a partial
				// headline produces a warning.
				if (!HttpProcessorHelpers.IsEmpty(headline)) LogMessage(LogLevel.Warning, "Connection closed prematurely while receiving headline.");
				processorState = HttpProcessorState.Finish;
			} else if (result == TlsWithMetaStreamReceiveMessageResult.ProtocolError) {
				if (IsResponseSide) {
					currentExchange.ResponseStatus = HttpResponseStatus.ProxyBadRequest;
				}
				LogParserError("Cannot parse HTTP " + MessageKind + " headline.");
				if (IsLogEnabled(LogLevel.Debug)) {
					// Long headlines are cut to 200 bytes for the debug log. Shorter ones are
					// logged without their line ending.
					if (headline.Count > 200) {
						LogMessage(LogLevel.Debug, "Unrecognized headline (first 200 bytes): " + HttpLogText.Encoding.GetString(HttpProcessorHelpers.Truncate(headline, 200L)));
					} else {
						LogMessage(LogLevel.Debug, "Unrecognized headline: " + HttpLogText.Encoding.GetString(SegmentHelpers.trimLineEnd(headline)));
					}
				}
				processorState = HttpProcessorState.ParserError;
			} else {
				if (IsResponseSide) {
					currentExchange.ResponseStatus = new HttpResponseStatus(headline);
				} else {
					// This is a byte-exact, case-sensitive match. The flag is read on the response
					// side in ReadContentAsync to skip the body.
					currentExchange.IsHeadRequest = headline.AsSpan().StartsWith("HEAD "u8);
				}
				if (IsTrafficLogEnabled()) {
					LogTraffic("HTTP " + MessageKind + "(" + currentExchange?.Id + "): " + HttpLogText.Encoding.GetString(SegmentHelpers.trimLineEnd(headline)));
				}
				// The headline bytes, including the line ending, are forwarded as received.
				WriteOutput(headline);
				processorState = HttpProcessorState.Header;
			}
		}
		private async Task ReadHeaderAsync() {
			(TlsWithMetaStreamReceiveMessageResult result, HttpHeader header) = await reader.readHeader().ConfigureAwait(continueOnCapturedContext: false);
			if (result == TlsWithMetaStreamReceiveMessageResult.EOF) {
				processorState = HttpProcessorState.Finish;
				LogMessage(LogLevel.Warning, "Connection closed prematurely while parsing HTTP header.");
				return;
			}
			if (result == TlsWithMetaStreamReceiveMessageResult.ProtocolError) {
				processorState = HttpProcessorState.ParserError;
				LogParserError("Unable to parse HTTP header.");
				return;
			}
			// An empty name marks the blank line that ends the header block.
			switch (header.name) {
			case "":
				// Enabled headers not yet written are inserted just before the blank line. For
				// example, with AddRealIp on and no X-Real-IP in the message, it is added here. If
				// the message already had one, that line was replaced in place and the flag
				// prevents a second copy.
				if (UseHostOverride && !hostWritten) WriteHostHeader();
				if (RewriteUserAgent && !userAgentWritten) WriteUserAgentHeader(ArraySegment<byte>.Empty);
				if (AddRealIp && !realIpWritten) WriteRealIpHeader();
				if (AddForwardedFor && !forwardedForWritten) WriteForwardedForHeader();
				if (AddClientCertificate && !clientCertificateWritten) WriteClientCertificateHeader();
				WriteOutput(header.line);
				processorState = HttpProcessorState.Content;
				break;
			case "host":
				// With the override on, the received Host line is dropped, and repeated Host lines
				// collapse into one configured value.
				if (UseHostOverride) {
					if (!hostWritten) WriteHostHeader();
				} else {
					WriteOutput(header.line);
				}
				break;
			case "user-agent":
				if (RewriteUserAgent) {
					// The received line is passed along so the transform can reuse its value.
					if (!userAgentWritten) WriteUserAgentHeader(header.line);
				} else {
					WriteOutput(header.line);
				}
				break;
			case "x-real-ip":
				if (AddRealIp) {
					if (!realIpWritten) WriteRealIpHeader();
				} else {
					WriteOutput(header.line);
				}
				break;
			case "x-forwarded-for":
				if (AddForwardedFor) {
					if (!forwardedForWritten) WriteForwardedForHeader();
				} else {
					WriteOutput(header.line);
				}
				break;
			case "x-ssl-cert":
				if (AddClientCertificate) {
					if (!clientCertificateWritten) WriteClientCertificateHeader();
				} else {
					WriteOutput(header.line);
				}
				break;
			case "upgrade":
				// upgradeSeen is read by StartNextMessageAsync on the request side.
				upgradeSeen = true;
				LogBytes(LogLevel.Debug, SegmentHelpers.trimLineEnd(header.line));
				WriteOutput(header.line);
				break;
			case "connection":
				// For IsRequestSide the connection disposition parsed from this header is copied onto the
				// message so later keep-alive decisions can see it.
				if (IsRequestSide) currentExchange.RequestConnectionOptions = reader.connectionOptions;
				LogBytes(LogLevel.Debug, SegmentHelpers.trimLineEnd(header.line));
				WriteOutput(header.line);
				break;
			case "content-length":
			case "transfer-encoding":
				LogBytes(LogLevel.Debug, SegmentHelpers.trimLineEnd(header.line));
				WriteOutput(header.line);
				break;
			default:
				WriteOutput(header.line);
				break;
			}
		}
		private async Task ReadContentAsync() {
			// A response to HEAD, and a 1xx, 204 or 304 response, has no content whatever its headers say.
			if (IsResponseSide && (currentExchange.IsHeadRequest || currentExchange.ResponseStatus.NoContent)) {
				processorState = HttpProcessorState.StartOfMessage;
				return;
			}
			// The transfer coding is determined by the reader from the headers just parsed.
			TransferCoding encoding = reader.messageTransferCoding;
			switch (encoding) {
			case TransferCoding.None: {
				// Without Content-Length or Transfer-Encoding, only a IsResponseSide message marked
				// Connection: close is read until the peer closes; anything else is treated as
				// bodiless.
				if (!(IsResponseSide && (reader.connectionOptions == HttpReaderConnectionOptions.Close || currentExchange.RequestConnectionOptions == HttpReaderConnectionOptions.Close))) {
					processorState = HttpProcessorState.StartOfMessage;
					if (IsResponseSide) LogMessage(LogLevel.Debug, "Content-Length or Transfer-Encoding not specified. Assuming no content.");
					break;
				}
				// When the body is read until close only because the request asked for it, the
				// response's own option is recorded as Close.
				if (reader.connectionOptions == HttpReaderConnectionOptions.NotSpecified) {
					reader.connectionOptions = HttpReaderConnectionOptions.Close;
					LogMessage(LogLevel.Debug, "Connection header not specified. Assuming Connection: Close.");
				}
				// Reads straight into buffer. A zero result means the peer closed, which ends this
				// body.
				int received = await reader.readBody(buffer.Slice(outputLength)).ConfigureAwait(continueOnCapturedContext: false);
				if (received > 0) {
					outputLength += received;
				} else {
					processorState = HttpProcessorState.Finish;
					LogMessage(LogLevel.Debug, "Connection closed. The content reading finished.");
				}
				break;
			}
			case TransferCoding.Length: {
				// messageDataLength is the remaining byte count of a fixed-length body; zero means the body is
				// complete and the next message may start.
				if (reader.messageDataLength == 0L) {
					processorState = HttpProcessorState.StartOfMessage;
					LogMessage(LogLevel.Debug, "The content read successfully.");
					break;
				}
				int received = await reader.readBody(buffer.Slice(outputLength)).ConfigureAwait(continueOnCapturedContext: false);
				if (received > 0) {
					outputLength += received;
				} else {
					processorState = HttpProcessorState.Finish;
					LogMessage(LogLevel.Warning, "Connection closed prematurely while receiving " + MessageKind + " content.");
				}
				break;
			}
			case TransferCoding.Chunked: {
				int received = await reader.readBody(buffer.Slice(outputLength)).ConfigureAwait(continueOnCapturedContext: false);
				// readBody reports chunked results by sign: below -1 is a parse error, -1 is the end
				// of the body, 0 is a closed connection and a positive value is bytes read.
				if (received < -1) {
					processorState = HttpProcessorState.ParserError;
					LogParserError("Failed to receive " + MessageKind + " chunked content.");
				} else if (received == -1) {
					processorState = HttpProcessorState.StartOfMessage;
					LogMessage(LogLevel.Debug, "The content read successfully.");
				} else if (received == 0) {
					processorState = HttpProcessorState.Finish;
					LogMessage(LogLevel.Warning, "Connection closed prematurely while receiving " + MessageKind + " chunked content.");
				} else {
					outputLength += received;
				}
				break;
			}
			// Invalid framing switches to the parser-error path without forwarding any body bytes.
			case TransferCoding.Conflicting:
				processorState = HttpProcessorState.ParserError;
				LogParserError("HTTP " + MessageKind + " specified both Content-Length and Transfer-Encoding headers.");
				break;
			case TransferCoding.InvalidLength:
				processorState = HttpProcessorState.ParserError;
				LogParserError("HTTP " + MessageKind + " specified invalid (or multiple) Content-Length header(s).");
				break;
			case TransferCoding.UnsupportedEncoding:
				processorState = HttpProcessorState.ParserError;
				LogParserError("HTTP " + MessageKind + " specified invalid (or multiple) Transfer-Encoding header(s).");
				break;
			default:
				throw new InvalidOperationException("Unexpected Transfer-Encoding encountered.");
			}
		}
		private async Task HandleParserErrorAsync() {
			// When exchangeQueue.IgnoreParserErrors is set, a parser error ends the connection; otherwise the subclass
			// handles it in AnswerParserErrorAsync.
			if (exchangeQueue.IgnoreParserErrors) {
				processorState = HttpProcessorState.FinishAndRelay;
				await FinishAsync().ConfigureAwait(continueOnCapturedContext: false);
			} else {
				await AnswerParserErrorAsync().ConfigureAwait(continueOnCapturedContext: false);
			}
		}
		private async Task FinishAsync() {
			// Bytes the reader has buffered but not parsed are flushed before the reader can be
			// released, so they are not lost.
			if (reader.moreBytesAvailable) {
				outputLength += reader.readExisting(buffer.Slice(outputLength));
			}
			// If nothing was flushed, the parser is released, and on a closing finish the rest of
			// the stream is relayed raw through rawStream.
			if (outputLength == 0) {
				reader = null;
				if (processorState == HttpProcessorState.FinishAndRelay) {
					LogMessage(LogLevel.Debug, "Processing going to finish.");
					// The first raw read happens in this same call, so the caller receives data
					// immediately. With plain Finish and nothing flushed, the call returns zero,
					// and ProcessMessagesAsync completes with ClosedBeforeResponse.
					outputLength = await rawStream.ReadAsync(buffer).ConfigureAwait(continueOnCapturedContext: false);
				}
			}
		}
		private void WriteHostHeader() {
			// Writes the header-name bytes from HttpReader, then the configured value, then CRLF.
			WriteOutput(HttpReader.hostHeader);
			WriteOutput(GetHostValue());
			WriteOutput(CrLf);
			hostWritten = true;
		}
		private void WriteUserAgentHeader(ArraySegment<byte> header) {
			// Without a configured transform, the received line is written unchanged. When called
			// from the blank line with an empty header, this writes nothing, so no User-Agent is
			// added.
			if (definition.HttpUserAgentTransform.Value != default) {
				(bool transformed, ArraySegment<byte> userAgent) = TransformUserAgent(header);
				if (transformed) {
					WriteOutput(HttpReader.userAgentHeader);
					WriteOutput(userAgent);
					WriteOutput(CrLf);
				} else {
					WriteOutput(header);
				}
			} else {
				WriteOutput(header);
			}
			userAgentWritten = true;
		}
		private void WriteRealIpHeader() {
			WriteOutput(HttpReader.xRealIpHeader);
			WriteOutput(GetClientAddress());
			WriteOutput(CrLf);
			realIpWritten = true;
		}
		private void WriteForwardedForHeader() {
			WriteOutput(HttpReader.xForwardedForHeader);
			WriteOutput(GetClientAddress());
			WriteOutput(CrLf);
			forwardedForWritten = true;
		}
		private void WriteClientCertificateHeader() {
			// The flag is set even when no header format is configured. In that case an existing
			// X-SSL-Cert line is dropped and nothing replaces it.
			if (definition.HttpXCertHeader.Value != default) {
				WriteOutput(HttpReader.xSslCert);
				WriteOutput(GetClientCertificate());
				WriteOutput(CrLf);
			}
			clientCertificateWritten = true;
		}
		/// <summary>
		/// Copies what fits and queues the rest in pendingOutput, keeping it as a view of the
		/// caller's array until it is emitted. For example, with a 100-byte buffer, outputLength 90
		/// and 25 bytes of data, 10 bytes are copied and 15 are queued.
		/// </summary>
		private void WriteOutput(ArraySegment<byte> data) {
			int count = Math.Min(data.Count, buffer.Count - outputLength);
			// count can only be negative if outputLength has already run past the end of buffer.
			if (count < 0) throw new InvalidOperationException("Unexpected buffer count.");
			if (count > 0) {
				Array.Copy(data.Array, data.Offset, buffer.Array, outputLength, count);
				outputLength += count;
			}
			if (count != data.Count) {
				if (count > 0) data = data.Slice(count);
				if (pendingOutput.Count == 0) {
					pendingOutput = data;
				} else {
					pendingOutput = HttpProcessorHelpers.Concat(pendingOutput, data);
				}
			}
		}
		private ArraySegment<byte> GetHostValue() {
			if (hostValue == default) {
				// The override text is converted once and reused for every message on this
				// endpoint.
				hostValue = TextEncodings.ascii.GetBytes(definition.HttpHostOverride);
			}
			return hostValue;
		}
		private (bool, ArraySegment<byte>) TransformUserAgent(ArraySegment<byte> header) {
			ArraySegment<byte> address = GetClientAddress();
			if (!HttpProcessorHelpers.IsEmpty(address)) {
				string text = TextEncodings.ascii.GetString(header);
				if (text.Length > 0) {
					int colon = text.IndexOf(':');
					if (colon < 0) return (false, ArraySegment<byte>.Empty);
					text = text.Substring(colon + 1).Trim();
				}
				if (text.Length == 0) text = "Unspecified";
				switch (definition.HttpUserAgentTransform.Value) {
				case HttpHeaderTransform.AppendClientIP:
					// Append builds "value" + "ClientIP/" + address... the arguments of ConcatReversed are
					// in reverse order, so the result is the text followed by the prefix,
					// separator and address as built by ConcatReversed.
					return (true, HttpProcessorHelpers.ConcatReversed(HttpProcessorHelpers.ConcatReversed(HttpProcessorHelpers.ConcatReversed(address, ClientIpPrefix), Separator), TextEncodings.ascii.GetBytes(text)));
				case HttpHeaderTransform.PrependClientIP:
					return (true, HttpProcessorHelpers.Concat(HttpProcessorHelpers.Concat(HttpProcessorHelpers.Concat(ClientIpPrefix, address), Separator), TextEncodings.ascii.GetBytes(text)));
				default:
					throw new InvalidOperationException("Unknown HttpHeaderTransform.");
				}
			}
			return (false, ArraySegment<byte>.Empty);
		}
		private ArraySegment<byte> GetClientAddress() {
			if (clientAddress == default) {
				// Only IP endpoints give an address. Otherwise the address stays empty, which
				// disables the User-Agent rewrite, while the X-Real-IP and X-Forwarded-For headers
				// are still written with an empty value.
				if (rawRemoteEndPoint is IPEndPoint endPoint) {
					clientAddress = TextEncodings.ascii.GetBytes(endPoint.Address.ToString());
				} else {
					clientAddress = ArraySegment<byte>.Empty;
				}
			}
			return clientAddress;
		}
		private ArraySegment<byte> GetClientCertificate() {
			// A formatting failure is logged once and cached as an empty value, so it is not
			// retried for later messages.
			if (clientCertificate == default) {
				try {
					if (peerCertificateChain?.LeafCertificate is Certificate certificate) {
						clientCertificate = TextEncodings.ascii.GetBytes(HttpProcessorHelpers.FormatCertificateHeader(certificate, definition.HttpXCertHeader.Value));
					} else {
						clientCertificate = TextEncodings.ascii.GetBytes("");
					}
				} catch (Exception ex) {
					LogFormat(LogLevel.Info, "Failed to read client certificate data: {0}", ex.Message);
					clientCertificate = TextEncodings.ascii.GetBytes("");
				}
			}
			return clientCertificate;
		}
		/// <summary>
		/// Marks the queue finished, passing whether this ended in a relay. The request side
		/// completes its current request and waits until the previous exchange's response is done,
		/// unless closingToken cancels the wait. The response side completes every remaining
		/// exchange.
		/// </summary>
		private async Task CompleteMessagesAsync(HttpResponseStatus outcome = null) {
			exchangeQueue.Finish(processorState == HttpProcessorState.FinishAndRelay);
			if (currentExchange == null) return;
			if (IsRequestSide) {
				if (currentExchange != null) currentExchange.CompleteRequest();
				if (previousExchange != null) {
					await previousExchange.ResponseDone.WaitAsync(closingToken).ConfigureAwait(continueOnCapturedContext: false);
				}
			} else {
				await CompleteAllAsync(outcome).ConfigureAwait(continueOnCapturedContext: false);
			}
		}
		protected async Task CompleteAllAsync(HttpResponseStatus outcome) {
			// ProcessMessagesAsync always passes a non-null outcome, as traced above.
			if (outcome == null) throw new InvalidOperationException("Invalid method call.");
			currentExchange?.CompleteResponse(outcome);
			// Drains all messages still queued in exchangeQueue and gives each the same outcome, so none
			// are left waiting.
			while (true) {
				HttpExchange next = await exchangeQueue.NextExchangeAsync().ConfigureAwait(continueOnCapturedContext: false);
				if (next == null) break;
				next.CompleteResponse(outcome);
				// Advancing currentExchange makes later log lines carry the latest exchange id.
				previousExchange = currentExchange;
				currentExchange = next;
			}
		}
		bool IHttpProcessorLog.IsLogEnabled(LogLevel level) {
			return IsLogEnabled(level);
		}
		void IHttpProcessorLog.Log(LogLevel level, string message) {
			LogMessage(level, message);
		}
		private void LogMessage(LogLevel level, string message) {
			if (IsLogEnabled(level)) {
				WriteLog(level, "HTTP " + MessageKind + "(" + currentExchange?.Id + "): " + message);
			}
		}
		private void LogFormat(LogLevel level, string format, object argument) {
			if (IsLogEnabled(level)) {
				WriteLog(level, "HTTP " + MessageKind + "(" + currentExchange?.Id + "): " + string.Format(format, argument));
			}
		}
		private void LogBytes(LogLevel level, ArraySegment<byte> data) {
			if (IsLogEnabled(level)) {
				WriteLog(level, "HTTP " + MessageKind + "(" + currentExchange?.Id + "): " + HttpLogText.Encoding.GetString(data));
			}
		}
		private bool IsLogEnabled(LogLevel level) {
			// With no parentTunnel, the lifted comparison yields false, so all tunnel logging is
			// off.
			return parentTunnel?.Level <= level;
		}
		private bool IsDebugLogEnabled() {
			return HttpAccessLog?.IsLogLevelEnabled(LogEventLevel.Debug) ?? false;
		}
		protected bool IsTrafficLogEnabled() {
			// Traffic is logged if either the tunnel log at Info or the access log at Debug is
			// enabled. LogTraffic writes to both.
			return IsLogEnabled(LogLevel.Info) || IsDebugLogEnabled();
		}
		protected void LogTraffic(string message) {
			HttpAccessLog?.WriteDebug(message);
			WriteLog(LogLevel.Info, message);
		}
		/// <summary>
		/// The access log gets only a generic parser-error line. The detailed message goes to the
		/// tunnel log at Warning.
		/// </summary>
		protected void LogParserError(string message) {
			if (IsDebugLogEnabled()) HttpAccessLog?.WriteDebug("HTTP " + MessageKind + " parser error.");
			if (IsLogEnabled(LogLevel.Warning)) LogMessage(LogLevel.Warning, "Parser error: " + message);
		}
		private void LogError(Exception error, string message) {
			parentTunnel?.LogError(error, message);
		}
		private void WriteLog(LogLevel level, string message) {
			parentTunnel?.Log(level, message);
		}
	}
}
