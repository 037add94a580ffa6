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
	internal abstract class lwlhp : mqjpf, dfdys, wqmyv {
		private static readonly ArraySegment<byte> CrLf;
		protected const string exezd = "HTTP/1.1 400 BAD request not understood by proxy.";
		protected static readonly ArraySegment<byte> covrk;
		private static readonly ArraySegment<byte> ClientIpPrefix;
		private static readonly ArraySegment<byte> Separator;
		protected readonly ProxyStream kqqeh;
		protected HttpExchangeQueue ditiw;
		protected TunnelDef yifjs;
		protected HttpProcessorState dxrnk;
		protected HttpReader qzklw;
		private ArraySegment<byte> hostValue;
		private ArraySegment<byte> clientAddress;
		private ArraySegment<byte> clientCertificate;
		private ArraySegment<byte> pendingOutput;
		protected HttpExchange olewr;
		protected HttpExchange slulr;
		protected int nlmed;
		protected bool dxivb;
		protected bool uztpw;
		protected bool pbdfr;
		protected bool gpvvc;
		protected bool zmeyz;
		protected bool gisqe;
		public SocketTransclientLogger ztmqg { get; set; }
		public abstract bool soyzk { get; }
		public abstract bool pwqab { get; }
		public abstract string hsjeu { get; }
		protected abstract Task oficj();
		protected abstract Task<HttpExchange> jxpbm();
		protected abstract Task piudc();
		protected abstract Task sugrf(HttpProcessorState fromState, HttpProcessorState toState);
		public virtual bool dsabd {
			get {
				return false;
			}
		}
		public virtual bool cylxf {
			get {
				return false;
			}
		}
		public virtual bool wbvwf {
			get {
				return false;
			}
		}
		public virtual bool csnuw {
			get {
				return false;
			}
		}
		public virtual bool hfsws {
			get {
				return false;
			}
		}
		static lwlhp() {
			CrLf = (ArraySegment<byte>)TextEncodings.ascii.GetBytes("\r\n");
			ClientIpPrefix = (ArraySegment<byte>)TextEncodings.ascii.GetBytes("ClientIP/");
			Separator = (ArraySegment<byte>)TextEncodings.ascii.GetBytes("; ");
			string body = "<http><body>TLS Proxy was not able to parse the HTTP request.</body></http>";
			covrk = (ArraySegment<byte>)TextEncodings.ascii.GetBytes("HTTP/1.1 400 BAD request not understood by proxy.\r\nConnection: close\r\nContent-Length: " + body.Length + "\r\n" + "\r\n" + body);
		}
		public lwlhp(string name, abelj settings, int bufferSize) : base(name, settings, bufferSize) {
			kqqeh = wtnxs.gpwcv(settings);
		}
		public override Task<int> ReadAsync() {
			// With no parser left the connection is in pass-through mode and raw bytes are copied
			// straight into the buffer.
			if (qzklw == null) return kqqeh.ReadAsync(buffer); else return ProcessMessagesAsync();
		}
		private async Task<int> ProcessMessagesAsync() {
			nlmed = 0;
			bool failed = false;
			try {
				await RunAsync().ConfigureAwait(continueOnCapturedContext: false);
			} catch (Exception ex) {
				if (!closed) {
					LogError(ex, "HTTP " + hsjeu + " parser failed");
				}
				nlmed = 0;
				qzklw = null;
				failed = true;
			}
			// Zero bytes produced or a dropped parser means this stream is done; pending messages
			// are then completed with an outcome matching the cause.
			if (nlmed == 0 || qzklw == null) {
				HttpResponseStatus outcome = null;
				// Failure takes precedence over an empty result, which takes precedence over a
				// dropped parser.
				if (failed) outcome = HttpResponseStatus.ProcessingFailed; else if (nlmed == 0) outcome = HttpResponseStatus.ClosedBeforeResponse; else if (qzklw == null) outcome = HttpResponseStatus.ParsingStopped;
				await CompleteMessagesAsync(outcome).ConfigureAwait(continueOnCapturedContext: false);
				LogMessage(LogLevel.Debug, "Processing finished.");
			}
			return nlmed;
		}
		private async Task RunAsync() {
			// Each pass fills the output buffer until it holds more than half its capacity; the
			// caller flushes nlmed bytes and calls again, so state must survive between calls.
			while (nlmed <= buffer.Count / 2) {
				// Bytes that did not fit on the previous call are written first, so output order
				// matches input order even when a header or headline straddles two buffers.
				if (pendingOutput.Count > 0) {
					ArraySegment<byte> pending = pendingOutput;
					pendingOutput = ArraySegment<byte>.Empty;
					WriteOutput(pending);
					continue;
				}
				switch (dxrnk) {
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
					// Content is only read into an empty buffer, so headline and header bytes
					// already queued go out before any body bytes are appended.
					if (nlmed > 0) return;
					await ReadContentAsync().ConfigureAwait(continueOnCapturedContext: false);
					// Return after any body bytes arrive, so body data is handed on one read at a
					// time rather than appended after other output.
					if (nlmed > 0) return;
					break;
				case HttpProcessorState.Finish:
					await FinishAsync().ConfigureAwait(continueOnCapturedContext: false);
					return;
				case HttpProcessorState.Upgrade:
					dxrnk = HttpProcessorState.FinishAndRelay;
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
		private async Task StartNextMessageAsync() {
			bool readNext = true;
			if (olewr != null) {
				await oficj().ConfigureAwait(continueOnCapturedContext: false);
				// When soyzk is false, a message with ResponseStatus.IsSwitchingProtocols ends normal parsing; with IsInterim
				// the same message object is reused instead of fetching the next one.
				if (!soyzk) {
					if (olewr.ResponseStatus.IsSwitchingProtocols) {
						dxrnk = HttpProcessorState.Upgrade;
						return;
					}
					if (olewr.ResponseStatus.IsInterim) {
						olewr.ExpectFinalResponse();
						readNext = false;
					}
				} else if (dxivb && olewr.ResponseStatus?.IsSwitchingProtocols == true) {
					dxrnk = HttpProcessorState.Upgrade;
					return;
				}
			}
			if (readNext) {
				HttpExchange next = await jxpbm().ConfigureAwait(continueOnCapturedContext: false);
				// No next message: ditiw.State decides between a parser error, a closing finish or
				// a plain stop.
				if (next == null) {
					HttpExchangeQueueState state = ditiw.State;
					switch (state) {
					default:
						throw new InvalidOperationException("Invalid state.");
					case HttpExchangeQueueState.Active:
						dxrnk = HttpProcessorState.ParserError;
						break;
					case HttpExchangeQueueState.Closing:
						dxrnk = HttpProcessorState.FinishAndRelay;
						break;
					case HttpExchangeQueueState.Closed:
						dxrnk = HttpProcessorState.Stop;
						break;
					}
					return;
				}
				slulr = olewr;
				olewr = next;
			}
			// These flags record which headers were seen or injected for one message only, so they
			// are cleared before each new headline.
			dxivb = false;
			uztpw = false;
			pbdfr = false;
			gpvvc = false;
			zmeyz = false;
			gisqe = false;
			dxrnk = HttpProcessorState.Headline;
		}
		private async Task ReadHeadlineAsync() {
			if (pwqab && !olewr.IsResponseUnclaimed) {
				await sugrf(HttpProcessorState.Headline, HttpProcessorState.Stop).ConfigureAwait(continueOnCapturedContext: false);
				return;
			}
			(TlsWithMetaStreamReceiveMessageResult result, ArraySegment<byte> headline) = await qzklw.readConnection(soyzk).ConfigureAwait(continueOnCapturedContext: false);
			if (pwqab && !olewr.TryClaimResponse()) {
				await sugrf(HttpProcessorState.Headline, HttpProcessorState.Stop).ConfigureAwait(continueOnCapturedContext: false);
				return;
			}
			if (result == TlsWithMetaStreamReceiveMessageResult.EOF) {
				if (pwqab) {
					olewr.ResponseStatus = HttpResponseStatus.ClosedBeforeResponse;
				}
				if (!wtnxs.xlrdi(headline)) LogMessage(LogLevel.Warning, "Connection closed prematurely while receiving headline.");
				dxrnk = HttpProcessorState.Finish;
			} else if (result == TlsWithMetaStreamReceiveMessageResult.ProtocolError) {
				if (pwqab) {
					olewr.ResponseStatus = HttpResponseStatus.ProxyBadRequest;
				}
				dkswp("Cannot parse HTTP " + hsjeu + " headline.");
				if (IsLogEnabled(LogLevel.Debug)) {
					// Long unrecognized headlines are cut to 200 bytes so a binary or garbage
					// stream cannot flood the debug log.
					if (headline.Count > 200) {
						LogMessage(LogLevel.Debug, "Unrecognized headline (first 200 bytes): " + jucqd.qbxra.GetString(wtnxs.zotuk(headline, 200L)));
					} else {
						LogMessage(LogLevel.Debug, "Unrecognized headline: " + jucqd.qbxra.GetString(SegmentHelpers.trimLineEnd(headline)));
					}
				}
				dxrnk = HttpProcessorState.ParserError;
			} else {
				if (pwqab) {
					olewr.ResponseStatus = new HttpResponseStatus(headline);
				} else {
					olewr.IsHeadRequest = headline.AsSpan().StartsWith("HEAD "u8);
				}
				if (myjei()) {
					oqher("HTTP " + hsjeu + "(" + olewr?.Id + "): " + jucqd.qbxra.GetString(SegmentHelpers.trimLineEnd(headline)));
				}
				WriteOutput(headline);
				dxrnk = HttpProcessorState.Header;
			}
		}
		private async Task ReadHeaderAsync() {
			(TlsWithMetaStreamReceiveMessageResult result, HttpHeader header) = await qzklw.readHeader().ConfigureAwait(continueOnCapturedContext: false);
			if (result == TlsWithMetaStreamReceiveMessageResult.EOF) {
				dxrnk = HttpProcessorState.Finish;
				LogMessage(LogLevel.Warning, "Connection closed prematurely while parsing HTTP header.");
				return;
			}
			if (result == TlsWithMetaStreamReceiveMessageResult.ProtocolError) {
				dxrnk = HttpProcessorState.ParserError;
				dkswp("Unable to parse HTTP header.");
				return;
			}
			switch (header.name) {
			// An empty name marks the blank line that ends the header block; headers that are
			// configured but were not seen are injected here, before the terminating CRLF is
			// written.
			case "":
				if (dsabd && !uztpw) WriteHostHeader();
				if (hfsws && !pbdfr) WriteUserAgentHeader(ArraySegment<byte>.Empty);
				if (cylxf && !gpvvc) WriteRealIpHeader();
				if (wbvwf && !zmeyz) WriteForwardedForHeader();
				if (csnuw && !gisqe) WriteClientCertificateHeader();
				WriteOutput(header.line);
				dxrnk = HttpProcessorState.Content;
				break;
			// When a header is configured for rewriting, the incoming one is dropped and replaced
			// once; a second occurrence in the same message is dropped without replacement.
			case "host":
				if (dsabd) {
					if (!uztpw) WriteHostHeader();
				} else {
					WriteOutput(header.line);
				}
				break;
			case "user-agent":
				if (hfsws) {
					if (!pbdfr) WriteUserAgentHeader(header.line);
				} else {
					WriteOutput(header.line);
				}
				break;
			case "x-real-ip":
				if (cylxf) {
					if (!gpvvc) WriteRealIpHeader();
				} else {
					WriteOutput(header.line);
				}
				break;
			case "x-forwarded-for":
				if (wbvwf) {
					if (!zmeyz) WriteForwardedForHeader();
				} else {
					WriteOutput(header.line);
				}
				break;
			case "x-ssl-cert":
				if (csnuw) {
					if (!gisqe) WriteClientCertificateHeader();
				} else {
					WriteOutput(header.line);
				}
				break;
			case "upgrade":
				dxivb = true;
				LogBytes(LogLevel.Debug, SegmentHelpers.trimLineEnd(header.line));
				WriteOutput(header.line);
				break;
			case "connection":
				// For soyzk the connection disposition parsed from this header is copied onto the
				// message so later keep-alive decisions can see it.
				if (soyzk) olewr.RequestConnectionOptions = qzklw.connectionOptions;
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
			if (pwqab && (olewr.IsHeadRequest || olewr.ResponseStatus.NoContent)) {
				dxrnk = HttpProcessorState.StartOfMessage;
				return;
			}
			TransferCoding encoding = qzklw.messageTransferCoding;
			switch (encoding) {
			case TransferCoding.None: {
				// Without Content-Length or Transfer-Encoding, only a pwqab message marked
				// Connection: close is read until the peer closes; anything else is treated as
				// bodiless.
				if (!(pwqab && (qzklw.connectionOptions == HttpReaderConnectionOptions.Close || olewr.RequestConnectionOptions == HttpReaderConnectionOptions.Close))) {
					dxrnk = HttpProcessorState.StartOfMessage;
					if (pwqab) LogMessage(LogLevel.Debug, "Content-Length or Transfer-Encoding not specified. Assuming no content.");
					break;
				}
				// A response read to end of stream with no Connection header is marked as closing,
				// because the connection cannot be reused after such a body.
				if (qzklw.connectionOptions == HttpReaderConnectionOptions.qrkmd) {
					qzklw.connectionOptions = HttpReaderConnectionOptions.Close;
					LogMessage(LogLevel.Debug, "Connection header not specified. Assuming Connection: Close.");
				}
				int received = await qzklw.readBody(buffer.Slice(nlmed)).ConfigureAwait(continueOnCapturedContext: false);
				if (received > 0) {
					nlmed += received;
				} else {
					dxrnk = HttpProcessorState.Finish;
					LogMessage(LogLevel.Debug, "Connection closed. The content reading finished.");
				}
				break;
			}
			case TransferCoding.Length: {
				// messageDataLength is the remaining byte count of a fixed-length body; zero means the body is
				// complete and the next message may start.
				if (qzklw.messageDataLength == 0L) {
					dxrnk = HttpProcessorState.StartOfMessage;
					LogMessage(LogLevel.Debug, "The content read successfully.");
					break;
				}
				int received = await qzklw.readBody(buffer.Slice(nlmed)).ConfigureAwait(continueOnCapturedContext: false);
				if (received > 0) {
					nlmed += received;
				} else {
					dxrnk = HttpProcessorState.Finish;
					LogMessage(LogLevel.Warning, "Connection closed prematurely while receiving " + hsjeu + " content.");
				}
				break;
			}
			case TransferCoding.Chunked: {
				int received = await qzklw.readBody(buffer.Slice(nlmed)).ConfigureAwait(continueOnCapturedContext: false);
				// readBody reports chunked results by sign: below -1 is a parse error, -1 is the end
				// of the body, 0 is a closed connection and a positive value is bytes read.
				if (received < -1) {
					dxrnk = HttpProcessorState.ParserError;
					dkswp("Failed to receive " + hsjeu + " chunked content.");
				} else if (received == -1) {
					dxrnk = HttpProcessorState.StartOfMessage;
					LogMessage(LogLevel.Debug, "The content read successfully.");
				} else if (received == 0) {
					dxrnk = HttpProcessorState.Finish;
					LogMessage(LogLevel.Warning, "Connection closed prematurely while receiving " + hsjeu + " chunked content.");
				} else {
					nlmed += received;
				}
				break;
			}
			case TransferCoding.Conflicting:
				dxrnk = HttpProcessorState.ParserError;
				dkswp("HTTP " + hsjeu + " specified both Content-Length and Transfer-Encoding headers.");
				break;
			case TransferCoding.InvalidLength:
				dxrnk = HttpProcessorState.ParserError;
				dkswp("HTTP " + hsjeu + " specified invalid (or multiple) Content-Length header(s).");
				break;
			case TransferCoding.UnsupportedEncoding:
				dxrnk = HttpProcessorState.ParserError;
				dkswp("HTTP " + hsjeu + " specified invalid (or multiple) Transfer-Encoding header(s).");
				break;
			default:
				throw new InvalidOperationException("Unexpected Transfer-Encoding encountered.");
			}
		}
		private async Task HandleParserErrorAsync() {
			// When ditiw.IgnoreParserErrors is set, a parser error ends the connection; otherwise the subclass
			// handles it in piudc.
			if (ditiw.IgnoreParserErrors) {
				dxrnk = HttpProcessorState.FinishAndRelay;
				await FinishAsync().ConfigureAwait(continueOnCapturedContext: false);
			} else {
				await piudc().ConfigureAwait(continueOnCapturedContext: false);
			}
		}
		private async Task FinishAsync() {
			// Bytes the parser has buffered but not yet consumed are flushed before finishing, so
			// nothing received is lost.
			if (qzklw.moreBytesAvaliable) {
				nlmed += qzklw.readExisting(buffer.Slice(nlmed));
			}
			// If nothing was flushed, the parser is released, and on a closing finish the rest of
			// the stream is relayed raw through kqqeh.
			if (nlmed == 0) {
				qzklw = null;
				if (dxrnk == HttpProcessorState.FinishAndRelay) {
					LogMessage(LogLevel.Debug, "Processing going to finish.");
					int received = await kqqeh.ReadAsync(buffer).ConfigureAwait(continueOnCapturedContext: false);
					nlmed = received;
				}
			}
		}
		private void WriteHostHeader() {
			WriteOutput(HttpReader.hostHeader);
			WriteOutput(GetHostValue());
			WriteOutput(CrLf);
			uztpw = true;
		}
		private void WriteUserAgentHeader(ArraySegment<byte> header) {
			// Without a configured transform the original header is passed on unchanged; an absent
			// header stays absent, since Empty writes nothing.
			if (yifjs.HttpUserAgentTransform.Value != default) {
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
			pbdfr = true;
		}
		private void WriteRealIpHeader() {
			WriteOutput(HttpReader.xRealIpHeader);
			WriteOutput(GetClientAddress());
			WriteOutput(CrLf);
			gpvvc = true;
		}
		private void WriteForwardedForHeader() {
			WriteOutput(HttpReader.xFowardedForHeader);
			WriteOutput(GetClientAddress());
			WriteOutput(CrLf);
			zmeyz = true;
		}
		private void WriteClientCertificateHeader() {
			// With no certificate format configured, the header is suppressed, but it is still
			// marked as handled so any incoming copy is dropped.
			if (yifjs.HttpXCertHeader.Value != default) {
				WriteOutput(HttpReader.xSslCert);
				WriteOutput(GetClientCertificate());
				WriteOutput(CrLf);
			}
			gisqe = true;
		}
		private void WriteOutput(ArraySegment<byte> data) {
			// Copies as much as fits; the remainder is kept in pendingOutput and written by
			// RunAsync on the next pass. For example, 30 bytes with 10 free copies 10 and keeps
			// 20.
			int count = Math.Min(data.Count, buffer.Count - nlmed);
			if (count < 0) throw new InvalidOperationException("Unexpected buffer count.");
			if (count > 0) {
				Array.Copy(data.Array, data.Offset, buffer.Array, nlmed, count);
				nlmed += count;
			}
			if (count != data.Count) {
				if (count > 0) data = data.Slice(count);
				if (pendingOutput.Count == 0) {
					pendingOutput = data;
				} else {
					// An existing remainder is kept ahead of the new data so bytes stay in order.
					pendingOutput = wtnxs.gmgiw(pendingOutput, data);
				}
			}
		}
		private ArraySegment<byte> GetHostValue() {
			if (hostValue == default) {
				hostValue = (ArraySegment<byte>)TextEncodings.ascii.GetBytes(yifjs.HttpHostOverride);
			}
			return hostValue;
		}
		private (bool, ArraySegment<byte>) TransformUserAgent(ArraySegment<byte> header) {
			ArraySegment<byte> address = GetClientAddress();
			// With no known client IP address the User-Agent is left as it is.
			if (!wtnxs.xlrdi(address)) {
				string text = TextEncodings.ascii.GetString(header);
				// The header arrives as a full "Name: value" line; only the value is kept. A
				// missing header gives empty text, which becomes "Unspecified".
				if (text.Length > 0) {
					int colon = text.IndexOf(':');
					if (colon < 0) return (false, ArraySegment<byte>.Empty);
					text = text.Substring(colon + 1).Trim();
				}
				if (text.Length == 0) text = "Unspecified";
				switch (yifjs.HttpUserAgentTransform.Value) {
				case HttpHeaderTransform.AppendClientIP:
					// Append builds "value" + "ClientIP/" + address... the arguments of xhedq are
					// in reverse order, so the result is the text followed by the prefix,
					// separator and address as built by xhedq.
					return (true, wtnxs.xhedq(wtnxs.xhedq(wtnxs.xhedq(address, ClientIpPrefix), Separator), (ArraySegment<byte>)TextEncodings.ascii.GetBytes(text)));
				case HttpHeaderTransform.PrependClientIP:
					// Prepend gives "ClientIP/<address>; <user agent>".
					return (true, wtnxs.gmgiw(wtnxs.gmgiw(wtnxs.gmgiw(ClientIpPrefix, address), Separator), (ArraySegment<byte>)TextEncodings.ascii.GetBytes(text)));
				default:
					throw new InvalidOperationException("Unknown HttpHeaderTransform.");
				}
			}
			return (false, ArraySegment<byte>.Empty);
		}
		private ArraySegment<byte> GetClientAddress() {
			if (clientAddress == default) {
				if (rawRemoteEndPoint is IPEndPoint endPoint) {
					clientAddress = (ArraySegment<byte>)TextEncodings.ascii.GetBytes(endPoint.Address.ToString());
				} else {
					clientAddress = ArraySegment<byte>.Empty;
				}
			}
			return clientAddress;
		}
		private ArraySegment<byte> GetClientCertificate() {
			if (clientCertificate == default) {
				try {
					if (connectionInfo?.LeafCertificate is Certificate certificate) {
						clientCertificate = (ArraySegment<byte>)TextEncodings.ascii.GetBytes(wtnxs.gspvm(certificate, yifjs.HttpXCertHeader.Value));
					} else {
						clientCertificate = (ArraySegment<byte>)TextEncodings.ascii.GetBytes("");
					}
				} catch (Exception ex) {
					LogFormat(LogLevel.Info, "Failed to read client certificate data: {0}", ex.Message);
					clientCertificate = (ArraySegment<byte>)TextEncodings.ascii.GetBytes("");
				}
			}
			return clientCertificate;
		}
		private async Task CompleteMessagesAsync(HttpResponseStatus outcome = null) {
			ditiw.Finish(dxrnk == HttpProcessorState.FinishAndRelay);
			if (olewr == null) return;
			if (soyzk) {
				if (olewr != null) olewr.CompleteRequest();
				if (slulr != null) {
					await slulr.ResponseDone.WaitAsync(closingToken).ConfigureAwait(continueOnCapturedContext: false);
				}
			} else {
				await hhrcq(outcome).ConfigureAwait(continueOnCapturedContext: false);
			}
		}
		protected async Task hhrcq(HttpResponseStatus outcome) {
			// Every pending message must receive a definite outcome, so a null outcome is
			// rejected.
			if (outcome == null) throw new InvalidOperationException("Invalid method call.");
			olewr?.CompleteResponse(outcome);
			// Drains all messages still queued in ditiw and gives each the same outcome, so none
			// are left waiting.
			while (true) {
				HttpExchange next = await ditiw.NextExchangeAsync().ConfigureAwait(continueOnCapturedContext: false);
				if (next == null) break;
				next.CompleteResponse(outcome);
				slulr = olewr;
				olewr = next;
			}
		}
		bool wqmyv.vgnkv(LogLevel level) {
			return IsLogEnabled(level);
		}
		void wqmyv.bkcpq(LogLevel level, string message) {
			LogMessage(level, message);
		}
		private void LogMessage(LogLevel level, string message) {
			if (IsLogEnabled(level)) {
				WriteLog(level, "HTTP " + hsjeu + "(" + olewr?.Id + "): " + message);
			}
		}
		private void LogFormat(LogLevel level, string format, object argument) {
			if (IsLogEnabled(level)) {
				WriteLog(level, "HTTP " + hsjeu + "(" + olewr?.Id + "): " + string.Format(format, argument));
			}
		}
		private void LogBytes(LogLevel level, ArraySegment<byte> data) {
			if (IsLogEnabled(level)) {
				WriteLog(level, "HTTP " + hsjeu + "(" + olewr?.Id + "): " + jucqd.qbxra.GetString(data));
			}
		}
		private bool IsLogEnabled(LogLevel level) {
			return parentTunnel?.Level <= level;
		}
		private bool IsDebugLogEnabled() {
			return ztmqg?.IsLogLevelEnabled(LogEventLevel.Debug) ?? false;
		}
		protected bool myjei() {
			return IsLogEnabled(LogLevel.Info) || IsDebugLogEnabled();
		}
		protected void oqher(string message) {
			ztmqg?.WriteDebug(message);
			WriteLog(LogLevel.Info, message);
		}
		protected void dkswp(string message) {
			if (IsDebugLogEnabled()) ztmqg?.WriteDebug("HTTP " + hsjeu + " parser error.");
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
