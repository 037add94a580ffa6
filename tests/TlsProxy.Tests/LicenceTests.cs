/*
 * Tests licence loading and issuing with a throw-away RSA key created for each test instance.
 * KeyFile writes its private half as master.pem in a temporary folder, and PublicKey hands its
 * public half to LicenseData.Parse. The tests cover 'run' stopping at the licence check, the
 * '--license' and '__issue' options, signature checks on parsing, the choice of edition by product
 * name, and the expiry rules of the trial and pro editions. Dispose frees the key and deletes the
 * folder.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography;
using System.Text;
using Castle.MicroKernel;
using Rebex.Licensing;
using Rebex.TlsProxy;
using Rebex.TlsProxy.ConsoleApp;
using Rebex.TlsProxy.ConsoleApp.Cli;
using Rebex.TlsProxy.Licensing;
using Xunit;

namespace TlsProxy.Tests;

/// <summary>Licence check, '--license' and '__issue'; the keys are throw-away ones made in a temporary folder.</summary>
[Collection("Console")]
public class LicenceTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("tlsproxy-licence-").FullName;
    private readonly RSA key = RSA.Create(2048);

    public void Dispose()
    {
        key.Dispose();
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// The public key as SubjectPublicKeyInfo PEM text in ASCII bytes, the form LicenseData.Parse
    /// takes for checking signatures.
    /// </summary>
    private byte[] PublicKey => Encoding.ASCII.GetBytes(key.ExportSubjectPublicKeyInfoPem());

    /// <summary>
    /// Writes the private key as PKCS#8 PEM on each call, overwriting master.pem, and returns its
    /// path.
    /// </summary>
    private string KeyFile()
    {
        var path = Path.Combine(dir, "master.pem");
        File.WriteAllText(path, key.ExportPkcs8PrivateKeyPem());
        return path;
    }

    [Theory]
    [InlineData(null, "License file not found in any probing location.")]
    [InlineData(ProgramSettings.TrialLicenseFileName, "Master key not found.")]
    public void RunStopsAtTheLicenceCheck(string? file, string error)
    {
        // A null file means no licence file exists. Otherwise a licence signed with this test's
        // key is written under the trial file name, so the check finds a file and stops at the
        // next step.
        var path = file == null ? null : Path.Combine(ProgramSettings.BaseDirectory, file);
        if (path != null)
            File.WriteAllText(path, FreeLicense.Create(new Version(1, 0)).Issue(KeyFile()));
        try
        {
            // Runs the 'run' verb on an empty kernel; the licence check must throw before anything
            // else happens.
            var ex = Assert.ThrowsAny<Exception>(() => new ConsoleAppVerbHandler(new DefaultKernel()).HandleVerb(new RunCliOptions()));
            Assert.Equal(error, ex.Message);
            Assert.True(ex.UpdateIsReported(true)); // logged as one line, Main adds nothing
        }
        finally
        {
            if (path != null)
                File.Delete(path);
        }
    }

    [Fact]
    public void LicenseOptionReportsTheMissingFile()
    {
        // RunMain returns the exit code together with everything written to the console.
        var (code, output) = CliTests.RunMain("--license");
        Assert.Equal(-1, code);
        Assert.Contains("License file not found in any probing location.", output);
        // The failure is reported as a single line of output.
        Assert.Single(output.Trim().Split('\n'));
    }

    [Fact]
    public void IssueFreeWritesALicenceThatParsesBack()
    {
        var output = Path.Combine(dir, "license-free.key");
        // The "1.2" given to --version becomes Version(1, 2) in the issued licence.
        var (code, _) = CliTests.RunMain("__issue", "free", "--key", KeyFile(), "--output", output, "--version", "1.2");
        Assert.Equal(0, code);

        var text = File.ReadAllText(output);
        // Parsing with the matching public key yields a FreeLicense.
        var license = Assert.IsType<FreeLicense>(LicenseData.Parse(text, PublicKey));
        Assert.Equal(new Version(1, 2), license.Version);
        // The issued text includes the licence's ToString form.
        Assert.Contains(license.ToString(), text);
    }

    /// <summary>
    /// Each row fails in its own way: a key file that does not exist, a file that holds no key, and
    /// a valid key with zero machines.
    /// </summary>
    [Theory]
    [InlineData("missing.pem", "1")]
    [InlineData("junk", "1")]
    [InlineData("master.pem", "0")]
    public void IssueWithBadKeyOrMachineCountFailsWithOneLine(string keyFile, string machines)
    {
        // Called only for its side effect, so master.pem exists for the row that needs a valid
        // key.
        KeyFile();
        File.WriteAllText(Path.Combine(dir, "junk"), "no key");
        var output = Path.Combine(dir, "license.key");
        var (code, text) = CliTests.RunMain("__issue", "pro", "--key", Path.Combine(dir, keyFile), "--output", output, "--version", "1.0",
            "--company", "Firm", "--email", "a@b.c", "--machines", machines);
        Assert.Equal(-1, code);
        Assert.Single(text.Trim().Split('\n'));
        // A failed issue writes no output file.
        Assert.False(File.Exists(output));
    }

    [Fact]
    public void ParseRefusesAChangedCharacterAndAnotherKey()
    {
        var text = ProLicense.Create(new Version(1, 0), "Firm", "a@b.c", 5, DateTime.Today.AddYears(1)).Issue(Encoding.ASCII.GetBytes(key.ExportPkcs8PrivateKeyPem()));
        Assert.IsType<ProLicense>(LicenseData.Parse(text, PublicKey));

        // Changing one character of the signed content makes parsing throw.
        Assert.Throws<InvalidOperationException>(() => LicenseData.Parse(text.Replace("\"MachineCount\": 5", "\"MachineCount\": 6"), PublicKey));
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // A public key of another algorithm cannot verify the signature, so parsing throws too.
        Assert.Throws<InvalidOperationException>(() => LicenseData.Parse(text, Encoding.ASCII.GetBytes(other.ExportSubjectPublicKeyInfoPem())));
    }

    [Theory]
    [InlineData("Rebex TLS Proxy Pro Edition", typeof(ProLicense), null)]
    [InlineData("Rebex TLS Proxy Trial Edition", typeof(TrialLicense), null)]
    [InlineData("Rebex Other Product", null, "This is a license for Rebex Other Product, which is not valid for this product.")]
    public void ParsePicksTheEditionByProductName(string product, Type? type, string? error)
    {
        var issued = DateTime.Now.AddDays(-1);
        // Serializes a bare object with no EndOfSupport field, so parsing has to choose the
        // edition and fill in defaults from the fields given.
        var text = new LicenseIssuer(Encoding.ASCII.GetBytes(key.ExportPkcs8PrivateKeyPem()), new LicenseIssuerOptions(), null)
            .Serialize(new { Issued = issued, Product = product, Version = "1.0" }, "comment");
        if (type == null)
        {
            var ex = Assert.Throws<InvalidOperationException>(() => LicenseData.Parse(text, PublicKey));
            // Parse wraps the rejection, so the reason about the product name is carried by the
            // inner exception.
            Assert.Equal(error, ex.InnerException!.Message);
            return;
        }
        var license = LicenseData.Parse(text, PublicKey);
        Assert.IsType(type, license);
        // a pro licence without end of support gets one year from its issue date
        if (license is ProLicense pro)
            Assert.Equal(issued.AddYears(1).Date, pro.EndOfSupport);
    }

    /// <summary>
    /// A trial that ends today still passes the check, and one that ended yesterday fails it.
    /// </summary>
    [Theory]
    [InlineData(0, true)]
    [InlineData(-1, false)]
    public void TrialExpiresAfterItsLastDay(int validUntilDays, bool valid)
    {
        var trial = TrialLicense.Create(new Version(1, 0), DateTime.Today.AddDays(validUntilDays));
        // The check runs against the current time and version 1.0.
        var check = () => trial.Check(new LicenseCheckContext(DateTime.Now, new Version(1, 0)));
        if (valid) check(); else Assert.Throws<ValidationException>(check);
    }

    /// <summary>
    /// Row one checks before end of support and passes. Row two checks the day after end of support
    /// and fails as not applicable. Row three is in date but requires minimal version 2.0, above
    /// the licence's 1.0, and fails with a different message.
    /// </summary>
    [Theory]
    [InlineData("2030-01-01", "2029-12-31", null)]
    [InlineData("2030-01-01", "2030-01-02", "The license is not applicable for this application version.")]
    [InlineData("2030-01-01", "2029-12-31", "This license is no longer valid for this version of the product.", "2.0")]
    public void ProCheckHonoursEndOfSupportAndVersion(string endOfSupport, string now, string? error, string minimalVersion = "1.0")
    {
        var pro = ProLicense.Create(new Version(1, 0), "Firm", "a@b.c", 1, DateTime.Parse(endOfSupport));
        var check = () => pro.Check(new LicenseCheckContext(DateTime.Parse(now), Version.Parse(minimalVersion)));
        if (error == null) check(); else Assert.Equal(error, Assert.Throws<ValidationException>(check).Message);
    }
}
