using System.Net;
using egurq;
using FluentValidation;
using Rebex.Security.Certificates;
using static Serilog.Log;
using Rebex.Net;
using Rebex.Security.Cryptography;
using Rebex.TlsProxy.Config;
using Rebex.TlsProxy.ConsoleApp.Cli;
using Rebex.TlsProxy.Core;
using Serilog;

namespace Rebex.TlsProxy.ConsoleApp;

/// <summary>
/// Converts configured tunnel definitions into tunnel entries, one per resolved listen address, and
/// groups those entries into listeners by local endpoint.
/// </summary>
public static class TunnelConversion
{
    private const TlsVersion Tls13 = (TlsVersion)16;
    private const KeySetOptions Tls13KeySetOption = KeySetOptions.AlwaysCng;
    private const KeyAlgorithm RsaAlgorithm = KeyAlgorithm.RSA;
    private const SignaturePaddingScheme Tls13RsaPadding = SignaturePaddingScheme.Pss;

    private static readonly rdzkd enabledKeys = new rdzkd(true);
    private static readonly rdzkd disabledKeys = new rdzkd(false);
    
  private static rdzkd SelectKeys(bool? enabled)
	{
		// A null setting counts as enabled, so only an explicit false selects the disabled key
		// set.
		return (!enabled.GetValueOrDefault(true)) ? disabledKeys : enabledKeys;
	}

    public static IEnumerable<stzyr> GetListeners(List<ftvtu> tunnels, bool useKeys = true)
    {
        return GroupByEndpoint(tunnels, useKeys).Values;
    }
    
    /// <summary>
    /// Tunnels that share an endpoint go to one listener, and the first tunnel for an endpoint
    /// creates it. A tunnel that fails validation is logged and skipped, and the rest are still
    /// grouped.
    /// </summary>
    public static Dictionary<IPEndPoint, stzyr> GroupByEndpoint(List<ftvtu> tunnels, bool useKeys = true)
    {
        Dictionary<IPEndPoint, stzyr> listeners = new Dictionary<IPEndPoint, stzyr>();
        foreach (ftvtu tunnel in tunnels)
        {
            try
            {
                if (listeners.TryGetValue(tunnel.dmvtf, out var listener))
                {
                    listener.kkeio(tunnel);
                }
                else
                {
                    Dictionary<IPEndPoint, stzyr> target = listeners;
                    IPEndPoint endpoint = tunnel.dmvtf;
                    // The listener is filled before it is added to the map, so a validation
                    // failure here leaves no half-built listener under the endpoint.
                    stzyr created = new stzyr(tunnel.dmvtf, SelectKeys(useKeys));
                    created.kkeio(tunnel);
                    target.Add(endpoint, created);
                }
            }
            catch (ValidationException ex)
            {
                Error(string.Format("Invalid tunnel definition {0}: {1}.", tunnel, ex.Message));
            }
        }
        return listeners;
    }

    public static List<ftvtu> ConvertTunnel(TlsProxyConfiguration.Tunnel tunnel, int index, bool loadCertificates, bool? useKeys)
    {
        return ConvertTunnelsFrom(new TlsProxyConfiguration.Tunnel[1] { tunnel }, index, loadCertificates, useKeys);
    }

    public static List<ftvtu> ConvertTunnels(TlsProxyConfiguration.Tunnel[] tunnels, bool loadCertificates, bool? useKeys)
    {
        return ConvertTunnelsFrom(tunnels, 0, loadCertificates, useKeys);
    }

    /// <summary>
    /// The firstIndex offset keeps the labels numbered by the tunnel's place in the whole
    /// configuration when only one tunnel is converted. A failing tunnel is logged and dropped
    /// without stopping the loop.
    /// </summary>
    private static List<ftvtu> ConvertTunnelsFrom(TlsProxyConfiguration.Tunnel[] tunnels, int firstIndex, bool loadCertificates, bool? useKeys)
    {
        rdzkd keys = SelectKeys(useKeys);
        List<ftvtu> result = new List<ftvtu>();
        for (int k = 0; k < tunnels.Length; k++)
        {
            TlsProxyConfiguration.Tunnel tunnel = tunnels[k];
            int number = firstIndex + k;
            // The label reads "#3" when the name is empty and "#3 'web'" when the name is set.
            string label = (string.IsNullOrEmpty(tunnel.Name) ? $"#{number}" : $"#{number} '{tunnel.Name}'");
            try
            {
                AddTunnel(tunnel, label, result, loadCertificates, keys, useKeys.HasValue);
            }
            catch (ValidationException ex)
            {
                Error(string.Format("Invalid tunnel definition {0}: {1}.", label, ex.Message));
            }
        }
        return result;
    }

