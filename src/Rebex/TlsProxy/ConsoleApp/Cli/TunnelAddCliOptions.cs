/*
 * Turns the "add" verb's command-line options into a tunnel entry for the configuration file. The
 * parser fills the string properties, and each of them can be checked by a regular-expression
 * attribute. InitializeValues then converts those strings into the typed properties beside them,
 * splits each endpoint into host and port, and derives a default name. ToTunnel copies the typed
 * values into TlsProxyConfiguration.Tunnel, and Endpoint.ToConfig does the same for each side.
 * ToTunnel relies on InitializeValues having run first, because it dereferences In and Out with
 * the null-forgiving operator.
 */
using System;
using System.Reflection;
using FluentValidation;
using Rebex.CmdParse;
using Rebex.TlsProxy;
using Rebex.TlsProxy.Cli;
using Rebex.TlsProxy.Config;
using Rebex.TlsProxy.Configuration.Model;
using Rebex.TlsProxy.Util;
using Protocol = Rebex.TlsProxy.Protocol;

namespace Rebex.TlsProxy.ConsoleApp.Cli;

[Verb("add", Index = 1)]
public class TunnelAddCliOptions : TunnelCliOptionsBase
{
    /// <summary>
    /// The in pattern lets the host part be empty, so ":8443" is accepted and later gets a null
    /// address. The out pattern needs at least one character before the colon, so a target host is
    /// always given.
    /// </summary>
    private const string AllowedInEndpoint = @".*:[0-9]+";
    private const string AllowedOutEndpoint = @".+:[0-9]+";
    private const string AllowedInProtocols = "Plain|TLS|HTTP|HTTPS";
    /// <summary>
    /// The outgoing side also accepts SMTPE, which the incoming pattern rejects.
    /// </summary>
    private const string AllowedOutProtocols = "Plain|TLS|HTTP|HTTPS|SMTPE";
    private const string AllowedTlsVersions = "SSL30|TLS10|TLS11|TLS12|TLS13";
    private const string AllowedDHKeySizes = "1024|2048|3072|4096|6144|8192";
    private const string AllowedValidationOptions = "AcceptAll|SkipRevocationCheck|IgnoreInvalidTime|IgnoreCommonNameMismatch";
    private const string AllowedHttpHeaderFormat = "None|URL-encoded|Base16|Base64";
    /// <summary>
    /// Accepted spellings for --http-x-ssl-cert, including hyphenated and unhyphenated variants.
    /// The error text on that option lists only None, URL-encoded, Base16 and Base64.
    /// </summary>
    private const string AllowedHttpHeaderFormatAll = "None|URL-encoded|URLencoded|URL-encode|URLencode|Base-16|Base16|Base-64|Base64";

    public override string TunnelCliOptionName => "add";

    [Option('n', "name", Required = false)]
    public string? Name { get; set; }

    /// <summary>
    /// Not bound to an option: InitializeValues builds it from InEndpoint, InProtocol,
    /// InTlsVersions and InTlsCipherSuites.
    /// </summary>
    public Endpoint? In { get; set; }

    [RegexValidation($"^({AllowedInEndpoint})$", ErrorMessageHint = "format is :port or localhost:port or IPaddress:port")]
    [Option('i', "in", Required = true)]
    public string InEndpoint { get; set; } = null!;

    /// <summary>
    /// Defaults to Plain when --in-protocol is omitted, and OutProtocol has the same default.
    /// </summary>
    [Option("in-protocol", Required = false)]
    [RegexValidation($"^({AllowedInProtocols})$", ErrorMessageResourceName = "Plain|TLS|HTTP|HTTPS")]
    public string InProtocol { get; set; } = "Plain";

    [TlsCipherSuitesValidation]
    [Option("in-tls-cipher-suites", Required = false)]
    public string? InTlsCipherSuites { get; set; }

    /// <summary>
    /// A comma-separated list with optional spaces around names and commas, so " TLS12 , TLS13"
    /// matches, while "TLS12,,TLS13" or an empty value does not.
    /// </summary>
    [Option("in-tls-versions", Required = false)]
    [RegexValidation($"^( *({AllowedTlsVersions})( *, *({AllowedTlsVersions}))* *)$", ErrorMessageResourceName = "SSL30|TLS10|TLS11|TLS12|TLS13")]
    public string InTlsVersions { get; set; } = "TLS12,TLS13";

    /// <summary>
    /// InitializeValues builds it from the four out-prefixed options, in the same way as In.
    /// </summary>
    public Endpoint? Out { get; set; }

