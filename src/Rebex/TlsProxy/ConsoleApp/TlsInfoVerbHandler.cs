using Rebex.Net;
using Rebex.TlsProxy;
using Rebex.TlsProxy.Configuration.Model;

namespace Rebex.TlsProxy.ConsoleApp;

/// <summary>
/// CLI verb handler that lists the TLS versions and cipher suites tunnels can be configured with.
/// </summary>
internal class TlsInfoVerbHandler
{
    public void Show()
    {
        TlsVersions versions = Enum.GetValues<TlsVersions>().Aggregate(TlsVersions.None, (all, version) => all | version);
        Console.WriteLine("TLS versions:");
        Console.WriteLine("  " + ProtocolExtensions.TlsVersionsToString(versions, ", "));

        Console.WriteLine("Cipher suite aliases:");
        Console.WriteLine("  " + string.Join(", ", ProtocolExtensions.CipherSuiteAliases));

        Console.WriteLine("Cipher suites:");
        foreach (TlsCipherSuite suite in Enum.GetValues<TlsCipherSuite>().Where(suite => suite != TlsCipherSuite.None))
            Console.WriteLine("  TLS_" + suite);
    }
}