    private static IEnumerable<IPAddress> ResolveListenAddresses(string address)
    {
        // An empty address listens on both IPv4 and IPv6 wildcards, so one tunnel yields two
        // entries.
        if (string.IsNullOrWhiteSpace(address))
        {
            yield return IPAddress.Any;
            yield return IPAddress.IPv6Any;
        }
        else if (string.Equals(address, "localhost", StringComparison.OrdinalIgnoreCase))
        {
            yield return IPAddress.Loopback;
            yield return IPAddress.IPv6Loopback;
        }
        else if (IPAddress.TryParse(address, out var iPAddress))
        {
            yield return iPAddress;
        }
        else
        {
            // A host name other than localhost is not resolved through DNS and is rejected here.
            mjyjt.jleef("Not a valid IP address (" + address + ")");
        }
    }

    private static void AddTunnel(TlsProxyConfiguration.Tunnel tunnel, string label, List<ftvtu> result, bool loadCertificates, rdzkd keys, bool reportDeprecated)
    {
        // Deprecation warnings are only logged when the caller gave an explicit keys preference.
        if (reportDeprecated)
        {
            if (!string.IsNullOrEmpty(tunnel.CertificatePath))
            {
                Log.Error("The {key} is deprecated. Use {cert} instead (run '{help:l}' for syntax details).", keys.rhgrb("CertificatePath"), keys.rhgrb("Certificate"), lhnpq.yrpsq(typeof(CertInfoCliOptions)) + " -?");
            }
            if (!string.IsNullOrEmpty(tunnel.CertificateKeyPath))
            {
                Log.Error("The {key} is deprecated. Use {cert} instead (run '{help:l}' for syntax details).", keys.rhgrb("CertificateKeyPath"), keys.rhgrb("Certificate"), lhnpq.yrpsq(typeof(CertInfoCliOptions)) + " -?");
            }
            if (!string.IsNullOrEmpty(tunnel.CertificatePassword))
            {
                Log.Error("The {key} is deprecated. Use {cert} instead (run '{help:l}' for syntax details).", keys.rhgrb("CertificatePassword"), keys.rhgrb("Certificate"), lhnpq.yrpsq(typeof(CertInfoCliOptions)) + " -?");
            }
            wbeci.eekiy(tunnel, keys);
        }
        agtgr serverCertificate = null;
        agtgr clientCertificate = null;
        if (loadCertificates)
        {
            serverCertificate = LoadServerCertificate(tunnel, keys);
            // Only inbound TLS protocols need a server certificate. Plain inbound tunnels skip
            // this check even when certificates are loaded.
            if (uimjt.akmrd(tunnel.In.Protocol))
            {
                if (serverCertificate == null || serverCertificate.iglew == null)
                {
                    mjyjt.jleef("No suitable certificate found - certificate is required for inbound connections using TLS");
                }
                ValidationResult validationResult = ndlfh.aqcrx(serverCertificate.iglew);
                if (!validationResult.Valid)
                {
                    // An invalid certificate only produces a warning, and the tunnel is still
                    // created.
                    Warning($"Tunnel definition {label} specified invalid certificate ({validationResult.Status}).");
                }
            }
            if (!string.IsNullOrEmpty(tunnel.OutClientCertificate))
            {
                try
                {
                    rapbn clientOptions = new rapbn();
                    // The key set flag follows the outbound TLS 1.3 setting, mirroring how the
                    // server options are built.
                    if ((tunnel.Out.TlsVersions & Tls13) == Tls13)
                    {
                        clientOptions.sktkb |= Tls13KeySetOption;
                    }
                    else
                    {
                        clientOptions.sktkb &= ~Tls13KeySetOption;
                    }
                    clientCertificate = zcrfw.ibknl.ccmis(tunnel.OutClientCertificate, clientOptions);
                }
                catch (mvjqr ex)
                {
                    string clientLocation = tunnel.OutClientCertificate;
                    // Only the part before the first ';' is logged, so options after the
                    // separator, such as a password, stay out of the message.
                    int separator = clientLocation.IndexOf(';');
                    if (separator >= 0)
                    {
                        clientLocation = clientLocation.Substring(0, separator) + "; ...";
                    }
                    mjyjt.jleef($"{ex.Message.TrimEnd('.')} ({keys.rhgrb("OutClientCertificate")}: {clientLocation})");
                }
            }
        }
        // Each resolved address adds its own tunnel entry, and all of them share the same
        // certificate objects.
        IEnumerator<IPAddress> e = ResolveListenAddresses(tunnel.In.Address).GetEnumerator();
        try
        {
            while (e.MoveNext())
            {
                IPAddress address = e.Current;
                result.Add(CreateTunnel(tunnel, label, address, serverCertificate, clientCertificate));
            }
        }
        finally
        {
            if (e != null)
            {
                e.Dispose();
            }
        }
    }