    [RegexValidation($"^({AllowedOutEndpoint})$", ErrorMessageHint = "format is hostname:port or IPaddress:port")]
    [Option('o', "out", Required = true)]
    public string OutEndpoint { get; set; } = null!;

    [Option("out-protocol", Required = false)]
    [RegexValidation($"^({AllowedOutProtocols})$", ErrorMessageResourceName = "Plain|TLS|HTTP|HTTPS|SMTPE")]
    public string OutProtocol { get; set; } = "Plain";

    [TlsCipherSuitesValidation]
    [Option("out-tls-cipher-suites", Required = false)]
    public string? OutTlsCipherSuites { get; set; }

    [Option("out-tls-versions", Required = false)]
    [RegexValidation($"^( *({AllowedTlsVersions})( *, *({AllowedTlsVersions}))* *)$", ErrorMessageResourceName = "SSL30|TLS10|TLS11|TLS12|TLS13")]
    public string OutTlsVersions { get; set; } = "TLS12,TLS13";

    [Option('c', "certificate", Required = false)]
    public string? Certificate { get; set; }

    /// <summary>
    /// Only digits match, so int.Parse never sees a sign or spaces. A value above int.MaxValue
    /// still reaches int.Parse, which then throws OverflowException.
    /// </summary>
    [Option('t', "idle-timeout", Required = false)]
    [RegexValidation("^([0-9]+)$", ErrorMessageHint = "only numbers are allowed")]
    public string? IdleTimeoutValue { get; set; }

    /// <summary>
    /// Stays 120 when --idle-timeout is not given. Unlike the other parsed values, it has a default
    /// rather than null.
    /// </summary>
    public int IdleTimeout { get; set; } = 120;

    [Option("dh-key-size", Required = false)]
    [RegexValidation($"^({AllowedDHKeySizes})$", ErrorMessageResourceName = "1024|2048|3072|4096|6144|8192")]
    public string? DHKeySizeValue { get; set; }

    /// <summary>
    /// Each nullable typed property below stays null when its option is absent. ToTunnel then
    /// passes null for every setting the user did not give.
    /// </summary>
    public int? DHKeySize { get; set; }

    [Option("server-names", Required = false)]
    public string? ServerNames { get; set; }

    [Option("sni-override", Required = false)]
    public string? SniOverride { get; set; }

    [Option("http-host-override", Required = false)]
    public string? HttpHostOverride { get; set; }

    /// <summary>
    /// Boolean options take the words true or false. They are kept as text until InitializeValues
    /// converts them with bool.Parse.
    /// </summary>
    [Option("http-x-real-ip", Required = false)]
    [RegexValidation("^(true|false)$", ErrorMessageResourceName = "true|false")]
    public string? Http_X_Real_Ip_Value { get; set; }

    public bool? Http_X_Real_Ip { get; set; }

    [Option("http-x-forwarded-for", Required = false)]
    [RegexValidation("^(true|false)$", ErrorMessageResourceName = "true|false")]
    public string? Http_X_Forwarded_For_Value { get; set; }

    public bool? Http_X_Forwarded_For { get; set; }

    [Option("http-x-ssl-cert", Required = false)]
    [RegexValidation($"^({AllowedHttpHeaderFormatAll})$", ErrorMessageResourceName = "None|URL-encoded|Base16|Base64")]
    public string? Http_X_Ssl_Cert_Value { get; set; }

    public ValueEncoding? Http_X_Ssl_Cert { get; set; }

    [Option("request-client-certificate", Required = false)]
    [RegexValidation("^(true|false)$", ErrorMessageResourceName = "true|false")]
    public string? RequestClientCertificateValue { get; set; }

    public bool? RequestClientCertificate { get; set; }

    [Option("client-certificates-file", Required = false)]
    public string? ClientCertificatesFile { get; set; }

    [Option("out-client-certificate", Required = false)]
    public string? OutClientCertificate { get; set; }

    [Option("certificate-path", Required = false)]
    public string? CertificatePath { get; set; }

    [Option("certificate-key-path", Required = false)]
    public string? CertificateKeyPath { get; set; }

    [Option("certificate-password", Required = false)]
    public string? CertificatePassword { get; set; }

    [Option("sni-preserve", Required = false)]
    [RegexValidation("^(true|false)$", ErrorMessageResourceName = "true|false")]
    public string? SniPreserveValue { get; set; }

    public bool? SniPreserve { get; set; }

    [Option("connect-timeout", Required = false)]
    [RegexValidation("^([0-9]+)$", ErrorMessageHint = "only numbers are allowed")]
    public string? ConnectTimeoutValue { get; set; }

    public int? ConnectTimeout { get; set; }

