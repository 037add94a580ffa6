using Rebex.Net;
using Rebex.TlsProxy;
using Rebex.TlsProxy.Configuration.Model;

namespace tzguv;

/// <summary>
/// CLI verb handler that lists the TLS versions and cipher suites tunnels can be configured with.
/// </summary>
internal class TlsInfoVerbHandler
{
    private static readonly string[] CipherSuiteAliases = { "DEFAULT", "ALL", "COMMON", "SECURE", "FAST", "WEAK", "VULNERABLE" };

    public void Show()
    {
        TlsVersions versions = Enum.GetValues<TlsVersions>().Aggregate(TlsVersions.None, (all, version) => all | version);
        Console.WriteLine("TLS versions:");
        Console.WriteLine("  " + ProtocolExtensions.TlsVersionsToString(versions, ", "));

        // each alias is checked by the configuration's own parser
        Console.WriteLine("Cipher suite aliases:");
        Console.WriteLine("  " + string.Join(", ", CipherSuiteAliases.Where(alias => ProtocolExtensions.ParseCipherSuites(alias) != 0)));

        Console.WriteLine("Cipher suites:");
        foreach (TlsCipherSuite suite in Enum.GetValues<TlsCipherSuite>().Where(suite => suite != TlsCipherSuite.None))
            Console.WriteLine("  TLS_" + suite);
    }
}
