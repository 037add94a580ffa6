using Rebex.CmdParse;
using Rebex.Security.Cryptography;
using TlsProxyHost;

namespace Rebex.TlsProxy.ConsoleApp.Cli;

/// <summary>
/// Generates a self-signed TLS server certificate into &lt;file&gt;.pfx, &lt;file&gt;.crt and &lt;file&gt;.key.
/// </summary>
[Verb("certgen")]
public class CertGenCliOptions : Rebex.TlsProxy.Cli.VerbOptionsBase
{
    public override string ManPageFileName => "TlsProxy-certgen";

    [Option('f', "file", Required = true)]
    public string FileName { get; set; } = null!;

    [Option('s', "subject", Required = true)]
    public string Subject { get; set; } = null!;

    [Option('a', "key-algorithm", Required = false)]
    public KeyAlgorithmType KeyAlgorithm { get; set; } = KeyAlgorithmType.Rsa;

    /// <summary>
    /// Zero picks the algorithm's default size.
    /// </summary>
    [Option('k', "key-size", Required = false)]
    public int KeySize { get; set; }

    [Option("hash", Required = false)]
    public HashingAlgorithmId Hash { get; set; } = HashingAlgorithmId.None;

    [Option('m', "months", Required = false)]
    public int Months { get; set; } = 12;

    /// <summary>
    /// Comma-separated host names or IP addresses; when absent, the subject's common name is used.
    /// </summary>
    [Option("alt-names", Required = false)]
    public string? AlternativeHostnames { get; set; }

    [Option('p', "password", Required = false)]
    public string? Password { get; set; }

    public PrivateKeyFormat KeyFormat { get; set; } = PrivateKeyFormat.Pkcs8;

    [Option("overwrite", Required = false)]
    [RegexValidation("^(true|false)$", ErrorMessageResourceName = AllowedBool)]
    public string? OverwriteValue { get; set; }

    public bool Overwrite { get; set; }

    protected override void InitializeValues()
    {
        if (!string.IsNullOrEmpty(OverwriteValue))
            Overwrite = bool.Parse(OverwriteValue);
    }
}
