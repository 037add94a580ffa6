/*
 * Tests the proxy's configuration handling. The tunnel add, list and remove verbs run through
 * CliTests.RunMain against the shared config file. Other tests parse command-line options into
 * tunnel objects and check save/load round trips, validation, server-name grouping and
 * cipher-suite aliases directly. The constructor and Dispose both delete the config file, so each
 * test starts and ends without one. The "Console" collection keeps xUnit from running these tests
 * in parallel with other tests in that collection.
 */
using System.Net;
using Rebex.TlsProxy.ConsoleApp;
using FluentValidation;
using Rebex.Net;
using Rebex.TlsProxy;
using Rebex.TlsProxy.Cli;
using Rebex.TlsProxy.Config;
using Rebex.TlsProxy.Configuration.Model;
using Rebex.TlsProxy.ConsoleApp.Cli;
using Rebex.TlsProxy.Core;
using Rebex.TlsProxy.Util;
using Xunit;

namespace TlsProxy.Tests;

/// <summary>The tunnel verbs edit the config file beside the test binary; it is removed before and after each test.</summary>
[Collection("Console")]
public class ConfigTests : IDisposable
{
    /// <summary>
    /// Read once from ProgramSettings, so the tests and the verbs run by RunMain all use the same
    /// path.
    /// </summary>
    private static readonly string ConfigFile = ProgramSettings.ConfigFilePath;

    /// <summary>
    /// Deleting in the constructor removes a file left by an earlier aborted run, so tunnel
    /// numbering here always starts at #0.
    /// </summary>
    public ConfigTests() => Dispose();

    public void Dispose()
    {
        if (File.Exists(ConfigFile))
            File.Delete(ConfigFile);
    }

    /// <summary>
    /// Prepends "tunnel add" and parses with the console app's own verb types, so options go
    /// through the same parser as the real command line. The result is then turned into a
    /// configuration tunnel, and the cast fails if the parser returns another verb.
    /// </summary>
    private static TlsProxyConfiguration.Tunnel ParseTunnel(params string[] args) =>
        ((TunnelAddCliOptions)CliParser.Parse<VerbOptionsBase>(ConsoleAppVerbHandler.SupportedVerbTypes, ["tunnel", "add", .. args])).ToTunnel();

    [Fact]
    public void TunnelAddListRemoveEditTheConfigFile()
    {
        var (code, output) = CliTests.RunMain("tunnel", "add", "-i", ":8080", "-o", "127.0.0.1:9000");
        Assert.Equal(0, code);
        Assert.Contains("Tunnel definition #0 '8080-127.0.0.1:9000' added.", output);
        Assert.Contains("Please restart the service", output);

        (_, output) = CliTests.RunMain("tunnel", "list");
        Assert.Contains("Tunnel #0: '8080-127.0.0.1:9000'", output);
        Assert.Contains(" * OUT: 127.0.0.1:9000 (Plain)", output);

        (_, output) = CliTests.RunMain("tunnel", "remove", "-n", "8080-127.0.0.1:9000");
        Assert.Contains("Tunnel definition #0 '8080-127.0.0.1:9000' deleted.", output);
        (_, output) = CliTests.RunMain("tunnel", "list");
        Assert.Contains("No tunnels defined.", output);
        (_, output) = CliTests.RunMain("tunnel", "remove", "--index", "0");
        Assert.Contains("No such tunnel definition found (#0).", output);
    }

    [Fact]
    public void ConflictingTunnelIsRefusedAndFileStaysAsItWas()
    {
        CliTests.RunMain("tunnel", "add", "-i", ":8080", "-o", "127.0.0.1:9000");
        // The file text after the first add is kept, so the last assert can show that both refused
        // adds leave it unchanged.
        var before = File.ReadAllText(ConfigFile);

        // A second tunnel on the same plain inbound port 8080 is refused, since only TLS or HTTPS
        // inbound tunnels can share an endpoint by server name.
        var (_, output) = CliTests.RunMain("tunnel", "add", "-i", ":8080", "-o", "127.0.0.1:9001");
        Assert.Contains("Multiple tunnel definitions (using serverNames) are allowed only for tunnels using TLS or HTTPS for inbound protocol.", output);
        (_, output) = CliTests.RunMain("tunnel", "add", "-i", ":8443", "--in-protocol", "HTTPS", "-o", "127.0.0.1:80");
        Assert.Contains("'--certificate' must be specified if using 'HTTPS' for inbound connection.", output);
        Assert.Contains("execute 'tlsproxy certgen'", output);
        Assert.Equal(before, File.ReadAllText(ConfigFile));
    }

