using jufwb.paulr;
using nwudn.jvifq;
using overt;
using overt.ygrrh;
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using wny;
using Rebex.TlsProxy.Util;
using Serilog.Events;

using mavey.apyxk;
using aemgr.spsxd;
using cevan.cxnys;
using agbum.ysxlx;
namespace ntcst {
	internal abstract class lwlhp : mqjpf, dfdys, wqmyv {
		private static readonly ArraySegment<byte> CrLf;
		protected const string exezd = "HTTP/1.1 400 BAD request not understood by proxy.";
		protected static readonly ArraySegment<byte> covrk;
		private static readonly ArraySegment<byte> ClientIpPrefix;
		private static readonly ArraySegment<byte> Separator;
		protected readonly hljja kqqeh;
		protected pogwi ditiw;
		protected zwsqv yifjs;
		protected khlpv dxrnk;
		protected pcebq qzklw;
		private ArraySegment<byte> hostValue;
		private ArraySegment<byte> clientAddress;
		private ArraySegment<byte> clientCertificate;
		private ArraySegment<byte> pendingOutput;
		protected jgghu olewr;
		protected jgghu slulr;
		protected int nlmed;
		protected bool dxivb;
		protected bool uztpw;
		protected bool pbdfr;
		protected bool gpvvc;
		protected bool zmeyz;
		protected bool gisqe;
		public abstract bool soyzk { get; }
		public abstract bool pwqab { get; }
		public abstract string hsjeu { get; }
		protected abstract Task oficj();
		protected abstract Task<jgghu> jxpbm();
		protected abstract Task piudc();
		protected abstract Task sugrf(khlpv fromState, khlpv toState);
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
			CrLf = (ArraySegment<byte>)aluus.cmbcc.GetBytes("\r\n");
			ClientIpPrefix = (ArraySegment<byte>)aluus.cmbcc.GetBytes("ClientIP/");
			Separator = (ArraySegment<byte>)aluus.cmbcc.GetBytes("; ");
			string body = "<http><body>TLS Proxy was not able to parse the HTTP request.</body></http>";
			covrk = (ArraySegment<byte>)aluus.cmbcc.GetBytes("HTTP/1.1 400 BAD request not understood by proxy.\r\nConnection: close\r\nContent-Length: " + body.Length + "\r\n" + "\r\n" + body);
		}
		public lwlhp(string name, abelj settings, int bufferSize) : base(name, settings, bufferSize) {
			kqqeh = wtnxs.gpwcv(settings);
		}
		public override Task<int> pijkc() {
			// With no parser left the connection is in pass-through mode and raw bytes are copied
			// straight into the buffer.
			if (qzklw == null) return kqqeh.zwyli(sarzt); else return ProcessMessagesAsync();
		}
		private async Task<int> ProcessMessagesAsync() {
			nlmed = 0;
			bool failed = false;
			try {
				await RunAsync().ConfigureAwait(continueOnCapturedContext: false);
			} catch (Exception ex) {
				if (!vugix) {
					LogError(ex, "HTTP " + hsjeu + " parser failed");
				}
				nlmed = 0;
				qzklw = null;
				failed = true;
			}
			// Zero bytes produced or a dropped parser means this stream is done; pending messages
			// are then completed with an outcome matching the cause.
			if (nlmed == 0 || qzklw == null) {
				ekvws outcome = null;
				// Failure takes precedence over an empty result, which takes precedence over a
				// dropped parser.
				if (failed) outcome = ekvws.bmphr; else if (nlmed == 0) outcome = ekvws.hlxbq; else if (qzklw == null) outcome = ekvws.noivk;
				await CompleteMessagesAsync(outcome).ConfigureAwait(continueOnCapturedContext: false);
				LogMessage(wktdp.Debug, "Processing finished.");
			}
			return nlmed;
		}
		private async Task RunAsync() {
			// Each pass fills the output buffer until it holds more than half its capacity; the
			// caller flushes nlmed bytes and calls again, so state must survive between calls.
			while (nlmed <= sarzt.Count / 2) {
				// Bytes that did not fit on the previous call are written first, so output order
				// matches input order even when a header or headline straddles two buffers.
				if (pendingOutput.Count > 0) {
					ArraySegment<byte> pending = pendingOutput;
					pendingOutput = ArraySegment<byte>.Empty;
					WriteOutput(pending);
					continue;
				}
				switch (dxrnk) {
				case khlpv.psmsm:
					await StartNextMessageAsync().ConfigureAwait(continueOnCapturedContext: false);
					break;
				case khlpv.pfhxb:
					await ReadHeadlineAsync().ConfigureAwait(continueOnCapturedContext: false);
					break;
				case khlpv.jyekl:
					await ReadHeaderAsync().ConfigureAwait(continueOnCapturedContext: false);
					break;
				case khlpv.qcvdf:
					// Content is only read into an empty buffer, so headline and header bytes
					// already queued go out before any body bytes are appended.
					if (nlmed > 0) return;
					await ReadContentAsync().ConfigureAwait(continueOnCapturedContext: false);
					// Return after any body bytes arrive, so body data is handed on one read at a
					// time rather than appended after other output.
					if (nlmed > 0) return;
					break;
				case khlpv.yqrqk:
					await FinishAsync().ConfigureAwait(continueOnCapturedContext: false);
					return;
				case khlpv.odcms:
					dxrnk = khlpv.cxzhi;
					break;
				case khlpv.cxzhi:
					await FinishAsync().ConfigureAwait(continueOnCapturedContext: false);
					return;
				case khlpv.ljqgv:
					return;
				case khlpv.gchvh:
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
				// When soyzk is false, a message with ypxoh.yalne ends normal parsing; with rhnwv
				// the same message object is reused instead of fetching the next one.
				if (!soyzk) {
					if (olewr.ypxoh.yalne) {
						dxrnk = khlpv.odcms;
						return;
					}
					if (olewr.ypxoh.rhnwv) {
						olewr.wifxo();
						readNext = false;
					}
				} else if (dxivb && olewr.ypxoh?.yalne == true) {
					dxrnk = khlpv.odcms;
					return;
				}
			}
			if (readNext) {
				jgghu next = await jxpbm().ConfigureAwait(continueOnCapturedContext: false);
				// No next message: ditiw.trqsz decides between a parser error, a closing finish or
				// a plain stop.
				if (next == null) {
					cbodn state = ditiw.trqsz;
					switch (state) {
					default:
						throw new InvalidOperationException("Invalid state.");
					case cbodn.qkqql:
						dxrnk = khlpv.gchvh;
						break;
					case cbodn.nitej:
						dxrnk = khlpv.cxzhi;
						break;
					case cbodn.vqdan:
						dxrnk = khlpv.ljqgv;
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
			dxrnk = khlpv.pfhxb;
		}
		private async Task ReadHeadlineAsync() {
			if (pwqab && !olewr.mygwy) {
				await sugrf(khlpv.pfhxb, khlpv.ljqgv).ConfigureAwait(continueOnCapturedContext: false);
				return;
			}
			(npodn result, ArraySegment<byte> headline) = await qzklw.bwveh(soyzk).ConfigureAwait(continueOnCapturedContext: false);
			if (pwqab && !olewr.uytml()) {
				await sugrf(khlpv.pfhxb, khlpv.ljqgv).ConfigureAwait(continueOnCapturedContext: false);
				return;
			}
			if (result == npodn.fiuom) {
				if (pwqab) {
					olewr.ypxoh = ekvws.hlxbq;
				}
				if (!wtnxs.xlrdi(headline)) LogMessage(wktdp.Warning, "Connection closed prematurely while receiving headline.");
				dxrnk = khlpv.yqrqk;
			} else if (result == npodn.tncop) {
				if (pwqab) {
					olewr.ypxoh = ekvws.ciryd;
				}
				dkswp("Cannot parse HTTP " + hsjeu + " headline.");
				if (IsLogEnabled(wktdp.Debug)) {
					// Long unrecognized headlines are cut to 200 bytes so a binary or garbage
					// stream cannot flood the debug log.
					if (headline.Count > 200) {
						LogMessage(wktdp.Debug, "Unrecognized headline (first 200 bytes): " + jucqd.qbxra.GetString(wtnxs.zotuk(headline, 200L)));
					} else {
						LogMessage(wktdp.Debug, "Unrecognized headline: " + jucqd.qbxra.GetString(wtnxs.cijwj(headline)));
					}
				}
				dxrnk = khlpv.gchvh;
			} else {
				if (pwqab) {
					olewr.ypxoh = new ekvws(headline);
				}
				if (myjei()) {
					oqher("HTTP " + hsjeu + "(" + olewr?.uvszb + "): " + jucqd.qbxra.GetString(wtnxs.cijwj(headline)));
				}
				WriteOutput(headline);
				dxrnk = khlpv.jyekl;
			}
		}
		private async Task ReadHeaderAsync() {
			(npodn result, oesuz header) = await qzklw.pejim().ConfigureAwait(continueOnCapturedContext: false);
			if (result == npodn.fiuom) {
				dxrnk = khlpv.yqrqk;
				LogMessage(wktdp.Warning, "Connection closed prematurely while parsing HTTP header.");
				return;
			}
			if (result == npodn.tncop) {
				dxrnk = khlpv.gchvh;
				dkswp("Unable to parse HTTP header.");
				return;
			}
			switch (header.yvdww) {
			// An empty name marks the blank line that ends the header block; headers that are
			// configured but were not seen are injected here, before the terminating CRLF is
			// written.
			case "":
				if (dsabd && !uztpw) WriteHostHeader();
				if (hfsws && !pbdfr) WriteUserAgentHeader(ArraySegment<byte>.Empty);
				if (cylxf && !gpvvc) WriteRealIpHeader();
				if (wbvwf && !zmeyz) WriteForwardedForHeader();
				if (csnuw && !gisqe) WriteClientCertificateHeader();
				WriteOutput(header.yowzi);
				dxrnk = khlpv.qcvdf;
				break;
			// When a header is configured for rewriting, the incoming one is dropped and replaced
			// once; a second occurrence in the same message is dropped without replacement.
			case "host":
				if (dsabd) {
					if (!uztpw) WriteHostHeader();
				} else {
					WriteOutput(header.yowzi);
				}
				break;
			case "user-agent":
				if (hfsws && !pbdfr) {
					WriteUserAgentHeader(header.yowzi);
				} else {
					WriteOutput(header.yowzi);
				}
				break;
			case "x-real-ip":
				if (cylxf) {
					if (!gpvvc) WriteRealIpHeader();
				} else {
					WriteOutput(header.yowzi);
				}
				break;
			case "x-forwarded-for":
				if (wbvwf) {
					if (!zmeyz) WriteForwardedForHeader();
				} else {
					WriteOutput(header.yowzi);
				}
				break;
			case "x-ssl-cert":
				if (csnuw) {
					if (!gisqe) WriteClientCertificateHeader();
				} else {
					WriteOutput(header.yowzi);
				}
				break;
			case "upgrade":
				dxivb = true;
				LogBytes(wktdp.Debug, wtnxs.cijwj(header.yowzi));
				WriteOutput(header.yowzi);
				break;
			case "connection":
				// For soyzk the connection disposition parsed from this header is copied onto the
				// message so later keep-alive decisions can see it.
				if (soyzk) olewr.xtrzr = qzklw.terwg;
				LogBytes(wktdp.Debug, wtnxs.cijwj(header.yowzi));
				WriteOutput(header.yowzi);
				break;
			case "content-length":
			case "transfer-encoding":
				LogBytes(wktdp.Debug, wtnxs.cijwj(header.yowzi));
				WriteOutput(header.yowzi);
				break;
			default:
				WriteOutput(header.yowzi);
				break;
			}
		}
		private async Task ReadContentAsync() {
			tflmy encoding = qzklw.cqplf;
			switch (encoding) {
			case tflmy.ualwg: {
				// Without Content-Length or Transfer-Encoding, only a pwqab message marked
				// Connection: close is read until the peer closes; anything else is treated as
				// bodiless.
				if (!(pwqab && (qzklw.terwg == rbqnk.zwymc || olewr.xtrzr == rbqnk.zwymc))) {
					dxrnk = khlpv.psmsm;
					if (pwqab) LogMessage(wktdp.Debug, "Content-Length or Transfer-Encoding not specified. Assuming no content.");
					break;
				}
				// A response read to end of stream with no Connection header is marked as closing,
				// because the connection cannot be reused after such a body.
				if (qzklw.terwg == rbqnk.qrkmd) {
					qzklw.terwg = rbqnk.zwymc;
					LogMessage(wktdp.Debug, "Connection header not specified. Assuming Connection: Close.");
				}
				int received = await qzklw.neqpr(sarzt.Slice(nlmed)).ConfigureAwait(continueOnCapturedContext: false);
				if (received > 0) {
					nlmed += received;
				} else {
					dxrnk = khlpv.yqrqk;
					LogMessage(wktdp.Debug, "Connection closed. The content reading finished.");
				}
				break;
			}
			case tflmy.uwtgt: {
				// nupiq is the remaining byte count of a fixed-length body; zero means the body is
				// complete and the next message may start.
				if (qzklw.nupiq == 0L) {
					dxrnk = khlpv.psmsm;
					LogMessage(wktdp.Debug, "The content read successfully.");
					break;
				}
				int received = await qzklw.neqpr(sarzt.Slice(nlmed)).ConfigureAwait(continueOnCapturedContext: false);
				if (received > 0) {
					nlmed += received;
				} else {
					dxrnk = khlpv.yqrqk;
					LogMessage(wktdp.Warning, "Connection closed prematurely while receiving " + hsjeu + " content.");
				}
				break;
			}
			case tflmy.aayrn: {
				int received = await qzklw.neqpr(sarzt.Slice(nlmed)).ConfigureAwait(continueOnCapturedContext: false);
				// neqpr reports chunked results by sign: below -1 is a parse error, -1 is the end
				// of the body, 0 is a closed connection and a positive value is bytes read.
				if (received < -1) {
					dxrnk = khlpv.gchvh;
					dkswp("Failed to receive " + hsjeu + " chunked content.");
				} else if (received == -1) {
					dxrnk = khlpv.psmsm;
					LogMessage(wktdp.Debug, "The content read successfully.");
				} else if (received == 0) {
					dxrnk = khlpv.yqrqk;
					LogMessage(wktdp.Warning, "Connection closed prematurely while receiving " + hsjeu + " chunked content.");
				} else {
					nlmed += received;
				}
				break;
			}
			case tflmy.fcxyq:
				dxrnk = khlpv.gchvh;
				dkswp("HTTP " + hsjeu + " specified both Content-Length and Transfer-Encoding headers.");
				break;
			case tflmy.pulcm:
				dxrnk = khlpv.gchvh;
				dkswp("HTTP " + hsjeu + " specified invalid (or multiple) Content-Length header(s).");
				break;
			case tflmy.xhfej:
				dxrnk = khlpv.gchvh;
				dkswp("HTTP " + hsjeu + " specified invalid (or multiple) Transfer-Encoding header(s).");
				break;
			default:
				throw new InvalidOperationException("Unexpected Transfer-Encoding encountered.");
			}
		}
		private async Task HandleParserErrorAsync() {
			// When ditiw.jafkx is set, a parser error ends the connection; otherwise the subclass
			// handles it in piudc.
			if (ditiw.jafkx) {
				dxrnk = khlpv.cxzhi;
				await FinishAsync().ConfigureAwait(continueOnCapturedContext: false);
			} else {
				await piudc().ConfigureAwait(continueOnCapturedContext: false);
			}
		}
		private async Task FinishAsync() {
			// Bytes the parser has buffered but not yet consumed are flushed before finishing, so
			// nothing received is lost.
			if (qzklw.bdvdl) {
				nlmed += qzklw.fjwdo(sarzt.Slice(nlmed));
			}
			// If nothing was flushed, the parser is released, and on a closing finish the rest of
			// the stream is relayed raw through kqqeh.
			if (nlmed == 0) {
				qzklw = null;
				if (dxrnk == khlpv.cxzhi) {
					LogMessage(wktdp.Debug, "Processing going to finish.");
					int received = await kqqeh.zwyli(sarzt).ConfigureAwait(continueOnCapturedContext: false);
					nlmed = received;
				}
			}
		}
		private void WriteHostHeader() {
			WriteOutput(pcebq.idqne);
			WriteOutput(GetHostValue());
			WriteOutput(CrLf);
			uztpw = true;
		}
		private void WriteUserAgentHeader(ArraySegment<byte> header) {
			// Without a configured transform the original header is passed on unchanged; an absent
			// header stays absent, since Empty writes nothing.
			if (yifjs.lsrcy.Value != default) {
				(bool transformed, ArraySegment<byte> userAgent) = TransformUserAgent(header);
				if (transformed) {
					WriteOutput(pcebq.dahhs);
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
			WriteOutput(pcebq.uvuiz);
			WriteOutput(GetClientAddress());
			WriteOutput(CrLf);
			gpvvc = true;
		}
		private void WriteForwardedForHeader() {
			WriteOutput(pcebq.fbplf);
			WriteOutput(GetClientAddress());
			WriteOutput(CrLf);
			zmeyz = true;
		}
		private void WriteClientCertificateHeader() {
			// With no certificate format configured, the header is suppressed, but it is still
			// marked as handled so any incoming copy is dropped.
			if (yifjs.bnxcm.Value != default) {
				WriteOutput(pcebq.kycfr);
				WriteOutput(GetClientCertificate());
				WriteOutput(CrLf);
			}
			gisqe = true;
		}
		private void WriteOutput(ArraySegment<byte> data) {
			// Copies as much as fits; the remainder is kept in pendingOutput and written by
			// RunAsync on the next pass. For example, 30 bytes with 10 free copies 10 and keeps
			// 20.
			int count = Math.Min(data.Count, sarzt.Count - nlmed);
			if (count < 0) throw new InvalidOperationException("Unexpected buffer count.");
			if (count > 0) {
				Array.Copy(data.Array, data.Offset, sarzt.Array, nlmed, count);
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
				hostValue = (ArraySegment<byte>)aluus.cmbcc.GetBytes(yifjs.lnikw);
			}
			return hostValue;
		}
		private (bool, ArraySegment<byte>) TransformUserAgent(ArraySegment<byte> header) {
			ArraySegment<byte> address = GetClientAddress();
			// With no known client IP address the User-Agent is left as it is.
			if (!wtnxs.xlrdi(address)) {
				string text = aluus.cmbcc.GetString(header);
				// The header arrives as a full "Name: value" line; only the value is kept. A
				// missing header gives empty text, which becomes "Unspecified".
				if (text.Length > 0) {
					int colon = text.IndexOf(':');
					if (colon < 0) return (false, ArraySegment<byte>.Empty);
					text = text.Substring(colon + 1).Trim();
				}
				if (text.Length == 0) text = "Unspecified";
				switch (yifjs.lsrcy.Value) {
				case HttpHeaderTransform.Append:
					// Append builds "value" + "ClientIP/" + address... the arguments of xhedq are
					// in reverse order, so the result is the text followed by the prefix,
					// separator and address as built by xhedq.
					return (true, wtnxs.xhedq(wtnxs.xhedq(wtnxs.xhedq(address, ClientIpPrefix), Separator), (ArraySegment<byte>)aluus.cmbcc.GetBytes(text)));
				case HttpHeaderTransform.Prepend:
					// Prepend gives "ClientIP/<address>; <user agent>".
					return (true, wtnxs.gmgiw(wtnxs.gmgiw(wtnxs.gmgiw(ClientIpPrefix, address), Separator), (ArraySegment<byte>)aluus.cmbcc.GetBytes(text)));
				default:
					throw new InvalidOperationException("Unknown HttpHeaderTransform.");
				}
			}
			return (false, ArraySegment<byte>.Empty);
		}
		private ArraySegment<byte> GetClientAddress() {
			if (clientAddress == default) {
				if (ycyda.ikpyl is IPEndPoint endPoint) {
					clientAddress = (ArraySegment<byte>)aluus.cmbcc.GetBytes(endPoint.Address.ToString());
				} else {
					clientAddress = ArraySegment<byte>.Empty;
				}
			}
			return clientAddress;
		}
		private ArraySegment<byte> GetClientCertificate() {
			if (clientCertificate == default) {
				try {
					if (ycyda.uqjoc?.dyybz is cosor certificate) {
						clientCertificate = (ArraySegment<byte>)aluus.cmbcc.GetBytes(wtnxs.gspvm(certificate, yifjs.bnxcm.Value));
					} else {
						clientCertificate = (ArraySegment<byte>)aluus.cmbcc.GetBytes("");
					}
				} catch (Exception ex) {
					LogFormat(wktdp.Info, "Failed to read client certificate data: {0}", ex.Message);
					clientCertificate = (ArraySegment<byte>)aluus.cmbcc.GetBytes("");
				}
			}
			return clientCertificate;
		}
		private async Task CompleteMessagesAsync(ekvws outcome = null) {
			ditiw.xfprj(dxrnk == khlpv.cxzhi);
			if (olewr == null) return;
			if (soyzk) {
				if (olewr != null) olewr.zxdeb();
				if (slulr != null) {
					await slulr.cnhsa.WaitAsync(fhkef).ConfigureAwait(continueOnCapturedContext: false);
				}
			} else {
				await hhrcq(outcome).ConfigureAwait(continueOnCapturedContext: false);
			}
		}
		protected async Task hhrcq(ekvws outcome) {
			// Every pending message must receive a definite outcome, so a null outcome is
			// rejected.
			if (outcome == null) throw new InvalidOperationException("Invalid method call.");
			olewr?.bpzph(outcome);
			// Drains all messages still queued in ditiw and gives each the same outcome, so none
			// are left waiting.
			while (true) {
				jgghu next = await ditiw.nsbuj().ConfigureAwait(continueOnCapturedContext: false);
				if (next == null) break;
				next.bpzph(outcome);
				slulr = olewr;
				olewr = next;
			}
		}
		bool wqmyv.vgnkv(wktdp level) {
			return IsLogEnabled(level);
		}
		void wqmyv.bkcpq(wktdp level, string message) {
			LogMessage(level, message);
		}
		private void LogMessage(wktdp level, string message) {
			if (IsLogEnabled(level)) {
				WriteLog(level, "HTTP " + hsjeu + "(" + olewr?.uvszb + "): " + message);
			}
		}
		private void LogFormat(wktdp level, string format, object argument) {
			if (IsLogEnabled(level)) {
				WriteLog(level, "HTTP " + hsjeu + "(" + olewr?.uvszb + "): " + string.Format(format, argument));
			}
		}
		private void LogBytes(wktdp level, ArraySegment<byte> data) {
			if (IsLogEnabled(level)) {
				WriteLog(level, "HTTP " + hsjeu + "(" + olewr?.uvszb + "): " + jucqd.qbxra.GetString(data));
			}
		}
		private bool IsLogEnabled(wktdp level) {
			return igtrp?.btuqs <= level;
		}
		private bool IsDebugLogEnabled() {
			return ztmqg?.rfzza(LogEventLevel.Debug) ?? false;
		}
		protected bool myjei() {
			return IsLogEnabled(wktdp.Info) || IsDebugLogEnabled();
		}
		protected void oqher(string message) {
			ztmqg?.ibblx(message);
			WriteLog(wktdp.Info, message);
		}
		protected void dkswp(string message) {
			if (IsDebugLogEnabled()) ztmqg?.ibblx("HTTP " + hsjeu + " parser error.");
			if (IsLogEnabled(wktdp.Warning)) LogMessage(wktdp.Warning, "Parser error: " + message);
		}
		private void LogError(Exception error, string message) {
			igtrp?.ikkfj(error, message);
		}
		private void WriteLog(wktdp level, string message) {
			igtrp?.sbzjb(level, message);
		}
	}
}
