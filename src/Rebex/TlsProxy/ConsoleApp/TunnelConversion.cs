/*
 * Turns tunnel entries from the proxy configuration into TunnelDef objects and groups them into
 * listeners by inbound endpoint. ConvertTunnels or ConvertTunnel labels each entry, optionally
 * reports deprecated keys and validates it, loads the server and outbound client certificates, and
 * expands the listen address into one TunnelDef per resolved IP address. GroupByEndpoint then
 * collects those definitions into TunnelGroup objects keyed by IPEndPoint. A ValidationException
 * for one entry is logged and skips only that entry, so conversion carries on with the rest. Each
 * loaded server certificate gets a reload handler that releases the previous chain and logs the
 * replacement.
 */
using System.Net;
using Rebex.TlsProxy.Cli;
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

public static class TunnelConversion
{
    private const TlsVersion Tls13 = TlsVersion.Tls13;
    private const KeySetOptions Tls13KeySetOption = KeySetOptions.AlwaysCng;
    private const KeyAlgorithm RsaAlgorithm = KeyAlgorithm.RSA;
    private const SignaturePaddingScheme Tls13RsaPadding = SignaturePaddingScheme.Pss;

    /// <summary>
    /// Formatters for option names used in messages; which one applies depends on the useKeys flag,
    /// see SelectKeys.
    /// </summary>
    private static readonly OptionNameFormatter enabledKeys = new OptionNameFormatter(true);
    private static readonly OptionNameFormatter disabledKeys = new OptionNameFormatter(false);
    
  private static OptionNameFormatter SelectKeys(bool? enabled)
	{
		// A null flag counts as true, so only an explicit false picks the disabled formatter.
		return (!enabled.GetValueOrDefault(true)) ? disabledKeys : enabledKeys;
	}

    public static IEnumerable<TunnelGroup> GetListeners(List<TunnelDef> tunnels, bool useKeys = true)
    {
        return GroupByEndpoint(tunnels, useKeys).Values;
    }
    
    /// <summary>
    /// Builds one TunnelGroup per distinct inbound endpoint; IPEndPoint compares by address and
    /// port, so tunnels sharing both land in the same group.
    /// </summary>
    public static Dictionary<IPEndPoint, TunnelGroup> GroupByEndpoint(List<TunnelDef> tunnels, bool useKeys = true)
    {
        Dictionary<IPEndPoint, TunnelGroup> listeners = new Dictionary<IPEndPoint, TunnelGroup>();
        foreach (TunnelDef tunnel in tunnels)
        {
            try
            {
                if (listeners.TryGetValue(tunnel.InEndPoint, out var listener))
                {
                    listener.Add(tunnel);
                }
                else
                {
                    // The group is stored only after its first tunnel was added, so a rejected
                    // first tunnel leaves no empty group behind and a later tunnel for the same
                    // endpoint creates the group afresh.
                    TunnelGroup created = new TunnelGroup(tunnel.InEndPoint, SelectKeys(useKeys));
                    created.Add(tunnel);
                    listeners.Add(tunnel.InEndPoint, created);
                }
            }
            catch (ValidationException ex)
            {
                Error(string.Format("Invalid tunnel definition {0}: {1}.", tunnel, ex.Message));
            }
        }
        return listeners;
    }

    /// <summary>
    /// Converts a single entry, using index as its number in labels and messages so they match its
    /// position in the full list.
    /// </summary>
    public static List<TunnelDef> ConvertTunnel(TlsProxyConfiguration.Tunnel tunnel, int index, bool loadCertificates, bool? useKeys)
    {
        return ConvertTunnelsFrom(new TlsProxyConfiguration.Tunnel[1] { tunnel }, index, loadCertificates, useKeys);
    }

    public static List<TunnelDef> ConvertTunnels(TlsProxyConfiguration.Tunnel[] tunnels, bool loadCertificates, bool? useKeys)
    {
        return ConvertTunnelsFrom(tunnels, 0, loadCertificates, useKeys);
    }