    private static ftvtu CreateTunnel(TlsProxyConfiguration.Tunnel tunnel, string label, IPAddress address, agtgr serverCertificate, agtgr clientCertificate)
    {
        return new ftvtu(tunnel, label, tunnel.Name ?? "", address, tunnel.Out.Address, serverCertificate, clientCertificate);
    }

    private static agtgr LoadServerCertificate(TlsProxyConfiguration.Tunnel tunnel, rdzkd keys)
    {
        chxip location = default(chxip);
        List<hkoko> intermediates = new List<hkoko>();
        // A missing intermediate list counts as empty. An intermediate that fails to load ends
        // conversion for the whole tunnel.
        string[] array = tunnel.IntermediateCertificates ?? Array.Empty<string>();
        foreach (string text in array)
        {
            try
            {
                chxip intermediateLocation = chxip.thwil(text);
                wfsmc chain = intermediateLocation.risss(new rapbn
                {
                    yhbjf = false
                });
                intermediates.Add(chain.qajkk);
            }
            catch (mvjqr ex)
            {
                mjyjt.jleef("Could not load intermediate certificate '" + text + "': " + ex.Message.TrimEnd('.'));
            }
        }
        // The TLS 1.3 flag is only set when every bit of the TLS 1.3 value is present in the
        // inbound versions.
        bool tls13 = (tunnel.In.TlsVersions & Tls13) == Tls13;
        rapbn options = new rapbn
        {
            knpzn = CreateCertificateSelector(intermediates, tls13, DescribeCertificateSetting(tunnel, keys))
        };
        if (tls13)
        {
            options.sktkb |= Tls13KeySetOption;
        }
        else
        {
            options.sktkb &= ~Tls13KeySetOption;
        }
        if (!string.IsNullOrEmpty(tunnel.Certificate))
        {
            try
            {
                agtgr certificate = zcrfw.ibknl.ccmis(tunnel.Certificate, options);
                certificate.tyqbx = OnCertificateReloaded;
                return certificate;
            }
            catch (mvjqr ex3)
            {
                // For a store location, or for a rooted file path, the error is final. Other
                // values fall through to the older store lookup by name.
                if (chxip.vrzmw(tunnel.Certificate, out location))
                {
                    if (location.hvgxh == eybze.Store || Path.IsPathRooted(location.eutmg))
                    {
                        if (ex3.twdpl == xarov.CertNotFoundOrNoAccess)
                        {
                            mjyjt.jleef("No suitable certificate found " + DescribeCertificateSetting(tunnel, keys));
                        }
                        mjyjt.jleef(ex3.Message.TrimEnd('.') + " " + DescribeCertificateSetting(tunnel, keys));
                    }
                }
                Serilog.Log.Warning("No suitable certificate found " + DescribeCertificateSetting(tunnel, keys) + ", trying to locate certificate using deprecated logic.");
            }
            try
            {
                // The fallback searches the store by name and rebuilds a
                // cert:/<location>/My/<name> location from the result.
                chxip storeLocation = FindCertificateInStore(tunnel.Certificate);
                if (storeLocation == null)
                {
                    mjyjt.jleef("No suitable certificate found " + DescribeCertificateSetting(tunnel, keys));
                }
                agtgr certificate2 = zcrfw.ibknl.pwamu(storeLocation, options);
                certificate2.tyqbx = OnCertificateReloaded;
                return certificate2;
            }
            catch (mvjqr ex4)
            {
                if (ex4.twdpl == xarov.CertNotFoundOrNoAccess)
                {
                    mjyjt.jleef("No suitable certificate found " + DescribeCertificateSetting(tunnel, keys));
                }
                mjyjt.jleef(ex4.Message.TrimEnd('.') + " " + DescribeCertificateSetting(tunnel, keys));
            }
        }
        // This path is only reached when Certificate is empty, because every Certificate branch
        // either returns or throws.
        if (!string.IsNullOrEmpty(tunnel.CertificatePath))
        {
            string text2 = wdfls.feedz(tunnel.CertificatePath);
            if (!string.IsNullOrEmpty(tunnel.CertificateKeyPath))
            {
                text2 = text2 + "; key=" + wdfls.feedz(tunnel.CertificateKeyPath);
            }
            if (!string.IsNullOrEmpty(tunnel.CertificatePassword))
            {
                text2 = text2 + "; pwd=" + wdfls.feedz(tunnel.CertificatePassword);
            }
            try
            {
                agtgr certificate3 = zcrfw.ibknl.ccmis(text2, options);
                certificate3.tyqbx = OnCertificateReloaded;
                return certificate3;
            }
            catch (mvjqr ex5)
            {
                // Each error code gets its own message. The last call catches any code not handled
                // above.
                if (ex5.twdpl == xarov.KeyNotFound)
                {
                    mjyjt.jleef("The specified certificate has no associated private key, which is required for Server Authentication '" + tunnel.CertificatePath + "'");
                }
                if (ex5.twdpl == xarov.FailedToLoadSpecifiedKey || ex5.twdpl == xarov.InvalidPassword)
                {
                    mjyjt.jleef(ex5.Message.TrimEnd('.') + " '" + tunnel.CertificateKeyPath + "'");
                }
                if (ex5.twdpl == xarov.CertNotFoundOrNoAccess)
                {
                    mjyjt.jleef("No suitable certificate found '" + tunnel.CertificatePath + "'");
                }
                mjyjt.jleef(ex5.Message.TrimEnd('.') + " '" + tunnel.CertificatePath + "'");
            }
        }
        // A null result means no certificate was configured. Callers that need TLS treat null as
        // an error.
        return null;
    }