    [Theory]
    [InlineData("tunnels:\n- name: a\n  in:\n    port: 80\n   out: x\n", "at line 5, column 4: While parsing a block mapping, did not find expected key.", "   5:    out: x")]
    [InlineData("tunnels:\n- name: a\n  in: {port: 1\n  out:\n    port: 2\n", "at line 3, column 7: While scanning a flow collection ('{' or '['), found a line", "   4:   out:")]
    [InlineData("tunnels:\n- name: a\n  foo: 1\n", "Property 'foo' not found on type", "   3:   foo: 1")]
    [InlineData("tunnels:\n- name: a\n  in:\n    protocol: FTP\n", "at line 4, column 15: Requested value 'FTP' was not found.", "                    ^^^^")]
    [InlineData("tunnels:\n- \n", "Error in config.yaml for Tunnels[0]: 'Tunnels' must not be empty.", null)]
    public void BrokenConfigIsReportedWhenRunLoadsIt(string yaml, string error, string? context)
    {
        Directory.CreateDirectory(ProgramSettings.ConfigDirectory);
        File.WriteAllText(ConfigFile, yaml);

        var (code, output) = CliTests.RunMain("run");

        // Exit code -1 marks the failed load, and the 'License' check shows that output stops at
        // the configuration error.
        Assert.Equal(-1, code);
        Assert.Contains(error, output);
        if (context != null)
            Assert.Contains(context, output);
        Assert.DoesNotContain("License", output);
    }

    [Fact]
    public void TunnelVerbsWorkOnAConfigWithABrokenTunnel()
    {
        Directory.CreateDirectory(ProgramSettings.ConfigDirectory);
        // The stored tunnel parses but has no inbound port, so it is valid YAML yet an invalid
        // tunnel.
        File.WriteAllText(ConfigFile, "tunnels:\n- name: bad\n  in: { address: '' }\n  out: { address: x, port: 1 }\n");

        // The invalid tunnel #0 is reported but kept, so the new tunnel is added as #1.
        var (_, output) = CliTests.RunMain("tunnel", "add", "-i", ":8080", "-o", "127.0.0.1:9000");
        Assert.Contains("Invalid tunnel definition #0 'bad': Inbound 'Port' must be specified.", output);
        Assert.Contains("Tunnel definition #1 '8080-127.0.0.1:9000' added.", output);
        (_, output) = CliTests.RunMain("tunnel", "list");
        // "list" still prints the broken tunnel, with its empty address and missing port rendered
        // as ": ".
        Assert.Contains(" *  IN: : (Plain)", output);
        (_, output) = CliTests.RunMain("tunnel", "remove", "-n", "bad");
        Assert.Contains("Tunnel definition #0 'bad' deleted.", output);
        // Loading the file directly confirms that only the added tunnel remains after the broken
        // one is removed by name.
        Assert.Equal("8080-127.0.0.1:9000", TlsProxyConfigurationFile.Load(ConfigFile).Tunnels.Single().Name);
    }