    /// <summary>
    /// Each entry gets a label from firstIndex plus its position: entry k=1 with firstIndex 0 and
    /// name "web" becomes "#1 'web'", an unnamed one just "#1". Deprecation reports and validation
    /// run only when useKeys is non-null.
    /// </summary>
    private static List<TunnelDef> ConvertTunnelsFrom(TlsProxyConfiguration.Tunnel[] tunnels, int firstIndex, bool loadCertificates, bool? useKeys)
    {
        OptionNameFormatter keys = SelectKeys(useKeys);
        List<TunnelDef> result = new List<TunnelDef>();
        for (int k = 0; k < tunnels.Length; k++)
        {
            TlsProxyConfiguration.Tunnel tunnel = tunnels[k];
            int number = firstIndex + k;
            string label = (string.IsNullOrEmpty(tunnel.Name) ? $"#{number}" : $"#{number} '{tunnel.Name}'");
            try
            {
                // One entry can add several TunnelDefs to result, one per listen address.
                AddTunnel(tunnel, label, result, loadCertificates, keys, useKeys.HasValue);
            }
            catch (ValidationException ex)
            {
                Error(string.Format("Invalid tunnel definition {0}: {1}.", label, ex.Message));
            }
        }
        return result;
    }

    /// <summary>
    /// Lazy iterator: an empty or whitespace address yields both the IPv4 and IPv6 wildcard
    /// addresses, "localhost" in any case both loopback addresses, anything else a single parsed
    /// address. Because it is lazy, an unparsable address is only reported when the caller
    /// enumerates it, which happens after certificates were loaded.
    /// </summary>
    private static IEnumerable<IPAddress> ResolveListenAddresses(string address)
    {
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
        else if (IPAddress.TryParse(address, out var parsed))
        {
            yield return parsed;
        }
        else
        {
            nohxi.ThrowValidationError("Not a valid IP address (" + address + ")");
        }
    }

