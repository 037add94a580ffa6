/*
 * Turns tunnel entries from the proxy configuration into TunnelDef objects, then groups them into
 * one TunnelGroup per inbound endpoint. ParseTunnels calls AddTunnel for each entry, which can
 * check the entry, loads its server and outbound client certificates, and emits one TunnelDef per
 * listen address. MergeTunnelDefinitions then merges those results by InEndPoint. The server
 * certificate comes from the Certificate setting, then from a certificate-store search, then from
 * the older path, key and password settings. A chain selector confirms the leaf's key can sign. A
 * ValidationException for one tunnel is logged and only that tunnel is skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Rebex.Net;
using Rebex.Security.Certificates;
using Serilog;
using Rebex;
using Rebex.Security.Cryptography;

namespace Rebex.TlsProxy.ConsoleApp
{
    public static class LegacyTunnelDefinitionHelper
    {
        /// <summary>
        /// Added to the key-set options when the relevant TLS versions include TLS 1.3 and removed
        /// otherwise, for both the server and the outbound client certificate.
        /// </summary>
        private const Rebex.Security.Certificates.KeySetOptions Tls13KeySetOption = Rebex.Security.Certificates.KeySetOptions.AlwaysCng;

        /// <summary>
        /// One-byte buffer that the chain selector signs with the leaf's key, to check that the
        /// private key is usable before the chain is accepted.
        /// </summary>
        private static readonly byte[] SignatureProbeData = new byte[1];

        /// <summary>
        /// A null useConfigKeys counts as true, so callers that pass nothing get the config-key naming.
        /// </summary>
        private static OptionNameFormatter GetNaming(bool? useConfigKeys)
        {
            return useConfigKeys ?? true ? ConfigKeyNaming : OptionNaming;
        }
        /// <summary>
        /// Shared formatter instances selected by GetNaming; they are built once and reused for
        /// every tunnel.
        /// </summary>
        private static readonly OptionNameFormatter ConfigKeyNaming = new OptionNameFormatter(true);
        private static readonly OptionNameFormatter OptionNaming = new OptionNameFormatter(false);
        /// <summary>
        /// Returns only the merged groups, discarding the endpoint keys.
        /// </summary>
        public static IEnumerable<TunnelGroup> GetTunnelDefinitions(List<TunnelDef> tunnels, bool useConfigKeys = true)
        {
            return MergeTunnelDefinitions(tunnels, useConfigKeys).Values;
        }

        /// <summary>
        /// Tunnels whose InEndPoint compares equal join the same TunnelGroup. For example, three
        /// definitions where two share an address and port yield two groups. A useConfigKeys value
        /// given here is always explicit, because it reaches GetNaming as a plain bool.
        /// </summary>
        public static Dictionary<IPEndPoint, TunnelGroup> MergeTunnelDefinitions(List<TunnelDef> tunnels, bool useConfigKeys = true)
        {
            Dictionary<IPEndPoint, TunnelGroup> endpoints = new Dictionary<IPEndPoint, TunnelGroup>();
            foreach (TunnelDef tunnel in tunnels)
            {
                try
                {
                    if (endpoints.TryGetValue(tunnel.InEndPoint, out TunnelGroup listener))
                        listener.Add(tunnel);
                    else
                    {
                        TunnelGroup newListener = new TunnelGroup(tunnel.InEndPoint, GetNaming(useConfigKeys));
                        newListener.Add(tunnel);
                        // endpoints.Add runs only after newListener.Add succeeds, so a tunnel rejected by
                        // validation leaves no empty listener behind.
                        endpoints.Add(tunnel.InEndPoint, newListener);
                    }
                }
                catch (FluentValidation.ValidationException ex)
                {
                    // Skips only this tunnel; groups already built, and tunnels after it, are
                    // kept.
                    Log.Error($"Invalid tunnel definition {tunnel}: {ex.Message}.");
                    continue;
                }
            }
            return endpoints;
        }

        /// <summary>
        /// Uses the given index so a single tunnel's description matches its place in the full
        /// list.
        /// </summary>
        public static List<TunnelDef> CreateInboundDefinitions(Rebex.TlsProxy.Config.TlsProxyConfiguration.Tunnel tunnel, int index, bool loadCertificates, bool? useConfigKeys)
        {
            return ParseTunnels(new[] { tunnel }, index, loadCertificates, useConfigKeys);
        }

        /// <summary>
        /// Numbers tunnels from 0 in array order.
        /// </summary>
        public static List<TunnelDef> CreateInboundDefinitions(Rebex.TlsProxy.Config.TlsProxyConfiguration.Tunnel[] tunnels, bool loadCertificates, bool? useConfigKeys)
        {
            return ParseTunnels(tunnels, 0, loadCertificates, useConfigKeys);
        }

        private static List<TunnelDef> ParseTunnels(Rebex.TlsProxy.Config.TlsProxyConfiguration.Tunnel[] tunnels, int firstIndex, bool loadCertificates, bool? useConfigKeys)
        {
            OptionNameFormatter naming = GetNaming(useConfigKeys);
            List<TunnelDef> result = new List<TunnelDef>();
            for (int k = 0; k < tunnels.Length; ++k)
            {
                var tunnel = tunnels[k];
                int index = firstIndex + k;
                // For example, index 2 named "web" gives "#2 'web'", and an empty or null name
                // gives "#2"; this text labels log lines and every TunnelDef built from the entry.
                string description = string.IsNullOrEmpty(tunnel.Name) ? $"#{index}" : $"#{index} '{tunnel.Name}'";
                try
                {
                    // Deprecation warnings are reported only when the caller passed an explicit
                    // useConfigKeys value, not when it passed null.
                    AddTunnel(tunnel, description, result, loadCertificates, naming, useConfigKeys.HasValue);
                }
                catch (FluentValidation.ValidationException ex)
                {
                    Log.Error($"Invalid tunnel definition {description}: {ex.Message}.");
                    continue;
                }
            }
            return result;
        }

        /// <summary>
        /// A blank address yields both the IPv4 and IPv6 wildcard addresses, and "localhost" (any
        /// case) yields both loopback addresses, so one entry becomes two TunnelDefs. This is an
        /// iterator, so the invalid-address error is reported only when AddTunnel enumerates it,
        /// after certificates have already been loaded.
        /// </summary>
        private static IEnumerable<IPAddress> GetListenAddresses(string address)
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
            else if (IPAddress.TryParse(address, out IPAddress parsed))
            {
                yield return parsed;
            }
            else
                nohxi.ThrowValidationError($"Not a valid IP address ({address})");
        }

        /// <summary>
        /// The steps run in order: deprecation messages and ValidateTunnel run only when
        /// reportDeprecated is set; certificates load only when loadCertificates is set; then one
        /// TunnelDef is added per listen address. All of these TunnelDefs share the same
        /// certificate objects, and nothing is added to result if an earlier step fails.
        /// </summary>
        private static void AddTunnel(Rebex.TlsProxy.Config.TlsProxyConfiguration.Tunnel tunnel, string description, List<TunnelDef> result, bool loadCertificates, OptionNameFormatter naming, bool reportDeprecated)
        {
            if (reportDeprecated)
            {
                if (!string.IsNullOrEmpty(tunnel.CertificatePath))
                    Log.Error("The {key} is deprecated. Use {cert} instead (run '{help:l}' for syntax details).", naming.GetName("CertificatePath"), naming.GetName("Certificate"), CliParser.GetCommandString(typeof(Rebex.TlsProxy.ConsoleApp.Cli.CertInfoCliOptions)) + " -?");
                if (!string.IsNullOrEmpty(tunnel.CertificateKeyPath))
                    Log.Error("The {key} is deprecated. Use {cert} instead (run '{help:l}' for syntax details).", naming.GetName("CertificateKeyPath"), naming.GetName("Certificate"), CliParser.GetCommandString(typeof(Rebex.TlsProxy.ConsoleApp.Cli.CertInfoCliOptions)) + " -?");
                if (!string.IsNullOrEmpty(tunnel.CertificatePassword))
                    Log.Error("The {key} is deprecated. Use {cert} instead (run '{help:l}' for syntax details).", naming.GetName("CertificatePassword"), naming.GetName("Certificate"), CliParser.GetCommandString(typeof(Rebex.TlsProxy.ConsoleApp.Cli.CertInfoCliOptions)) + " -?");
                // Each legacy setting that is present logs its own error, pointing to the certinfo
                // command's help, but processing continues; the tunnel is rejected only if
                // ValidateTunnel fails.
                TlsProxyConfigurationValidator.ValidateTunnel(tunnel, naming);
            }
            LoadedCertificate serverCertificate = null;
            LoadedCertificate clientCertificate = null;
            if (loadCertificates)
            {
                serverCertificate = LoadServerCertificate(tunnel, naming);
                // A TLS inbound protocol needs a server certificate with Chain set. A missing one
                // fails, while a certificate that fails validation only logs a warning.
                if (ProtocolExtensions.RequiresMultiServerName(tunnel.In.Protocol))
                {
                    if (serverCertificate == null || serverCertificate.Chain == null)
                        nohxi.ThrowValidationError("No suitable certificate found - certificate is required for inbound connections using TLS");
                    // Validation accepts code-signing usage and does not throw; a result that is
                    // not valid only produces a warning, so the tunnel is still created.
                    Rebex.Security.Certificates.ValidationResult validation = CommonExtensions.ValidateNoThrow(serverCertificate.Chain, CertificateValidationOptions.AllowCodeSigning);
                    if (!validation.Valid)
                        Log.Warning($"Tunnel definition {description} specified invalid certificate ({validation.Status}).");
                }
                if (!string.IsNullOrEmpty(tunnel.OutClientCertificate))
                {
                    try
                    {
                        var options = new CertificateLoadOptions();
                        // The check needs the TLS 1.3 bit set in the outbound TlsVersions flags;
                        // any other combination clears the key-set option.
                        if ((tunnel.Out.TlsVersions & Rebex.TlsProxy.TlsVersion.Tls13) == Rebex.TlsProxy.TlsVersion.Tls13)
                            options.KeySetOptions |= Tls13KeySetOption;
                        else
                            options.KeySetOptions &= ~Tls13KeySetOption;

                        clientCertificate = CertificateLoader.Default.Load(tunnel.OutClientCertificate, options);
                    }
                    catch (CertificateLoadException ex)
                    {
                        // Only the text before the first ';' is quoted in the error. For example,
                        // "client.pfx; pwd=x" shows as "client.pfx; ...", so later parts such as a
                        // pwd= value are not echoed.
                        int separator = tunnel.OutClientCertificate.IndexOf(';');
                        nohxi.ThrowValidationError(ex.Message.TrimEnd('.') + " (" + naming.GetName("OutClientCertificate") + ": " + (separator < 0 ? tunnel.OutClientCertificate : tunnel.OutClientCertificate.Substring(0, separator) + "; ...") + ")");
                    }
                }
            }
            foreach (IPAddress address in GetListenAddresses(tunnel.In.Address))
            {
                result.Add(CreateTunnel(tunnel, description, address, serverCertificate, clientCertificate));
            }
        }

        private static TunnelDef CreateTunnel(Rebex.TlsProxy.Config.TlsProxyConfiguration.Tunnel tunnel, string description, IPAddress address, LoadedCertificate serverCertificate, LoadedCertificate clientCertificate)
        {
            return new TunnelDef(tunnel, description, tunnel.Name ?? "", address, tunnel.Out.Address, serverCertificate, clientCertificate);
        }

        /// <summary>
        /// Loads intermediates first, so a bad intermediate path fails before any leaf is tried.
        /// The Certificate setting wins over the legacy CertificatePath settings. The method
        /// returns null when neither is set, which AddTunnel rejects only for inbound protocols
        /// that need TLS.
        /// </summary>
        private static LoadedCertificate LoadServerCertificate(Rebex.TlsProxy.Config.TlsProxyConfiguration.Tunnel tunnel, OptionNameFormatter naming)
        {
            var intermediates = new List<Certificate>();
            foreach (string intermediatePath in tunnel.IntermediateCertificates ?? Array.Empty<string>())
            {
                try
                {
                    // Only the first certificate (the leaf) of each intermediate chain is kept; the
                    // chain selector appends them after the leaf.
                    var source = CertificateLocation.Parse(intermediatePath, null);
                    var chain = source.LoadChain(new CertificateLoadOptions { RequirePrivateKey = false });

                    intermediates.Add(chain.LeafCertificate);
                }
                catch (CertificateLoadException ex)
                {
                    nohxi.ThrowValidationError($"Could not load intermediate certificate '{intermediatePath}': {ex.Message.TrimEnd('.')}");
                }
            }

            // Drives both the key-set option below and the PSS padding used by the chain
            // selector's signing probe.
            var tls13 = (tunnel.In.TlsVersions & Rebex.TlsProxy.TlsVersion.Tls13) == Rebex.TlsProxy.TlsVersion.Tls13;
            var options = new CertificateLoadOptions
            {
                Selector = CreateChainSelector(intermediates, tls13, DescribeCertificateSetting(tunnel, naming))
            };
            if (tls13)
                options.KeySetOptions |= Tls13KeySetOption;
            else
                options.KeySetOptions &= ~Tls13KeySetOption;

            if (!string.IsNullOrEmpty(tunnel.Certificate))
            {
                try
                {
                    var certificate = CertificateLoader.Default.Load(tunnel.Certificate, options);
                    // Set on every successful load path so that a reload releases the old chain
                    // and is logged.
                    certificate.Reloaded = OnCertificateReloaded;
                    return certificate;
                }
                catch (CertificateLoadException ex)
                {
                    CertificateLocation location = null;
                    // When the value is a store option or a rooted file path, a load failure is
                    // final. When it is anything else, or does not parse, a warning is logged and
                    // the value is retried as a name to look up in the certificate stores.
                    if (CertificateLocation.TryParse(tunnel.Certificate, ref location, null))
                        if (location.Kind == CertificateLocationKind.StoreOption || Path.IsPathRooted(location.FilePath))
                        {
                            if (ex.ErrorCode == CertificateLoadError.NoSuitableCertificateFound)
                                nohxi.ThrowValidationError("No suitable certificate found " + DescribeCertificateSetting(tunnel, naming));
                            nohxi.ThrowValidationError(ex.Message.TrimEnd('.') + " " + DescribeCertificateSetting(tunnel, naming));
                        }

                    Log.Warning("No suitable certificate found " + DescribeCertificateSetting(tunnel, naming) + ", trying to locate certificate using deprecated logic.");
                }

                try
                {
                    // A null result means no store holds a matching certificate.
                    var storeLocation = LocateInCertificateStores(tunnel.Certificate);
                    if (storeLocation == null)
                        nohxi.ThrowValidationError("No suitable certificate found " + DescribeCertificateSetting(tunnel, naming));
                    var certificate = CertificateLoader.Default.Load(storeLocation, options);

                    certificate.Reloaded = OnCertificateReloaded;
                    return certificate;
                }
                catch (CertificateLoadException ex)
                {
                    if (ex.ErrorCode == CertificateLoadError.NoSuitableCertificateFound)
                        nohxi.ThrowValidationError("No suitable certificate found " + DescribeCertificateSetting(tunnel, naming));
                    nohxi.ThrowValidationError(ex.Message.TrimEnd('.') + " " + DescribeCertificateSetting(tunnel, naming));
                }
            }
            if (!string.IsNullOrEmpty(tunnel.CertificatePath))
            {
                // Rebuilds the legacy settings as one location string, quoting each part when
                // QuoteIfNeeded decides to. For example, path server.pem and key server.key give
                // "server.pem; key=server.key" when neither part needs quotes.
                string text = ProgramSettings.QuoteIfNeeded(tunnel.CertificatePath);
                if (!string.IsNullOrEmpty(tunnel.CertificateKeyPath))
                    text = text + "; key=" + ProgramSettings.QuoteIfNeeded(tunnel.CertificateKeyPath);
                if (!string.IsNullOrEmpty(tunnel.CertificatePassword))
                    text = text + "; pwd=" + ProgramSettings.QuoteIfNeeded(tunnel.CertificatePassword);
                try
                {
                    var certificate = CertificateLoader.Default.Load(text, options);
                    certificate.Reloaded = OnCertificateReloaded;
                    return certificate;
                }
                catch (CertificateLoadException ex)
                {
                    // Key errors name the key file; a missing key or a missing certificate names
                    // the certificate file; any other error keeps the loader's message.
                    if (ex.ErrorCode == CertificateLoadError.KeyNotFound)
                        nohxi.ThrowValidationError("The specified certificate has no associated private key, which is required for Server Authentication '" + tunnel.CertificatePath + "'");
                    if (ex.ErrorCode == CertificateLoadError.KeyLoadError || ex.ErrorCode == CertificateLoadError.KeyAlgorithmMismatch)
                        nohxi.ThrowValidationError(ex.Message.TrimEnd('.') + " '" + tunnel.CertificateKeyPath + "'");
                    if (ex.ErrorCode == CertificateLoadError.NoSuitableCertificateFound)
                        nohxi.ThrowValidationError("No suitable certificate found '" + tunnel.CertificatePath + "'");
                    nohxi.ThrowValidationError(ex.Message.TrimEnd('.') + " '" + tunnel.CertificatePath + "'");
                }
            }
            return null;

        }

        private static string DescribeCertificateSetting(Rebex.TlsProxy.Config.TlsProxyConfiguration.Tunnel tunnel, OptionNameFormatter naming)
        {
            // With Certificate empty, only the setting kind and name appear, such as "(<kind>
            // '<name>')". Otherwise the value is added, cut at its first ';', so "a.pfx; pwd=x"
            // shows as "value: 'a.pfx; ...'".
            if (string.IsNullOrEmpty(tunnel.Certificate))
                return $"({naming.SettingKind} '{naming.GetName("Certificate")}')";
            int separator = tunnel.Certificate.IndexOf(';');
            return separator < 0 ? $"({naming.SettingKind} '{naming.GetName("Certificate")}', value: '{tunnel.Certificate}')" : $"({naming.SettingKind} '{naming.GetName("Certificate")}', value: '{tunnel.Certificate.Substring(0, separator)}; ...')";
        }

        /// <summary>
        /// The returned delegate first takes the default chain choice. If that gives no chain or no
        /// leaf, it is passed through. Otherwise the leaf signs the probe buffer; an RSA leaf under
        /// TLS 1.3 uses PSS padding. If the signature throws, the chain is disposed and null is
        /// returned with a warning.
        /// </summary>
        private static CertificateChainSelector CreateChainSelector(List<Certificate> intermediates, bool tls13, string location)
        {
            return delegate (CertificateLocation source, IList<CertificateChain> chains)
            {
                var chain = CertificateLocation.SelectDefault(source, chains);
                if (chain == null || chain.LeafCertificate == null)
                    return chain;

                try
                {
                    var parameters = new SignatureParameters();
                    if (tls13 && chain.LeafCertificate.KeyAlgorithm == Rebex.Security.Certificates.KeyAlgorithm.RSA)
                        parameters.PaddingScheme = Rebex.Security.Cryptography.SignaturePaddingScheme.Pss;
                    chain.LeafCertificate.Sign(SignatureProbeData, parameters);
                }
                catch (Exception ex)
                {
                    Log.Warning("Certificate {location:l} not usable: {err:l}", location, ex.Message);
                    chain.Dispose();
                    return null;
                }

                // With no configured intermediates, the loaded chain is used as is.
                if (intermediates.Count == 0)
                    return chain;

                // The new chain holds the leaf followed by the configured intermediates in their
                // listed order; any other certificates from the loaded chain are not carried over.
                var fullChain = new CertificateChain();
                fullChain.Add(chain.LeafCertificate);
                foreach (Certificate intermediate in intermediates)
                    fullChain.Add(intermediate);
                return fullChain;
            };
        }
        private static void OnCertificateReloaded(CertificateReload args)
        {
            // The old chain goes to deferred disposal rather than being disposed here, and the new
            // leaf's thumbprint and subject are logged.
            DeferredCertificateDisposal.ReleaseChain(args.OldChain);

            Log.Information("Certificate '{location:l}' reloaded. Using new certificate {thumb:l}: {cert:l}.", args.Certificate.Location.Text, args.NewChain.LeafCertificate.Thumbprint, args.NewChain.LeafCertificate.GetSubjectName());
        }

        /// <summary>
        /// Returns null when no store matches. Otherwise the found certificate is disposed, since
        /// only its store location is needed, and a cert:/ location is built from that store
        /// location, the My store and the given name. The store cache is disposed when the method
        /// exits.
        /// </summary>
        private static CertificateLocation LocateInCertificateStores(string certificateName)
        {
            using (var stores = new CertificateStoreCache())
            {
                var (certificate, storeLocation) = TlsProxyTool.CertSelection.FindCertificate(stores, certificateName);
                if (certificate == null)
                    return null;

                certificate.Dispose();
                return CertificateLocation.Parse($"cert:/{storeLocation}/My/{certificateName}", null);
            }
        }
    }
}