    [Option("negotiate-timeout", Required = false)]
    [RegexValidation("^([0-9]+)$", ErrorMessageHint = "only numbers are allowed")]
    public string? NegotiateTimeoutValue { get; set; }

    public int? NegotiateTimeout { get; set; }

    [Option("wait-for-negotiate", Required = false)]
    [RegexValidation("^(true|false)$", ErrorMessageResourceName = "true|false")]
    public string? WaitForNegotiateValue { get; set; }

    public bool? WaitForNegotiate { get; set; }

    /// <summary>
    /// A comma-separated list of certificate check names, laid out like the TLS version lists.
    /// ProtocolExtensions.ParseCertificateCheck converts it.
    /// </summary>
    [Option("validation-options", Required = false)]
    [RegexValidation(@"^( *(AcceptAll|SkipRevocationCheck|IgnoreInvalidTime|IgnoreCommonNameMismatch)( *, *(AcceptAll|SkipRevocationCheck|IgnoreInvalidTime|IgnoreCommonNameMismatch))* *)$", ErrorMessageResourceName = "AcceptAll|SkipRevocationCheck|IgnoreInvalidTime|IgnoreCommonNameMismatch")]
    public string? ValidationOptionsValue { get; set; }

    public CertificateCheck? ValidationOptions { get; set; }

    [Option("log-client-hello-in-debug", Required = false)]
    [RegexValidation("^(true|false)$", ErrorMessageResourceName = "true|false")]
    public string? LogClientHelloInDebugValue { get; set; }

    public bool? LogClientHelloInDebug { get; set; }

    [Option("ignore-http-parser-errors", Required = false)]
    [RegexValidation("^(true|false)$", ErrorMessageResourceName = "true|false")]
    public string? IgnoreHttpParserErrorsValue { get; set; }

    public bool? IgnoreHttpParserErrors { get; set; }

    /// <summary>
    /// Converts each raw option that has a typed counterpart. A conversion runs only when its
    /// string is non-empty, so a missing option keeps the property's default.
    /// </summary>
    protected override void InitializeValues()
    {
        // createEndpoint throws FluentValidation.ValidationException for an endpoint with no
        // colon, or with no numeric port after the last colon.
        In = createEndpoint(InEndpoint, InProtocol, InTlsVersions, InTlsCipherSuites);
        Out = createEndpoint(OutEndpoint, OutProtocol, OutTlsVersions, OutTlsCipherSuites);

        if (!string.IsNullOrEmpty(IdleTimeoutValue))
            IdleTimeout = int.Parse(IdleTimeoutValue);

        if (!string.IsNullOrEmpty(DHKeySizeValue))
            DHKeySize = int.Parse(DHKeySizeValue);

        if (!string.IsNullOrEmpty(Http_X_Real_Ip_Value))
            Http_X_Real_Ip = bool.Parse(Http_X_Real_Ip_Value);

        if (!string.IsNullOrEmpty(Http_X_Forwarded_For_Value))
            Http_X_Forwarded_For = bool.Parse(Http_X_Forwarded_For_Value);

        if (!string.IsNullOrEmpty(Http_X_Ssl_Cert_Value))
            Http_X_Ssl_Cert = ProtocolExtensions.ParseValueEncoding(Http_X_Ssl_Cert_Value);

        if (!string.IsNullOrEmpty(RequestClientCertificateValue))
            RequestClientCertificate = bool.Parse(RequestClientCertificateValue);

        // This must come after the endpoint step because it reads In and Out. Example: in ":8443"
        // and out "backend:443" give the name "8443-backend:443". A blank or whitespace-only name
        // is replaced as well.
        if (string.IsNullOrWhiteSpace(Name))
            Name = $"{In.Port}-{Out.Address}:{Out.Port}";

        if (!string.IsNullOrEmpty(SniPreserveValue))
            SniPreserve = bool.Parse(SniPreserveValue);

        if (!string.IsNullOrEmpty(ConnectTimeoutValue))
            ConnectTimeout = int.Parse(ConnectTimeoutValue);

        if (!string.IsNullOrEmpty(NegotiateTimeoutValue))
            NegotiateTimeout = int.Parse(NegotiateTimeoutValue);

        if (!string.IsNullOrEmpty(WaitForNegotiateValue))
            WaitForNegotiate = bool.Parse(WaitForNegotiateValue);

        if (!string.IsNullOrEmpty(ValidationOptionsValue))
            ValidationOptions = ProtocolExtensions.ParseCertificateCheck(ValidationOptionsValue);

        if (!string.IsNullOrEmpty(LogClientHelloInDebugValue))
            LogClientHelloInDebug = bool.Parse(LogClientHelloInDebugValue);

        if (!string.IsNullOrEmpty(IgnoreHttpParserErrorsValue))
            IgnoreHttpParserErrors = bool.Parse(IgnoreHttpParserErrorsValue);

    }