    private static string DescribeCertificateSetting(TlsProxyConfiguration.Tunnel tunnel, rdzkd keys)
    {
        if (string.IsNullOrEmpty(tunnel.Certificate))
        {
            return $"({keys.veeer} '{keys.rhgrb("Certificate")}')";
        }
        int num = tunnel.Certificate.IndexOf(';');
        if (num < 0)
        {
            return $"({keys.veeer} '{keys.rhgrb("Certificate")}', value: '{tunnel.Certificate}')";
        }
        // As with the client certificate, only the part before ';' is shown, so options after it
        // are not logged.
        return $"({keys.veeer} '{keys.rhgrb("Certificate")}', value: '{tunnel.Certificate.Substring(0, num)}; ...')";
    }

    private static void OnCertificateReloaded(hpwle e)
    {
        // The reload event is forwarded first, and then the new thumbprint is logged.
        gtjvz.sveoy(e.lqblj);
        Information("Certificate '{location:l}' reloaded. Using new certificate {thumb:l}: {cert:l}.", e.melkv.numgc.ltmlv, e.qgsek.qajkk.vletb, e.qgsek.qajkk.ltuky());
    }

    /// <summary>
    /// The selector rejects any certificate whose key cannot sign a one-byte test block, so an
    /// unusable key is caught during selection and not during a handshake.
    /// </summary>
    private static yeerb CreateCertificateSelector(List<hkoko> intermediates, bool tls13, string description)
    {
        return (chxip location, IList<wfsmc> candidates) => 
        {
            wfsmc chain = chxip.fojrx(location, candidates);
            if (chain == null || chain.qajkk == null)
            {
                return chain;
            }
            try
            {
                abbok signOptions = new abbok();
                // RSA keys under TLS 1.3 are tested with the padding scheme that TLS 1.3 uses.
                if (tls13 && chain.qajkk.pdkhh == RsaAlgorithm)
                {
                    signOptions.vyhll = Tls13RsaPadding;
                }
                chain.qajkk.rgyoa(TestData, signOptions);
            }
            catch (Exception ex)
            {
                Warning("Certificate {location:l} not usable: {err:l}", description, ex.Message);
                // A rejected chain is disposed here because the caller only receives null.
                chain.Dispose();
                return null;
            }
            if (intermediates.Count == 0)
            {
                return chain;
            }
            // With intermediates configured, a new chain is built from the leaf followed by those
            // intermediates, in list order. Any intermediates in the chain that was found are
            // dropped.
            wfsmc extendedChain = new wfsmc();
            extendedChain.ahqrd(chain.qajkk);
            foreach (hkoko item in intermediates)
            {
                extendedChain.ahqrd(item);
            }
            return extendedChain;
        };
    }

    private static readonly byte[] TestData = new byte[1];

    private static chxip FindCertificateInStore(string name)
    {
        using dnmpe store = new dnmpe();
        var found = sbiyf.xypyq(store, name);
        var certificate = found.Item1;
        var storeLocation = found.Item2;
        if (certificate == null)
        {
            return null;
        }
        // Only the location is returned, so the certificate found during the search is disposed
        // here.
        certificate.Dispose();
        return chxip.thwil($"cert:/{storeLocation}/My/{name}");
    }
}