    /// <summary>
    /// Certificates are loaded only when loadCertificates is set; otherwise the created definitions
    /// carry null certificates.
    /// </summary>
    private static void AddTunnel(TlsProxyConfiguration.Tunnel tunnel, string label, List<TunnelDef> result, bool loadCertificates, OptionNameFormatter keys, bool reportDeprecated)
    {
        // The deprecated keys are still honoured by LoadServerCertificate; here they are only
        // reported, at error level, before the full tunnel validation runs.
        if (reportDeprecated)
        {
            if (!string.IsNullOrEmpty(tunnel.CertificatePath))
            {
                Log.Error("The {key} is deprecated. Use {cert} instead (run '{help:l}' for syntax details).", keys.GetName("CertificatePath"), keys.GetName("Certificate"), CliParser.GetCommandString(typeof(CertInfoCliOptions)) + " -?");
            }
            if (!string.IsNullOrEmpty(tunnel.CertificateKeyPath))
            {
                Log.Error("The {key} is deprecated. Use {cert} instead (run '{help:l}' for syntax details).", keys.GetName("CertificateKeyPath"), keys.GetName("Certificate"), CliParser.GetCommandString(typeof(CertInfoCliOptions)) + " -?");
            }
            if (!string.IsNullOrEmpty(tunnel.CertificatePassword))
            {
                Log.Error("The {key} is deprecated. Use {cert} instead (run '{help:l}' for syntax details).", keys.GetName("CertificatePassword"), keys.GetName("Certificate"), CliParser.GetCommandString(typeof(CertInfoCliOptions)) + " -?");
            }
            TlsProxyConfigurationValidator.ValidateTunnel(tunnel, keys);
        }
        LoadedCertificate serverCertificate = null;
        LoadedCertificate clientCertificate = null;
        if (loadCertificates)
        {
            serverCertificate = LoadServerCertificate(tunnel, keys);
            // For inbound protocols that RequiresMultiServerName accepts, a certificate with a
            // chain is mandatory, while a chain that fails validation only produces a warning and
            // the tunnel is still created.
            if (ProtocolExtensions.RequiresMultiServerName(tunnel.In.Protocol))
            {
                if (serverCertificate == null || serverCertificate.Chain == null)
                {
                    nohxi.ThrowValidationError("No suitable certificate found - certificate is required for inbound connections using TLS");
                }
                ValidationResult validationResult = CommonExtensions.ValidateNoThrow(serverCertificate.Chain);
                if (!validationResult.Valid)
                {
                    Warning($"Tunnel definition {label} specified invalid certificate ({validationResult.Status}).");
                }
            }
            if (!string.IsNullOrEmpty(tunnel.OutClientCertificate))
            {
                try
                {
                    CertificateLoadOptions clientOptions = new CertificateLoadOptions();
                    // The key set flag follows the outbound TLS 1.3 setting, mirroring how the
                    // server options are built.
                    if ((tunnel.Out.TlsVersions & Tls13) == Tls13)
                    {
                        clientOptions.KeySetOptions |= Tls13KeySetOption;
                    }
                    else
                    {
                        clientOptions.KeySetOptions &= ~Tls13KeySetOption;
                    }
                    clientCertificate = CertificateLoader.Default.Load(tunnel.OutClientCertificate, clientOptions);
                }
                catch (CertificateLoadException ex)
                {
                    // The location text is cut at the first ';' so options after it stay out of
                    // the message: "a.pfx; key=b.key" is shown as "a.pfx; ...".
                    string clientLocation = tunnel.OutClientCertificate;
                    int separator = clientLocation.IndexOf(';');
                    if (separator >= 0)
                    {
                        clientLocation = clientLocation.Substring(0, separator) + "; ...";
                    }
                    nohxi.ThrowValidationError($"{ex.Message.TrimEnd('.')} ({keys.GetName("OutClientCertificate")}: {clientLocation})");
                }
            }
        }
        // Each resolved address yields its own TunnelDef sharing the same certificate objects; the
        // enumerator is disposed even if resolution or creation fails midway.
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

    private static TunnelDef CreateTunnel(TlsProxyConfiguration.Tunnel tunnel, string label, IPAddress address, LoadedCertificate serverCertificate, LoadedCertificate clientCertificate)
    {
        // A missing name becomes an empty string; the label still carries the number.
        return new TunnelDef(tunnel, label, tunnel.Name ?? "", address, tunnel.Out.Address, serverCertificate, clientCertificate);
    }

    private static LoadedCertificate LoadServerCertificate(TlsProxyConfiguration.Tunnel tunnel, OptionNameFormatter keys)
    {
        // Intermediate certificates are loaded without requiring a private key, and only each
        // chain's leaf is kept; the selector later appends them after the server leaf.
        List<Certificate> intermediates = new List<Certificate>();
        foreach (string intermediatePath in tunnel.IntermediateCertificates ?? Array.Empty<string>())
        {
            try
            {
                CertificateLocation intermediateLocation = CertificateLocation.Parse(intermediatePath);
                CertificateChain chain = intermediateLocation.LoadChain(new CertificateLoadOptions
                {
                    RequirePrivateKey = false
                });
                intermediates.Add(chain.LeafCertificate);
            }
            catch (CertificateLoadException ex)
            {
                nohxi.ThrowValidationError("Could not load intermediate certificate '" + intermediatePath + "': " + ex.Message.TrimEnd('.'));
            }
        }
        // The TLS 1.3 flag is only set when every bit of the TLS 1.3 value is present in the
        // inbound versions.
        bool tls13 = (tunnel.In.TlsVersions & Tls13) == Tls13;
        CertificateLoadOptions options = new CertificateLoadOptions
        {
            Selector = CreateCertificateSelector(intermediates, tls13, DescribeCertificateSetting(tunnel, keys))
        };
        // With inbound TLS 1.3 the CNG key set flag is added, otherwise it is cleared, whatever
        // the default options held.
        if (tls13)
        {
            options.KeySetOptions |= Tls13KeySetOption;
        }
        else
        {
            options.KeySetOptions &= ~Tls13KeySetOption;
        }
        // Lookup order: the Certificate setting first, then the deprecated CertificatePath with
        // its key and password; null is returned when neither is set.
        if (!string.IsNullOrEmpty(tunnel.Certificate))
        {
            try
            {
                LoadedCertificate certificate = CertificateLoader.Default.Load(tunnel.Certificate, options);
                certificate.Reloaded = OnCertificateReloaded;
                return certificate;
            }
            catch (CertificateLoadException ex)
            {
                // A failed load is reported at once when the value parses as a store location or a
                // rooted file path; an unparsable value or a relative path falls through to the
                // older lookup of the value as a name in the certificate store.
                if (CertificateLocation.TryParse(tunnel.Certificate, out CertificateLocation location))
                {
                    if (location.Kind == CertificateLocationKind.Store || Path.IsPathRooted(location.FilePath))
                    {
                        if (ex.ErrorCode == CertificateLoadError.CertNotFoundOrNoAccess)
                        {
                            nohxi.ThrowValidationError("No suitable certificate found " + DescribeCertificateSetting(tunnel, keys));
                        }
                        nohxi.ThrowValidationError(ex.Message.TrimEnd('.') + " " + DescribeCertificateSetting(tunnel, keys));
                    }
                }
                Serilog.Log.Warning("No suitable certificate found " + DescribeCertificateSetting(tunnel, keys) + ", trying to locate certificate using deprecated logic.");
            }
            try
            {
                CertificateLocation storeLocation = FindCertificateInStore(tunnel.Certificate);
                if (storeLocation == null)
                {
                    nohxi.ThrowValidationError("No suitable certificate found " + DescribeCertificateSetting(tunnel, keys));
                }
                LoadedCertificate storeCertificate = CertificateLoader.Default.Load(storeLocation, options);
                storeCertificate.Reloaded = OnCertificateReloaded;
                return storeCertificate;
            }
            catch (CertificateLoadException ex)
            {
                if (ex.ErrorCode == CertificateLoadError.CertNotFoundOrNoAccess)
                {
                    nohxi.ThrowValidationError("No suitable certificate found " + DescribeCertificateSetting(tunnel, keys));
                }
                nohxi.ThrowValidationError(ex.Message.TrimEnd('.') + " " + DescribeCertificateSetting(tunnel, keys));
            }
        }
        if (!string.IsNullOrEmpty(tunnel.CertificatePath))
        {
            // The deprecated settings are combined into one location string, each part passed
            // through QuoteIfNeeded, e.g. path "srv.pem" with key "srv.key" gives "srv.pem;
            // key=srv.key" when no quoting applies.
            string text = ProgramSettings.QuoteIfNeeded(tunnel.CertificatePath);
            if (!string.IsNullOrEmpty(tunnel.CertificateKeyPath))
            {
                text = text + "; key=" + ProgramSettings.QuoteIfNeeded(tunnel.CertificateKeyPath);
            }
            if (!string.IsNullOrEmpty(tunnel.CertificatePassword))
            {
                text = text + "; pwd=" + ProgramSettings.QuoteIfNeeded(tunnel.CertificatePassword);
            }
            try
            {
                LoadedCertificate fileCertificate = CertificateLoader.Default.Load(text, options);
                fileCertificate.Reloaded = OnCertificateReloaded;
                return fileCertificate;
            }
            catch (CertificateLoadException ex)
            {
                // Load errors are mapped to messages naming the file involved: key and password
                // problems name the key path, the others the certificate path.
                if (ex.ErrorCode == CertificateLoadError.KeyNotFound)
                {
                    nohxi.ThrowValidationError("The specified certificate has no associated private key, which is required for Server Authentication '" + tunnel.CertificatePath + "'");
                }
                if (ex.ErrorCode == CertificateLoadError.FailedToLoadSpecifiedKey || ex.ErrorCode == CertificateLoadError.InvalidPassword)
                {
                    nohxi.ThrowValidationError(ex.Message.TrimEnd('.') + " '" + tunnel.CertificateKeyPath + "'");
                }
                if (ex.ErrorCode == CertificateLoadError.CertNotFoundOrNoAccess)
                {
                    nohxi.ThrowValidationError("No suitable certificate found '" + tunnel.CertificatePath + "'");
                }
                nohxi.ThrowValidationError(ex.Message.TrimEnd('.') + " '" + tunnel.CertificatePath + "'");
            }
        }
        return null;
    }

    /// <summary>
    /// Builds the setting description appended to messages; a value containing ';' is cut there, so
    /// "srv.pfx; key=k.pem" appears as "value: 'srv.pfx; ...'".
    /// </summary>
    private static string DescribeCertificateSetting(TlsProxyConfiguration.Tunnel tunnel, OptionNameFormatter keys)
    {
        if (string.IsNullOrEmpty(tunnel.Certificate))
        {
            return $"({keys.SettingKind} '{keys.GetName("Certificate")}')";
        }
        int separator = tunnel.Certificate.IndexOf(';');
        if (separator < 0)
        {
            return $"({keys.SettingKind} '{keys.GetName("Certificate")}', value: '{tunnel.Certificate}')";
        }
        return $"({keys.SettingKind} '{keys.GetName("Certificate")}', value: '{tunnel.Certificate.Substring(0, separator)}; ...')";
    }

    private static void OnCertificateReloaded(CertificateReload reload)
    {
        // The old chain is handed to deferred disposal instead of being disposed here, and the new
        // leaf's thumbprint and subject are logged.
        DeferredCertificateDisposal.ReleaseChain(reload.OldChain);
        Information("Certificate '{location:l}' reloaded. Using new certificate {thumb:l}: {cert:l}.", reload.Certificate.Location.Text, reload.NewChain.LeafCertificate.Thumbprint, reload.NewChain.LeafCertificate.GetSubjectName());
    }

    private static CertificateChainSelector CreateCertificateSelector(List<Certificate> intermediates, bool tls13, string description)
    {
        // Starts from CertificateLocation.SelectDefault, then proves the leaf's private key can
        // sign by signing TestData; if signing throws, the chain is disposed, a warning names the
        // setting, and null is returned.
        return (CertificateLocation location, IList<CertificateChain> candidates) => 
        {
            CertificateChain chain = CertificateLocation.SelectDefault(location, candidates);
            if (chain == null || chain.LeafCertificate == null)
            {
                return chain;
            }
            try
            {
                SignatureParameters signOptions = new SignatureParameters();
                // RSA keys under TLS 1.3 are tested with the padding scheme that TLS 1.3 uses.
                if (tls13 && chain.LeafCertificate.KeyAlgorithm == RsaAlgorithm)
                {
                    signOptions.PaddingScheme = Tls13RsaPadding;
                }
                chain.LeafCertificate.Sign(TestData, signOptions);
            }
            catch (Exception ex)
            {
                Warning("Certificate {location:l} not usable: {err:l}", description, ex.Message);
                chain.Dispose();
                return null;
            }
            // Without configured intermediates the selected chain is used as is; otherwise a new
            // chain holds the leaf followed by the intermediates in configuration order, leaving
            // out whatever followed the leaf in the loaded chain.
            if (intermediates.Count == 0)
            {
                return chain;
            }
            CertificateChain extendedChain = new CertificateChain();
            extendedChain.Add(chain.LeafCertificate);
            foreach (Certificate item in intermediates)
            {
                extendedChain.Add(item);
            }
            return extendedChain;
        };
    }

    /// <summary>
    /// One-byte buffer signed only to test that the private key works; the signature is discarded.
    /// </summary>
    private static readonly byte[] TestData = new byte[1];

    /// <summary>
    /// Searches the certificate store cache by name, disposes the found certificate and returns a
    /// location in the My store of the store where it was found, so the caller loads it again with
    /// its own options; null when nothing matches.
    /// </summary>
    private static CertificateLocation FindCertificateInStore(string name)
    {
        using CertificateStoreCache store = new CertificateStoreCache();
        var (certificate, storeLocation) = TlsProxyTool.CertSelection.FindCertificate(store, name);
        if (certificate == null)
        {
            return null;
        }
        certificate.Dispose();
        return CertificateLocation.Parse($"cert:/{storeLocation}/My/{name}");
    }
}