    [Fact]
    public void EveryTunnelAddOptionIsSavedAndLoadsBack()
    {
        // Every "tunnel add" option is given once. The certificate value "server.pfx; pwd=a;b"
        // contains semicolons and must come back unchanged, and "SECURE" is an alias that expands
        // to a set of suites.
        var tunnel = ParseTunnel("-n", "web", "-i", "127.0.0.1:8443", "--in-protocol", "HTTPS", "--in-tls-versions", "TLS13",
            "--in-tls-cipher-suites", "SECURE", "-o", "example.org:443", "--out-protocol", "TLS", "--out-tls-versions", "TLS12, TLS13",
            "--out-tls-cipher-suites", "TLS_AES_128_GCM_SHA256,ECDHE_RSA_WITH_AES_256_GCM_SHA384", "-c", "server.pfx; pwd=a;b",
            "-t", "60", "--dh-key-size", "2048", "--server-names", "a.example, b.example", "--sni-override", "backend",
            "--http-host-override", "host", "--http-x-real-ip", "true", "--http-x-forwarded-for", "false", "--http-x-ssl-cert", "URLencoded",
            "--request-client-certificate", "true", "--client-certificates-file", "rules.json", "--out-client-certificate", "client.pfx",
            "--sni-preserve", "false", "--connect-timeout", "5", "--negotiate-timeout", "6", "--wait-for-negotiate", "true",
            "--validation-options", "AcceptAll, IgnoreInvalidTime", "--log-client-hello-in-debug", "true", "--ignore-http-parser-errors", "true");
        // The GUID folder and its "config" subfolder do not exist yet, so Save must create them.
        // The finally block deletes the GUID folder, two levels above the file.
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "config", "config.yaml");
        try
        {
            TlsProxyConfigurationFile.Save(file, new TlsProxyConfiguration { Tunnels = [tunnel] });
            var loaded = TlsProxyConfigurationFile.Load(file).Tunnels.Single();

            // Serializing the loaded tunnel must reproduce the saved text exactly, so a
            // save-load-save cycle loses no option.
            Assert.Equal(File.ReadAllText(file), TlsProxyConfigurationFile.Serialize(new TlsProxyConfiguration { Tunnels = [loaded] }));
            Assert.Equal(("web", "127.0.0.1", 8443, Protocol.HTTPS, TlsVersions.Tls13), (loaded.Name, loaded.In.Address, loaded.In.Port, loaded.In.Protocol, loaded.In.TlsVersions));
            // The SECURE alias is pinned to an exact flag value, so any change to what the alias
            // selects fails here.
            Assert.Equal((TlsCipherSuite)873482823430832128L, loaded.In.TlsCipherSuites);
            Assert.Equal(("example.org", 443, Protocol.TLS, TlsVersions.Tls12 | TlsVersions.Tls13), (loaded.Out.Address, loaded.Out.Port, loaded.Out.Protocol, loaded.Out.TlsVersions));
            // "TLS_AES_128_GCM_SHA256" maps to the AES_128_GCM_SHA256 flag, so the TLS_ prefix is
            // optional. Listed suites are OR-ed together.
            Assert.Equal(TlsCipherSuite.AES_128_GCM_SHA256 | TlsCipherSuite.ECDHE_RSA_WITH_AES_256_GCM_SHA384, loaded.Out.TlsCipherSuites);
            Assert.Equal(("server.pfx; pwd=a;b", 60, (int?)2048, "a.example, b.example", "backend", "host"),
                (loaded.Certificate, (int)loaded.IdleTimeout, loaded.DHKeySize, loaded.ServerNames, loaded.SniOverride, loaded.HttpHostOverride));
            Assert.Equal(((bool?)true, (bool?)false, (ValueEncoding?)ValueEncoding.UrlEncoded, (bool?)true, "rules.json", "client.pfx"),
                (loaded.Http_X_Real_Ip, loaded.Http_X_Forwarded_For, loaded.Http_X_Ssl_Cert, loaded.RequestClientCertificate, loaded.ClientCertificatesFile, loaded.OutClientCertificate));
            Assert.Equal(((bool?)false, (int?)5, (int?)6, (bool?)true, (CertificateCheck?)(CertificateCheck.AcceptAll | CertificateCheck.IgnoreInvalidTime), (bool?)true, (bool?)true),
                (loaded.SniPreserve, loaded.ConnectTimeout, loaded.NegotiateTimeout, loaded.WaitForNegotiate, loaded.ValidationOptions, loaded.LogClientHelloInDebug, loaded.IgnoreHttpParserErrors));
            // The CLI accepted "URLencoded", but the YAML spells ValueEncoding.UrlEncoded as
            // "URL-encoded".
            Assert.Contains("httpXSslCert: URL-encoded", File.ReadAllText(file));
        }
        finally
        {
            Directory.Delete(Path.GetDirectoryName(Path.GetDirectoryName(file))!, true);
        }
    }

    /// <summary>
    /// Each case expects a ValidationException whose message starts with the given text. A null
    /// text means the tunnel must validate; that case combines an IPv6 inbound address, a '*'
    /// outbound and a '*' server name.
    /// </summary>
    [Theory]
    [InlineData("'SMTPE' outbound protocol must be paired with either 'plain' or 'TLS' inbound protocol", "-i :80 -o x:25 --in-protocol HTTP --out-protocol SMTPE")]
    [InlineData("Dynamic outbound address ('*') can be used only when inbound protocol is TLS capable", "-i :80 -o *:443")]
    [InlineData("'--idle-timeout' must be at most 2147483", "-i :80 -o x:80 -t 2147484")]
    [InlineData("'--connect-timeout' must be at least 1", "-i :80 -o x:80 --connect-timeout 0")]
    [InlineData("'--negotiate-timeout' must be at most 2147483", "-i :80 -o x:80 --negotiate-timeout 3000000")]
    [InlineData("'--server-names' can be used only when using TLS or HTTPS for inbound protocols", "-i :80 -o x:80 --server-names a")]
    [InlineData("Invalid '--server-names' - names with asterisk '*' are not supported.", "-i :443 -o x:80 --in-protocol TLS -c c.pfx --server-names *.example")]
    [InlineData("Invalid '--server-names' value", "-i :443 -o x:80 --in-protocol TLS -c c.pfx --server-names ,,")]
    [InlineData("Inbound 'Address' must be either empty or 'localhost' or valid IP address", "-i example.org:80 -o x:80")]
    [InlineData("Outbound 'Port' must be a number between 1 and 65535", "-i localhost:80 -o x:70000")]
    [InlineData("The '--certificate-path' is no longer supported, use '--certificate' instead", "-i :80 -o x:80 --certificate-path a.crt")]
    [InlineData(null, "-i ::1:443 -o *:443 --in-protocol TLS -c c.pfx --server-names *")]
    public void TunnelAddValidationRules(string? error, string args)
    {
        // Arguments are split on single spaces, so no case can pass a value containing a space.
        var tunnel = ParseTunnel(args.Split(' '));

        // With OptionNameFormatter(false), the expected messages name options in command-line
        // form, such as '--connect-timeout'.
        var exception = Record.Exception(() => TlsProxyConfigurationValidator.ValidateTunnel(tunnel, new OptionNameFormatter(false)));

        if (error == null)
            Assert.Null(exception);
        else
            Assert.StartsWith(error, Assert.IsType<ValidationException>(exception).Message);
    }

    /// <summary>
    /// Parses YAML text without touching any file and builds inbound definitions from its tunnels.
    /// </summary>
    private static List<TunnelDef> Definitions(string yaml) =>
        TunnelDefinitionHelper.CreateInboundDefinitions(TlsProxyConfigurationFile.Parse(yaml).Tunnels, false, null);

    private const string TlsTunnel = "- {{ name: {0}, in: {{ address: 127.0.0.1, port: 8443, protocol: TLS }}, certificate: c.pfx, out: {{ address: 127.0.0.1, port: {1} }}, serverNames: '{2}' }}\n";

    [Theory]
    [InlineData("a.example", "b.example", null)]
    [InlineData("a.example", "", "because another definition using the same inbound address:port exists")]
    [InlineData("a.example", "b.example, a.example", "already specified the same serverNames = 'a.example'")]
    public void TunnelsSharingAnAddressNeedDistinctServerNames(string first, string second, string? conflict)
    {
        var definitions = Definitions("tunnels:\n" + string.Format(TlsTunnel, "one", 1, first) + string.Format(TlsTunnel, "two", 2, second));
        // The group is built for the first definition's endpoint. Adding the second tests the
        // rules: distinct names join, an empty serverNames beside an existing one conflicts, and a
        // repeated 'a.example' conflicts.
        var group = new TunnelGroup(definitions[0].InEndPoint, new OptionNameFormatter(true));
        group.Add(definitions[0]);

        var exception = Record.Exception(() => group.Add(definitions[1]));

        if (conflict == null)
            Assert.Null(exception);
        else
            Assert.Contains(conflict, Assert.IsType<ValidationException>(exception).Message);
        // InconsistentDefinitions is set exactly when Add threw, so a refused definition leaves a
        // mark on the group.
        Assert.Equal(conflict != null, group.InconsistentDefinitions);
    }

    [Fact]
    public void ServerNameSelectsItsTunnelAndStarIsTheFallback()
    {
        var definitions = Definitions("tunnels:\n" + string.Format(TlsTunnel, "one", 1, "a.example") + string.Format(TlsTunnel, "two", 2, "*"));
        // Both definitions share one endpoint, so grouping yields a single group. Activate runs
        // before any lookup.
        var group = TunnelDefinitionHelper.GetTunnelDefinitions(definitions).Single();
        group.Activate();

        // 'a.example' selects its own tunnel, while an unknown name and a missing (null) name both
        // fall back to the '*' tunnel.
        Assert.Equal(("one", "two", "two"), (group.GetByServerName("a.example").ShortName, group.GetByServerName("b.example").ShortName, group.GetByServerName(null).ShortName));
        // Server names are joined in definition order with ", ".
        Assert.Equal("a.example, *", group.ServerNames);
        Assert.Equal(new IPEndPoint(IPAddress.Loopback, 8443), group.Address);
    }

    [Fact]
    public void ExplicitNullsKeepDefaults()
    {
        // Keys with no value must keep defaults rather than become null. "in" still exists with
        // Plain protocol, idle timeout stays 120, and sniPreserve stays null. The IP filter has an
        // empty allow list, and the global log level is Information.
        var configuration = TlsProxyConfigurationFile.Parse("tunnels:\n- name: a\n  in:\n  out: { address: x, port: 1 }\n  sniPreserve:\nipFilter:\nlogging:\n  global:\n");

        var tunnel = configuration.Tunnels.Single();
        Assert.NotNull(tunnel.In);
        Assert.Equal((120, (bool?)null, Protocol.Plain), ((int)tunnel.IdleTimeout, tunnel.SniPreserve, tunnel.In.Protocol));
        Assert.Empty(configuration.IPFilter.Allow);
        Assert.Equal(Serilog.Events.LogEventLevel.Information, configuration.Logging.Global.MinLogLevel);
        Assert.NotNull(configuration.Logging.Access);

        // sections set to null in code are validation errors, not a crash
        var result = new TlsProxyConfigurationValidator().Validate(new TlsProxyConfiguration { IPFilter = null, Logging = null });
        // Null sections are reported by property name, in this order.
        Assert.Equal(["IPFilter", "Logging"], result.Errors.Select(e => e.PropertyName));
        result = new TlsProxyConfigurationValidator().Validate(new TlsProxyConfiguration { Logging = new() { Access = null } });
        // A nested null section is reported by its dotted path.
        Assert.Equal("Logging.Access", result.Errors.Single().PropertyName);
    }

    [Fact]
    public void CipherSuiteAliasesSelectSuitesOfTheirKind()
    {
        TlsCipherSuite Parse(string text) => ProtocolExtensions.ParseCipherSuites(text);
        // Aliases are matched without regard to case, as "secure" shows.
        var (all, @default, secure) = (Parse("ALL"), Parse("DEFAULT"), Parse("secure"));

        // a == a & b holds only when a is a subset of b. So secure is within DEFAULT, DEFAULT is
        // within ALL, and secure shares no suite with WEAK or VULNERABLE.
        Assert.Equal(secure, secure & @default);
        Assert.Equal(@default, @default & all);
        Assert.Equal((TlsCipherSuite)0, secure & (Parse("WEAK") | Parse("VULNERABLE")));
        // A lower-case name without the TLS_ prefix selects the same suite as the full name, and
        // that suite is in the secure set.
        Assert.Equal(Parse("TLS_AES_256_GCM_SHA384"), Parse("aes_256_gcm_sha384") & secure);
        // One unknown entry makes the whole list fail with a FormatException naming that entry.
        Assert.Equal("Invalid TLS cipher suite (TLS_FOO).", Assert.Throws<FormatException>(() => Parse("DEFAULT, TLS_FOO")).Message);
    }
}
