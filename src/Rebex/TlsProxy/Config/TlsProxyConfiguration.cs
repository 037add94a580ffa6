/*
 * Loads, validates and saves the proxy's YAML configuration, defines the object model it binds to,
 * and provides an in-memory log sink. TlsProxyConfigurationFile turns a file, bytes or text into a
 * TlsProxyConfiguration through TlsProxyConfigurationSerialization.LoadFromYaml, optionally with a
 * TlsProxyConfigurationValidator, and writes it back through SaveToYaml. The model classes keep
 * raw, often nullable values under YAML/JSON aliases, and ignored computed properties supply
 * defaults or resolve paths from them. MemoryLogSink gathers formatted lines from Serilog events
 * and from direct calls into one StringBuilder, with every member locking on that builder.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Runtime.Versioning;
using Newtonsoft.Json;
using Rebex.Net;
using Rebex.TlsProxy.Config;
using Rebex.TlsProxy.Logging;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using System.Reflection;
using Serilog;
using Serilog.Core;
using Serilog.Events;

using Rebex.TlsProxy.Util.Serialization;
using FluentValidation;
using Rebex.TlsProxy.Util;
using Rebex.TlsProxy.Licensing;
using Rebex.TlsProxy.ConsoleApp;
using Rebex.TlsProxy.Configuration.Model;

using Json = Newtonsoft.Json;
using YamlDotNet.Serialization.NodeDeserializers;
using YamlDotNet.Serialization.ValueDeserializers;

namespace Rebex.TlsProxy.Logging
{
public class MemoryLogSink : ILogEventSink
    {
        /// <summary>
        /// Serilog entry point: formats each event as time, level code and rendered message, using
        /// the event's own timestamp, e.g. '14:05:09.123 INF Listening'.
        /// </summary>
        public void Emit(LogEvent logEvent)
        {
            lock (buffer)
            {
                buffer.AppendLine($"{logEvent.Timestamp:HH:mm:ss.fff} {GetLevelAbbreviation(logEvent.Level)} {logEvent.RenderMessage()}");
            }
        }

        /// <summary>
        /// Same line format as Emit, but stamped with the local clock at call time; lines land in
        /// the buffer in call order, so they are not sorted by timestamp.
        /// </summary>
        public void Write(LogEventLevel level, string message)
        {
            lock (buffer)
            {
                buffer.AppendLine($"{DateTime.Now:HH:mm:ss.fff} {GetLevelAbbreviation(level)} {message}");
            }
        }

        public void Debug(string message) => Write(LogEventLevel.Debug, message);
        public void Information(string message) => Write(LogEventLevel.Information, message);
        public void Error(string message) => Write(LogEventLevel.Error, message);

        /// <summary>
        /// Maps each standard Serilog level to a three-letter code; any other enum value falls back
        /// to its ToString name.
        /// </summary>
        private string GetLevelAbbreviation(LogEventLevel level) {
            switch (level) {
                case LogEventLevel.Verbose: return "VRB";
                case LogEventLevel.Debug: return "DBG";
                case LogEventLevel.Information: return "INF";
                case LogEventLevel.Warning: return "WRN";
                case LogEventLevel.Error: return "ERR";
                case LogEventLevel.Fatal: return "FTL";
                default: return level.ToString();
            }
        }
        
        /// <summary>
        /// Takes the same lock as the writers, so a line being appended is either kept whole or
        /// dropped whole.
        /// </summary>
        public void Clear()
        {
            lock (buffer)
            {
                buffer.Clear();
            }
        }

        /// <summary>
        /// Returns everything appended since construction or the last Clear, copied under the lock
        /// so a concurrent Emit cannot change the builder mid-copy.
        /// </summary>
        public override string ToString()
        {
            lock (buffer)
            {
                return buffer.ToString();
            }
        }
        
        /// <summary>
        /// The single shared buffer, which is also the lock object for every member; all reads and
        /// writes go through lock (buffer).
        /// </summary>
        private readonly StringBuilder buffer = new StringBuilder();
    }
}

namespace Rebex.TlsProxy.Config
{
    public static class TlsProxyConfigurationFile
    {
        /// <summary>
        /// A null path falls back to ProgramSettings.ConfigFilePath. A missing file is not an
        /// error: it yields a default configuration with no tunnels and default IP filter and
        /// logging sections.
        /// </summary>
        public static TlsProxyConfiguration Load(string path = null, bool validate = true)
        {
            path = path ?? ProgramSettings.ConfigFilePath;
            
            if (!File.Exists(path))
                return new TlsProxyConfiguration();

            // The file can disappear between the Exists check and the read, so
            // FileNotFoundException maps to the same default result; parse and validation errors
            // still propagate to the caller.
            try {
                return Parse(File.ReadAllText(path), validate);
            }
            catch (FileNotFoundException) {
                return new TlsProxyConfiguration();
            }
        }

        /// <summary>
        /// Decodes the bytes as UTF-8 and always validates, because Parse is called with its
        /// default validate value.
        /// </summary>
        public static TlsProxyConfiguration LoadFromBytes(byte[] data)
        {
            using (var stream = new MemoryStream(data))
            using (var reader = new StreamReader(stream, Encoding.UTF8)) {
                return Parse(reader.ReadToEnd());
            }
        }

        /// <summary>
        /// Each call gets a fresh TlsProxyConfigurationNodeOverride from the factory;
        /// validate=false passes null instead of a validator, so no validator is handed to the
        /// loader. 'config.yaml' is the name handed to the loader with the text.
        /// </summary>
        public static TlsProxyConfiguration Parse(string yaml, bool validate = true)
        {
            return TlsProxyConfigurationSerialization.LoadFromYaml<TlsProxyConfiguration>(
                yaml,
                () => new TlsProxyConfigurationNodeOverride(),
                validate ? new TlsProxyConfigurationValidator() : null,
                "config.yaml"
                );
        }

        public static string Serialize(TlsProxyConfiguration configuration)
        {
            return TlsProxyConfigurationSerialization.SaveToYaml(configuration);
        }

        /// <summary>
        /// Serialization runs before any file system change, so a failure while serializing leaves
        /// the target file and its folder untouched.
        /// </summary>
        public static void Save(string path, TlsProxyConfiguration configuration)
        {
            string text = Serialize(configuration);
            // GetFullPath makes a bare name like 'config.yaml' resolve against the current
            // directory, so GetDirectoryName yields a real folder rather than an empty string,
            // which CreateDirectory would reject. An existing folder is left as it is.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, text);
        }
    }
}

namespace Rebex.TlsProxy.Config
{
    [Obfuscation(Exclude = true, Feature = "applyToPrivate;applyToChildren")]
    public class TlsProxyConfiguration
    {
        /// <summary>
        /// Starts as an empty array rather than null, so a file without a tunnels key still
        /// satisfies the validator's NotNull rule on Tunnels.
        /// </summary>
        public TlsProxyConfiguration.Tunnel[] Tunnels { get; set; } = new Tunnel[0];

        [JsonProperty("ipFilter")]
        [YamlMember(Alias = "ipFilter")]
        public IPFilterSection IPFilter { get; set; } = new IPFilterSection();

        public LoggingSection Logging { get; set; } = new LoggingSection();

        /// <summary>
        /// Unlike the other sections, this one has no default instance: it stays null when the YAML
        /// omits it, and the validator has no rule for it, so readers must handle null.
        /// </summary>
        public GlobalSection Globals { get; set; }

        public class Tunnel
        {
            /// <summary>
            /// These constants hold the same text as the aliases on DHKeySize and the three HTTP
            /// header properties below.
            /// </summary>
            public const string DHKeySizeName = "dhKeySize";
            public const string Http_X_Real_IP_Name = "httpXRealIp";
            public const string Http_X_Forwarded_For_Name = "httpXForwardedFor";
            public const string Http_X_Ssl_Cert_Name = "httpXSslCert";

            public string Name { get; set; }

            [JsonProperty("dhKeySize")]
            [YamlMember(Alias = "dhKeySize")]
            public int? DHKeySize { get; set; }

            /// <summary>
            /// Defaults to nohxi.DefaultIdleTimeoutSeconds; ValidateTunnel casts it back to int and
            /// accepts 0 through 2147483.
            /// </summary>
            public IntWrapper IdleTimeout { get; set; } = (IntWrapper)nohxi.DefaultIdleTimeoutSeconds;

            #region Outbound tunnel
            public Endpoint In { get; set; } = new Endpoint();
            public string Certificate { get; set; }
            public string[] IntermediateCertificates { get; set; }
            public string ServerNames { get; set; }
            public string SniOverride { get; set; }
            public string HttpHostOverride { get; set; }

            [JsonProperty("httpXRealIp")]
            [YamlMember(Alias = "httpXRealIp")]
            public bool? Http_X_Real_Ip { get; set; }

            [JsonProperty("httpXForwardedFor")]
            [YamlMember(Alias = "httpXForwardedFor")]
            public bool? Http_X_Forwarded_For { get; set; }

            [JsonProperty("httpXSslCert")]
            [YamlMember(Alias = "httpXSslCert")]
            public ValueEncoding? Http_X_Ssl_Cert { get; set; }
            #endregion

            public Endpoint Out { get; set; } = new Endpoint();
            public bool? RequestClientCertificate { get; set; }
            public string ClientCertificatesFile { get; set; }
            public string OutClientCertificate { get; set; }

            // DEPRECATED ONES:
            public string CertificatePath { get; set; }   // use 'Certificate' instead
            public string CertificateKeyPath { get; set; } // use 'Certificate' instead
            public string CertificatePassword { get; set; } // use 'Certificate' instead

            public bool? SniPreserve { get; set; }
            public HttpHeaderTransform? HttpUserAgentTransform { get; set; }
            public bool? IgnoreHttpParserErrors { get; set; }
            
            public int? ConnectTimeout { get; set; }
            public int? NegotiateTimeout { get; set; }
            public bool? WaitForNegotiate { get; set; }

            public CertificateCheck? ValidationOptions { get; set; }
            public bool? LogClientHelloInDebug { get; set; }
        }
        
        public class Endpoint
        {
            private const TlsCipherSuite DefaultTlsCipherSuites = nohxi.DefaultCipherSuites;

            public string Address { get; set; }

            [JsonProperty("port")]
            [YamlMember(Alias = "port")]
            public int? PortValue { get; set; }
            
            /// <summary>
            /// Reads PortValue.Value, so it throws InvalidOperationException when no port was
            /// configured; ValidateEndpoint tests PortValue.HasValue before reading this.
            /// </summary>
            [JsonIgnore]
            [YamlIgnore]
            public int Port { get { return this.PortValue.Value; } }


            [JsonProperty("tlsVersions")]
            [YamlMember(Alias = "tlsVersions")]
            public TlsVersions? TlsVersionsValue { get; set; }
            
            [JsonIgnore]
            [YamlIgnore]
            public TlsVersions TlsVersions {
                // An absent tlsVersions key leaves TlsVersionsValue null, which this getter turns
                // into TlsVersions.Default.
                get { return this.TlsVersionsValue ?? TlsVersions.Default; }
            }

            [JsonProperty("tlsCipherSuites")]
            [YamlMember(Alias = "tlsCipherSuites")]
            public CipherSuiteSetting TlsCipherSuitesValue { get; set; }

            [JsonIgnore]
            [YamlIgnore]
            public TlsCipherSuite TlsCipherSuites {
                // With no tlsCipherSuites setting, the null-conditional yields null and the nohxi
                // default cipher suites are used instead.
                get { return TlsCipherSuitesValue?.CipherSuite ?? DefaultTlsCipherSuites; }
            }
           
            /// <summary>
            /// Both In and Out start as Plain unless the YAML sets a protocol; ValidateTunnel
            /// depends on this when pairing inbound and outbound protocols.
            /// </summary>
            public Protocol Protocol { get; set; } = Protocol.Plain;

        }
    }

    [Obfuscation(Exclude = true, Feature = "applyToPrivate;applyToChildren")]
    public class IPFilterSection
    {
        /// <summary>
        /// Both lists default to empty arrays, so omitting ipFilter or either key still passes the
        /// validator's NotNull checks.
        /// </summary>
        public IPAddressRange[] Allow { get; set; } = new IPAddressRange[0];
        public IPAddressRange[] Deny { get; set; } = new IPAddressRange[0];
    }

    [Obfuscation(Exclude = true, Feature = "applyToPrivate;applyToChildren")]
    public class LoggingSection
    {
        public LogSection Global { get; set; } = new LogSection();
        public LogSection Access { get; set; } = new LogSection();

        public class LogSection
        {
            public const string LocationName = "location";

            [JsonIgnore]
            [YamlIgnore]
            public string Location {
                get {
                    // Blank or whitespace-only values become null, meaning no location is set.
                    // Other values go through ProgramSettings.ResolveFromBaseDirectory before use.
                    return string.IsNullOrWhiteSpace(this.LocationValue) ? null : ProgramSettings.ResolveFromBaseDirectory(this.LocationValue);
                }
            }

            [JsonProperty("location")]
            [YamlMember(Alias = "location")] 
            public string LocationValue { get; set; } = "";

            [JsonProperty("minLevel")]
            [YamlMember(Alias = "minLevel")] 
            public LogEventLevel MinLogLevel { get; set; } = LogEventLevel.Information;

            public bool? UseRebexLog { get; set; }
            public LogEventLevel? RebexLogLevel { get; set; }
        }
    }

    [Obfuscation(Exclude = true, Feature = "applyToPrivate;applyToChildren")]
    public class GlobalSection
    {
        public int? CertificatesReloadMinutes { get; set; }
        public bool? DisableTlsSessionCache { get; set; }
        public int? GarbageCollectionTimeout { get; set; }
        public IPEndPoint ServiceMemoryEndPoint { get; set; }
        public LogEventLevel? ServiceMemoryTunnelsLogLevel { get; set; }
        public CertificateCheck? ValidationOptions { get; set; }
    }
}