    /// <summary>
    /// Builds one side of the tunnel. Protocol parsing ignores case, and tlsCipherSuites is null
    /// when its option is not given.
    /// </summary>
    private static Endpoint createEndpoint(string endpoint, string protocol, string tlsVersions, string? tlsCipherSuites)
    {
        return new Endpoint
        {
            Address = getHost(endpoint),
            Port = getPort(endpoint),
            Protocol = Enum.Parse<Protocol>(protocol, true),
            TlsVersions = ProtocolExtensions.ParseTlsVersions(tlsVersions),
            TlsCipherSuites = CipherSuiteSetting.Parse(tlsCipherSuites)
        };
    }

    /// <summary>
    /// Takes everything before the last colon as the host, so "::1:443" yields "::1" and
    /// "[::1]:443" yields "[::1]". A leading colon, as in ":8443", yields null, and an endpoint
    /// with no colon throws.
    /// </summary>
    private static string? getHost(string endpoint)
    {
        int index = endpoint.LastIndexOf(':');
        if (index < 0)
            throw new FluentValidation.ValidationException("Invalid host.");

        if (index == 0)
            return null;

        return endpoint[..index];
    }

    /// <summary>
    /// Parses the text after the last colon. "host:" throws "Invalid port.", "host:https" throws
    /// "Port has to be a number.", and "host:443" returns 443.
    /// </summary>
    private static int getPort(string endpoint)
    {
        int index = endpoint.LastIndexOf(':');
        if (index < 0 || index >= endpoint.Length - 1)
            throw new FluentValidation.ValidationException("Invalid port.");

        string portValue = endpoint.Substring(index + 1);
        if (!int.TryParse(portValue, out int port))
            throw new FluentValidation.ValidationException("Port has to be a number.");

        return port;
    }

    /// <summary>
    /// The tunnel as the configuration file stores it.
    /// </summary>
    public TlsProxyConfiguration.Tunnel ToTunnel()
    {
        // In and Out carry the null-forgiving operator and throw NullReferenceException if
        // InitializeValues has not set them. After it runs, Name is also filled.
        return new TlsProxyConfiguration.Tunnel
        {
            Name = Name,
            In = In!.ToConfig(),
            Out = Out!.ToConfig(),
            Certificate = Certificate,
            IdleTimeout = IdleTimeout,
            DHKeySize = DHKeySize,
            ServerNames = ServerNames,
            SniOverride = SniOverride,
            HttpHostOverride = HttpHostOverride,
            Http_X_Real_Ip = Http_X_Real_Ip,
            Http_X_Forwarded_For = Http_X_Forwarded_For,
            Http_X_Ssl_Cert = Http_X_Ssl_Cert,
            RequestClientCertificate = RequestClientCertificate,
            ClientCertificatesFile = ClientCertificatesFile,
            OutClientCertificate = OutClientCertificate,
            CertificatePath = CertificatePath,
            CertificateKeyPath = CertificateKeyPath,
            CertificatePassword = CertificatePassword,
            SniPreserve = SniPreserve,
            ConnectTimeout = ConnectTimeout,
            NegotiateTimeout = NegotiateTimeout,
            WaitForNegotiate = WaitForNegotiate,
            ValidationOptions = ValidationOptions,
            LogClientHelloInDebug = LogClientHelloInDebug,
            IgnoreHttpParserErrors = IgnoreHttpParserErrors,
        };
    }
}

/// <summary>
/// Parsed form of one tunnel side. Address is null for the ":port" form.
/// </summary>
[Obfuscation(Exclude = true, Feature = "applyToPrivate;applyToChildren")]
public class Endpoint
{
    public string? Address { get; set; }
    public int Port { get; set; }
    public Protocol Protocol { get; set; }
    public TlsVersions? TlsVersions { get; set; }
    public CipherSuiteSetting? TlsCipherSuites { get; set; }

    /// <summary>
    /// Copies each field into the configuration endpoint, where Port, TlsVersions and
    /// TlsCipherSuites go to the properties with a Value suffix.
    /// </summary>
    public TlsProxyConfiguration.Endpoint ToConfig()
    {
        return new TlsProxyConfiguration.Endpoint
        {
            Address = Address,
            PortValue = Port,
            Protocol = Protocol,
            TlsVersionsValue = TlsVersions,
            TlsCipherSuitesValue = TlsCipherSuites,
        };
    }
}
