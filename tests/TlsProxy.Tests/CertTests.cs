using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Rebex.TlsProxy.ConsoleApp;
using Rebex.Security.Certificates;
using Rebex.TlsProxy;
using Rebex.TlsProxy.Config;
using Rebex.TlsProxy.Configuration.Model;
using Xunit;

namespace TlsProxy.Tests;

[Collection("Console")]
public class CertTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("tlsproxy-certs").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>Runs 'certgen' into the temporary folder and returns the base path of the files.</summary>
    private string CertGen(string name, params string[] options)
    {
        string file = Path.Combine(dir, name);
        var (code, output) = CliTests.RunMain(["certgen", "-f", file, "-s", "CN=localhost", .. options]);
        Assert.True(code == 0, output);
        return file;
    }

    private static CertificateChain Load(string location, bool requireKey = true) =>
        CertificateLocation.Parse(location).LoadChain(new CertificateLoadOptions { RequirePrivateKey = requireKey });

    [Fact]
    public void CertgenWritesPfxCrtAndKeyThatLoadBackWithTheKey()
    {
        string file = CertGen("rsa", "-k", "2048", "-p", "pw", "--alt-names", "localhost,127.0.0.1");

        using var pfx = X509CertificateLoader.LoadPkcs12FromFile(file + ".pfx", "pw");
        using var pem = X509Certificate2.CreateFromEncryptedPemFile(file + ".crt", "pw", file + ".key");
        Assert.True(pfx.HasPrivateKey && pem.HasPrivateKey);
        Assert.Equal(pfx.Thumbprint, pem.Thumbprint);
        Assert.Equal("CN=localhost", pfx.Subject);
        Assert.Equal(2048, pfx.GetRSAPublicKey()!.KeySize);
        Assert.Equal(new[] { "localhost", "127.0.0.1" }, new Certificate(pfx).GetAlternativeNames());
    }

    [Fact]
    public void CertinfoPrintsTheCertificateOfAPfx()
    {
        string file = CertGen("ec", "-a", "NistP", "-p", "pw");
        using var cert = X509CertificateLoader.LoadPkcs12FromFile(file + ".pfx", "pw");

        var (code, output) = CliTests.RunMain("certinfo", file + ".pfx; pwd=pw");

        Assert.Equal(0, code);
        Assert.Contains(cert.Thumbprint, output);
        Assert.Contains("ECDsa (256 bits)", output);
        Assert.Contains("Private key:       yes", output);
    }

    [Fact]
    public void TlsinfoListsVersionsAliasesAndSuites()
    {
        var (code, output) = CliTests.RunMain("tlsinfo");

        Assert.Equal(0, code);
        Assert.Contains("TLS12", output);
        Assert.Contains("SECURE", output);
        Assert.Contains("TLS_ECDHE_RSA_WITH_AES_128_GCM_SHA256", output);
    }

    [Fact]
    public void CertgenOverwritesOnlyWithOverwriteTrue()
    {
        string file = CertGen("ec", "-a", "NistP");
        byte[] first = File.ReadAllBytes(file + ".pfx");

        var (_, output) = CliTests.RunMain("certgen", "-f", file, "-s", "CN=other", "-a", "NistP");
        Assert.Contains($"File \"{file}.pfx\" already exists. Use \"--overwrite true\" to overwrite files.", output);
        Assert.Equal(first, File.ReadAllBytes(file + ".pfx"));

        CertGen("ec", "-a", "NistP", "--overwrite", "true");
        Assert.NotEqual(first, File.ReadAllBytes(file + ".pfx"));
    }

    [Theory]
    [InlineData("Invalid subject - missing Common Name (CN).", "-s", "O=Example")]
    [InlineData("Invalid key size - RSA keys only accept the following key sizes", "-k", "1000")]
    [InlineData("Invalid months - must be positive number: 0.", "-m", "0")]
    [InlineData("Ed25519 keys are not supported", "-a", "Ed25519")]
    public void CertgenRefusesWhatItCannotMakeInOneLine(string message, string option, string value)
    {
        var (code, output) = CliTests.RunMain("certgen", "-f", Path.Combine(dir, "bad"), "-s", "CN=x", option, value);

        Assert.Equal(-1, code);
        Assert.Contains(message, output);
        Assert.Single(output.Trim().Split('\n'));
        Assert.Empty(Directory.GetFiles(dir));
    }

    [Theory]
    [InlineData("a.pfx", "a.pfx", null, null)]
    [InlineData(" a.pfx ; pwd=p w ", "a.pfx", null, "p w")]
    [InlineData("a.crt;key=a.key;PWD=x", "a.crt", "a.key", "x")]
    public void FileLocationsParseTheirPathKeyAndPassword(string text, string path, string? key, string? password)
    {
        CertificateLocation location = CertificateLocation.Parse(text);

        Assert.Equal((CertificateLocationKind.File, path, key, password), (location.Kind, location.FilePath, location.KeyPath, location.Password));
    }

    [Fact]
    public void QuotedValuesReadBackWhatQuoteIfNeededWrites()
    {
        string path = @"C:\certs\a;b""c.pfx";
        CertificateLocation location = CertificateLocation.Parse(ProgramSettings.QuoteIfNeeded(path) + "; pwd=" + ProgramSettings.QuoteIfNeeded("p;w"));

        Assert.Equal((path, "p;w"), (location.FilePath, location.Password));
    }

    [Theory]
    [InlineData("cert:/CurrentUser/My/localhost", true, CertificateStoreLocation.CurrentUser, "localhost")]
    [InlineData("CERT:/localmachine/my/CN=a/b, O=c", true, CertificateStoreLocation.LocalMachine, "CN=a/b, O=c")]
    [InlineData("cert:/Nowhere/My/x", false, default(CertificateStoreLocation), null)]
    [InlineData("cert:/CurrentUser/Root/x", false, default(CertificateStoreLocation), null)]
    [InlineData("a.pfx; \"pwd\"", false, default(CertificateStoreLocation), null)]
    [InlineData("a.pfx; color=red", false, default(CertificateStoreLocation), null)]
    [InlineData("\"a.pfx", false, default(CertificateStoreLocation), null)]
    public void StoreLocationsAndSyntaxErrors(string text, bool valid, CertificateStoreLocation store, string? identifier)
    {
        Assert.Equal(valid, CertificateLocation.TryParse(text, out CertificateLocation location));
        if (valid)
            Assert.Equal((CertificateLocationKind.Store, store, identifier), (location.Kind, location.StoreLocation, location.Identifier));
        else
            Assert.Throws<CertificateLoadException>(() => CertificateLocation.Parse(text));
    }

    [Fact]
    public void LoaderErrorsTellTheirCause()
    {
        string file = CertGen("ec", "-a", "NistP", "-p", "pw");
        File.WriteAllText(Path.Combine(dir, "plain.key"), "-----BEGIN PRIVATE KEY-----\nAAAA\n-----END PRIVATE KEY-----\n");

        CertificateLoadError Code(string location, bool requireKey = true) =>
            Assert.Throws<CertificateLoadException>(() => CertificateLoader.Default.Load(location, new CertificateLoadOptions { RequirePrivateKey = requireKey })).ErrorCode;

        Assert.Equal(CertificateLoadError.CertificateNotFound, Code(Path.Combine(dir, "missing.pfx")));
        Assert.Equal(CertificateLoadError.InvalidPassword, Code(file + ".pfx; pwd=wrong"));
        Assert.Equal(CertificateLoadError.InvalidPassword, Code(file + ".crt; key=" + file + ".key; pwd=wrong"));
        Assert.Equal(CertificateLoadError.KeyNotFound, Code(file + ".crt; key=" + Path.Combine(dir, "missing.key")));
        Assert.Equal(CertificateLoadError.KeyNotFound, Code(file + ".crt; key=" + Path.Combine(dir, "plain.key")));
        // a key of another certificate, decrypted with its right password, is no password error
        Assert.Equal(CertificateLoadError.KeyNotFound, Code(file + ".crt; key=" + CertGen("other", "-a", "NistP", "-p", "pw") + ".key; pwd=pw"));
        File.WriteAllText(Path.Combine(dir, "empty.crt"), "");
        Assert.Equal(CertificateLoadError.CertificateNotFound, Code(Path.Combine(dir, "empty.crt"), requireKey: false));
        Assert.Equal(CertificateLoadError.CertificateNotFound, Code(file + ".key", requireKey: false));
        Assert.Equal(CertificateLoadError.NoPrivateKey, Code(file + ".crt"));
        using CertificateChain withoutKey = Load(file + ".crt", requireKey: false);
        Assert.False(withoutKey.LeafCertificate!.HasPrivateKey());
        using CertificateChain withKey = Load(file + ".crt; key=" + file + ".key; pwd=pw");
        Assert.True(withKey.LeafCertificate!.HasPrivateKey());
    }

    [Theory]
    [InlineData(TlsVersions.Tls12, true)]
    [InlineData(TlsVersions.Tls12 | TlsVersions.Tls13, false)]
    public void TunnelSelectorRejectsAKeyThatCannotSignForTls13(TlsVersions versions, bool accepted)
    {
        // a 512-bit RSA key signs with PKCS #1 but is too small for the PSS signatures of TLS 1.3
        string file = CertGen("small", "-k", "512");
        var tunnel = new TlsProxyConfiguration.Tunnel { Certificate = file + ".pfx" };
        tunnel.In.Address = "127.0.0.1";
        tunnel.In.PortValue = 1;
        tunnel.In.Protocol = Protocol.TLS;
        tunnel.In.TlsVersionsValue = versions;
        tunnel.Out.Address = "127.0.0.1";
        tunnel.Out.PortValue = 1;

        var definitions = TunnelDefinitionHelper.CreateInboundDefinitions(tunnel, 0, loadCertificates: true);

        Assert.Equal(accepted, definitions.Count == 1);
        if (accepted)
            Assert.NotNull(definitions[0].ServerCertificate.Chain.LeafCertificate);
    }
}
