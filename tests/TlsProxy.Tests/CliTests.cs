using System.Reflection;
using Rebex.TlsProxy.Cli;
using Rebex.TlsProxy.ConsoleApp;
using Rebex.TlsProxy.ConsoleApp.Cli;
using Rebex.TlsProxy;
using Xunit;

namespace TlsProxy.Tests;

/// <summary>Tests that redirect the console or set the static Serilog logger; they run alone.</summary>
[CollectionDefinition("Console", DisableParallelization = true)]
public class ConsoleCollection
{
}

[Collection("Console")]
public class CliTests
{
    private static readonly MethodInfo MainMethod = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;

    /// <summary>Runs the program's Main and returns its exit code and everything it wrote to the console.</summary>
    internal static (int Code, string Output) RunMain(params string[] args)
    {
        var output = Capture(() => MainMethod.Invoke(null, [args]), out var code);
        return ((int)code!, output);
    }

    private static string Capture(Func<object?> action, out object? result)
    {
        var writer = new StringWriter();
        var (stdout, stderr) = (Console.Out, Console.Error);
        Console.SetOut(writer);
        Console.SetError(writer);
        try
        {
            result = action();
        }
        finally
        {
            Console.SetOut(stdout);
            Console.SetError(stderr);
        }
        return writer.ToString();
    }

    private static VerbOptionsBase Parse(params string[] args) =>
        CliParser.Parse<VerbOptionsBase>(ConsoleAppVerbHandler.SupportedVerbTypes, args);

    [Fact]
    public void TwoWordVerbWithOptionsParsesIntoItsClass()
    {
        var add = Assert.IsType<TunnelAddCliOptions>(Parse("tunnel", "add", "-i", ":8080", "--out", "example.org:80", "--in-protocol", "TLS", "-n", "web"));
        Assert.Equal((":8080", "example.org:80", "TLS", "web"), (add.InEndpoint, add.OutEndpoint, add.InProtocol, add.Name));

        var pro = Assert.IsType<IssueProCliOptions>(Parse("__issue", "pro", "--key", "k.pem", "--output", "l.key", "--version", "1.2",
            "--company", "Firm", "--email", "a@b.c", "--machines", "3", "--endOfSupport", "2030-01-31"));
        Assert.Equal((new Version(1, 2), 3, new DateTime(2030, 1, 31)), (pro.Version, pro.Machines, pro.EndOfSupport!.Value));
    }

    [Fact]
    public void BadValueLogsErrorsAndUsageAndExitsWithMinusOne()
    {
        var (code, output) = RunMain("tunnel", "add", "-i", "8080", "-o", "x");
        Assert.Equal(-1, code);
        Assert.Contains("Value of option --in is invalid (format is :port or localhost:port or IPaddress:port).", output);
        Assert.Contains("Value of option --out is invalid (format is hostname:port or IPaddress:port).", output);
        Assert.Contains("Usage: tlsproxy tunnel add -i|--in <in> -o|--out <out> [options]", output);
        Assert.Contains("Execute 'tlsproxy tunnel add --help' or 'tlsproxy tunnel add -?' for help.", output);
    }

    [Fact]
    public void VersionPrintsProductNameAndVersion()
    {
        var (code, output) = RunMain("--version");
        Assert.Equal(0, code);
        Assert.Contains($"{nohxi.ProductName} {nohxi.liyii}", output);
    }

    public static TheoryData<Type> OfferedVerbs() => new(ConsoleAppVerbHandler.SupportedVerbTypes);

    [Theory]
    [MemberData(nameof(OfferedVerbs))]
    public void EveryOfferedVerbHasAHelpPageThatRenders(Type verbType)
    {
        var options = (VerbOptionsBase)Activator.CreateInstance(verbType)!;
        var output = Capture(() => { options.DisplayHelp(); return null; }, out _);
        Assert.DoesNotContain("`", output);
        Assert.DoesNotContain("\n#", "\n" + output);
        // a verb with its own page names its command there
        var expected = options.ManPageFileName == null ? nohxi.ProductName : CliParser.GetCommandString(verbType);
        Assert.Contains(expected, output);
    }

    [Theory]
    [InlineData()]
    [InlineData("--help")]
    public void WithoutVerbOrWithHelpTheDefaultPageIsShown(params string[] args)
    {
        var (code, output) = RunMain(args);
        Assert.Equal(-1, code);
        Assert.Contains("Rebex TLS Proxy\n===============", output.Replace("\r\n", "\n"));
    }

    [Fact]
    public void HelpWinsOverParseErrors()
    {
        var (code, output) = RunMain("run", "--no-such-option", "-?");
        Assert.Equal(-1, code);
        Assert.Contains("tlsproxy run", output);
        Assert.DoesNotContain("Unknown option", output);
    }

    [Theory]
    [InlineData("Required value 'uri' is missing.", "certinfo", "certinfo")]
    [InlineData("Required option --in is missing.", "tunnel add", "tunnel", "add", "-o", "host:1")]
    [InlineData("Unknown option '--foo'.", "run", "run", "--foo")]
    [InlineData("Value of option --version is missing.", "__issue free", "__issue", "free", "--key", "k", "--output", "o", "--version")]
    [InlineData("Value 'abc' of option --version has invalid format.", "__issue free", "__issue", "free", "--key", "k", "--output", "o", "--version", "abc")]
    public void ParseErrorsAreLoggedWithUsage(string error, string command, params string[] args)
    {
        var (code, output) = RunMain(args);
        Assert.Equal(-1, code);
        Assert.Contains(error, output);
        Assert.Single(output.Split('\n'), line => line.Contains("ERROR"));
        Assert.Contains("Usage: tlsproxy " + command, output);
        Assert.Contains($"Execute 'tlsproxy {command} --help'", output);
    }

    [Fact]
    public void OptionsTakeShortOrLongNamesFlagsOrValuesAndPositionals()
    {
        var shortNames = Assert.IsType<TunnelAddCliOptions>(Parse("tunnel", "add", "-i", ":1", "-o", "h:2"));
        var longNames = Assert.IsType<TunnelAddCliOptions>(Parse("tunnel", "add", "--in", ":1", "--out", "h:2"));
        Assert.Equal((shortNames.InEndpoint, shortNames.OutEndpoint), (longNames.InEndpoint, longNames.OutEndpoint));

        // --version is a flag here and a value on __issue
        Assert.True(Assert.IsType<DefaultCliOptions>(Parse("--version")).ShowVersion);
        Assert.Equal(Serilog.Events.LogEventLevel.Debug, Assert.IsType<RunCliOptions>(Parse("run", "--debug")).LogLevel);

        Assert.Equal("cert.pfx", Assert.IsType<CertInfoCliOptions>(Parse("certinfo", "cert.pfx")).Uri);
    }
}
