/*
 * Holds the settings of one proxy tunnel: where it listens, where it forwards to, the TLS versions
 * and cipher suites on each side, the timeouts, the certificates and the HTTP header and SNI
 * options. One constructor builds a full definition from a configuration tunnel entry plus
 * resolved addresses and loaded certificates. The other builds a minimal listener from a name, a
 * service protocol and an endpoint, using default timeouts. After construction almost everything
 * is read-only; only the ClientHello logging flag can be changed. When the outbound host is the
 * wildcard "*", GetActualOutEndpoint swaps in a host named by the client while keeping the
 * configured port.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;

using Rebex.Net;
using Rebex.TlsProxy.Config;
using Rebex.TlsProxy.Configuration.Model;
using Rebex.TlsProxy.ConsoleApp;
using Rebex.TlsProxy.Core;
using Rebex.TlsProxy.Util;

namespace Rebex.TlsProxy
{
	public class TunnelDef
	{
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly string _fullName;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly string _shortName;

		/// <summary>
		/// Port numbers from the configuration; they are reused to build the inbound and outbound
		/// endpoints.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly int _inPort;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly int _outPort;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly IPEndPoint _inEndPoint;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly Protocol _inProtocol;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly TlsVersions _inTlsVersions;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly TlsCipherSuite _inTlsCipherSuites;

		/// <summary>
		/// Either an IPEndPoint, when the outbound address parses as an IP, or an
		/// ExplicitDnsEndPoint, including the wildcard host "*" that allows client-chosen
		/// destinations.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly EndPoint _outEndPoint;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly Protocol _outProtocol;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly TlsVersions _outTlsVersions;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly TlsCipherSuite _outTlsCipherSuites;

		private LoadedCertificate _serverCertificate;

		private LoadedCertificate _clientCertificate;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly bool _outStapling;

		/// <summary>
		/// All three timeouts are stored in milliseconds, converted from configured seconds.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly int _idleTimeout;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly int _connectTimeout;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly int _negotiateTimeout;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly int? _dhKeySize;

		/// <summary>
		/// Never null; empty when no server names are configured.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly IList<string> _serverNames;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly bool _sniPreserve;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly string _sniOverride;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly string _httpHostOverride;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly bool _httpUseHostOverride;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly bool _httpXRealIp;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly bool _httpXForwardedFor;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly ValueEncoding? _httpXCertHeader;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly HttpHeaderTransform? _httpUserAgentTransform;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly bool _requestClientCertificate;

		/// <summary>
		/// AllowAll when no client certificate file is configured, otherwise rules read from that
		/// file.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly ClientCertificateRules _clientCertCollection;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly bool? _ignoreHttpParserErrors;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly bool _waitForNegotiate;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly CertificateCheck? _validationOptions;

		/// <summary>
		/// Unlike the other settings this flag stays writable after construction through its
		/// property setter.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private bool _logClientHelloInDebug;
		public string FullName
		{
			get { return _fullName; }
		}

		public string ShortName
		{
			get { return _shortName; }
		}

		public int InPort
		{
			get { return _inPort; }
		}

		public int OutPort
		{
			get { return _outPort; }
		}

		public IPEndPoint InEndPoint
		{
			get { return _inEndPoint; }
		}

		public Protocol InProtocol
		{
			get { return _inProtocol; }
		}

		public TlsVersions InTlsVersions
		{
			get { return _inTlsVersions; }
		}

		public TlsCipherSuite InTlsCipherSuites
		{
			get { return _inTlsCipherSuites; }
		}

		public EndPoint OutEndPoint
		{
			get { return _outEndPoint; }
		}

		public Protocol OutProtocol
		{
			get { return _outProtocol; }
		}

		public TlsVersions OutTlsVersions
		{
			get { return _outTlsVersions; }
		}

		public TlsCipherSuite OutTlsCipherSuites
		{
			get { return _outTlsCipherSuites; }
		}

		public LoadedCertificate ServerCertificate
		{
			// Null when the certificates were not loaded, and always for tunnels built from a name
			// and endpoint.
			get { return _serverCertificate; }
		}

		public LoadedCertificate ClientCertificate
		{
			get { return _clientCertificate; }
		}

		public bool OutStapling
		{
			get { return _outStapling; }
		}

		public int IdleTimeout
		{
			get { return _idleTimeout; }
		}

		public int ConnectTimeout
		{
			get { return _connectTimeout; }
		}

		public int NegotiateTimeout
		{
			get { return _negotiateTimeout; }
		}

		public int? DHKeySize
		{
			get { return _dhKeySize; }
		}

		public IList<string> ServerNames
		{
			get { return _serverNames; }
		}

		public bool SniPreserve
		{
			get { return _sniPreserve; }
		}

		public string SniOverride
		{
			get { return _sniOverride; }
		}

		public string HttpHostOverride
		{
			get { return _httpHostOverride; }
		}

		public bool HttpUseHostOverride
		{
			get { return _httpUseHostOverride; }
		}

		public bool HttpXRealIp
		{
			get { return _httpXRealIp; }
		}

		public bool HttpXForwardedFor
		{
			get { return _httpXForwardedFor; }
		}

		public ValueEncoding? HttpXCertHeader
		{
			get { return _httpXCertHeader; }
		}

		public HttpHeaderTransform? HttpUserAgentTransform
		{
			get { return _httpUserAgentTransform; }
		}

		public bool RequestClientCertificate
		{
			get { return _requestClientCertificate; }
		}

		public ClientCertificateRules ClientCertCollection
		{
			get { return _clientCertCollection; }
		}

		public bool? IgnoreHttpParserErrors
		{
			get { return _ignoreHttpParserErrors; }
		}

		public bool WaitForNegotiate
		{
			get { return _waitForNegotiate; }
		}

		public CertificateCheck? ValidationOptions
		{
			get { return _validationOptions; }
		}

		public bool LogClientHelloInDebug
		{
			get { return _logClientHelloInDebug; }
			set { _logClientHelloInDebug = value; }
		}

		/// <summary>
		/// Minimal definition with the same name used as full and short name, no outbound
		/// certificate or TLS settings, and default timeouts.
		/// </summary>
		public TunnelDef(string name, ServiceProtocol protocol, IPEndPoint ep)
		{
			if (name == null) throw new ArgumentNullException(nameof(name));
			_fullName = _shortName = name;
			// Service protocol values below 100 are rejected before the value is reinterpreted as
			// a Protocol.
			if ((int)protocol < 100) throw new ArgumentOutOfRangeException(nameof(protocol));
			_outProtocol = (Protocol)protocol;
			_inEndPoint = ep ?? throw new ArgumentNullException(nameof(ep));
			_inPort = ep.Port;
			// Any address with port 0 stands for the outbound side here, so OutPort is 0 as well.
			_outEndPoint = new IPEndPoint(IPAddress.Any, 0);
			_outPort = 0;
			// Defaults in seconds from nohxi are multiplied by 1000, for example 30 seconds
			// becomes 30000 ms.
			_idleTimeout = nohxi.DefaultIdleTimeoutSeconds * 1000;
			_connectTimeout = nohxi.DefaultConnectTimeoutSeconds * 1000;
			_negotiateTimeout = nohxi.DefaultNegotiateTimeoutSeconds * 1000;
		}

		/// <summary>
		/// The tunnel entry is read directly, so it must not be null; inAddress and outAddress are
		/// checked explicitly. An idle timeout of zero or less becomes -1, while for example 60
		/// becomes 60000 ms.
		/// </summary>
		public TunnelDef(TlsProxyConfiguration.Tunnel tunnel, string fullName, string shortName,
			IPAddress inAddress, string outAddress, LoadedCertificate serverCertificate,
			LoadedCertificate clientCertificate)
		{
			if (fullName == null) throw new ArgumentNullException(nameof(fullName));
			_fullName = fullName;
			if (shortName == null) throw new ArgumentNullException(nameof(shortName));
			_shortName = shortName;
			if (inAddress == null) throw new ArgumentNullException(nameof(inAddress));
			if (outAddress == null) throw new ArgumentNullException(nameof(outAddress));

			_inPort = tunnel.In.Port;
			_outPort = tunnel.Out.Port;
			_inEndPoint = new IPEndPoint(inAddress, InPort);
			_outEndPoint = ParseDnsEndPoint(outAddress, OutPort);
			_inProtocol = tunnel.In.Protocol;
			_outProtocol = tunnel.Out.Protocol;
			_inTlsVersions = tunnel.In.TlsVersions;
			_outTlsVersions = tunnel.Out.TlsVersions;
			_inTlsCipherSuites = tunnel.In.TlsCipherSuites;
			_outTlsCipherSuites = tunnel.Out.TlsCipherSuites;

			// other
			_idleTimeout = (int)tunnel.IdleTimeout <= 0 ? -1 : (int)tunnel.IdleTimeout * 1000;
			// A missing connect or negotiate timeout falls back to the default seconds before
			// converting to milliseconds.
			_connectTimeout = (tunnel.ConnectTimeout ?? nohxi.DefaultConnectTimeoutSeconds) * 1000;
			_negotiateTimeout = (tunnel.NegotiateTimeout ?? nohxi.DefaultNegotiateTimeoutSeconds) * 1000;

			// advanced config
			_serverCertificate = serverCertificate;
			// Either certificate may be null, and is stored as given.
			_clientCertificate = clientCertificate;
			_validationOptions = tunnel.ValidationOptions;
			_dhKeySize = tunnel.DHKeySize;
			// SNI preservation defaults to on, whereas the HTTP header and certificate flags below
			// default to off.
			_sniPreserve = tunnel.SniPreserve ?? true;
			_sniOverride = tunnel.SniOverride;
			_httpHostOverride = tunnel.HttpHostOverride;
			// The override is applied only when the host string is non-empty, so an empty
			// configured value acts as no override.
			_httpUseHostOverride = !string.IsNullOrEmpty(tunnel.HttpHostOverride);
			_httpXRealIp = tunnel.Http_X_Real_Ip ?? false;
			_httpXForwardedFor = tunnel.Http_X_Forwarded_For ?? false;
			_httpXCertHeader = tunnel.Http_X_Ssl_Cert;
			_httpUserAgentTransform = tunnel.HttpUserAgentTransform;
			_requestClientCertificate = tunnel.RequestClientCertificate ?? false;
			_ignoreHttpParserErrors = tunnel.IgnoreHttpParserErrors;
			_waitForNegotiate = tunnel.WaitForNegotiate ?? false;
			_logClientHelloInDebug = tunnel.LogClientHelloInDebug ?? false;

			// Server names
			_serverNames = new List<string>();
			if (!string.IsNullOrWhiteSpace(tunnel.ServerNames))
			{
				// A value such as " a.com, ,b.com" yields "a.com" and "b.com"; blank entries are
				// dropped and surrounding spaces removed.
				string[] names = tunnel.ServerNames.Split(',');
				foreach (string name in names)
				{
					if (name.Trim().Length > 0)
						_serverNames.Add(name.Trim());
				}
			}

			// Client certificates
			if (string.IsNullOrWhiteSpace(tunnel.ClientCertificatesFile))
			{
				// Without a rules file every client certificate is accepted by the rules object.
				_clientCertCollection = ClientCertificateRules.AllowAll;
			}
			else
			{
				// A relative file name is resolved against the program base directory;
				// Path.Combine returns an absolute second path unchanged.
				string clientCertificateFile =
					Path.Combine(ProgramSettings.BaseDirectory, tunnel.ClientCertificatesFile);
				_clientCertCollection =
					ClientCertificateRules.FromFile(clientCertificateFile, null);
			}
		}

		/// <summary>
		/// Allows clients to connect to unspecified endpoints
		/// </summary>
		public bool SupportsUnspecifiedConnections()
		{
			// True only when the outbound address was a non-IP string equal to "*"; IP endpoints
			// and ordinary host names return false.
			if (_outEndPoint is DnsEndPoint dep) return dep.Host == "*";
			return false;
		}

		/// <summary>
		/// Gets either the configured tunnel endpoint, or the endpoint provided by the client
		/// </summary>
		public EndPoint GetActualOutEndpoint(string unspecifiedClientHost)
		{
			// A blank client host or a tunnel without the wildcard keeps the configured endpoint,
			// so a client cannot redirect a fixed tunnel.
			if (string.IsNullOrWhiteSpace(unspecifiedClientHost) || !SupportsUnspecifiedConnections())
				return _outEndPoint;
			// The cast holds because SupportsUnspecifiedConnections passed; for a wildcard on port
			// 443 and client host "example.org" the result is example.org:443, and an IP string
			// yields an IPEndPoint instead.
			return ParseDnsEndPoint(unspecifiedClientHost, ((DnsEndPoint) _outEndPoint).Port);
		}

		public override string ToString()
		{
			// Returns the full name, so log lines and debugger displays show the tunnel's full
			// name.
			return FullName;
		}

		/// <summary>
		/// Parses and constructs an IP or DNS endpoint
		/// </summary>
		private static EndPoint ParseDnsEndPoint(string address, int port)
		{
			// Any string IPAddress.TryParse accepts, IPv4 or IPv6, produces an IPEndPoint; every
			// other string, including "*", becomes a DNS endpoint.
			if (IPAddress.TryParse(address, out IPAddress ip)) return new IPEndPoint(ip, port);
			return new ExplicitDnsEndPoint(address, port);
		}

		/// <summary>
		/// Differs from DnsEndPoint only in its text form.
		/// </summary>
		private class ExplicitDnsEndPoint : DnsEndPoint
		{
			public ExplicitDnsEndPoint(string host, int port) : base(host, port)
			{
			}

			public override string ToString()
			{
				// The base DnsEndPoint text includes the address family; this form prints only
				// host and port, such as "backend.local:443".
				return $"{Host}:{Port}";
			}
		}
	}
}
