using DasMulli.Win32.ServiceUtils;
using FluentValidation;

using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;
using Rebex.TlsProxy;
using Rebex.TlsProxy.Cli;
using Rebex.TlsProxy.Config;
using Rebex.TlsProxy.Configuration.Model;
using Rebex.TlsProxy.ConsoleApp.Cli;
using Rebex.TlsProxy.Core;

using Serilog;

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace Rebex.TlsProxy.ConsoleApp
{
    // Provides utility methods for working with tunnel definitions in the TLS proxy application.
    public static class TunnelDefinitionHelper
    {
        private static readonly OptionNameFormatter WithNamespace = new OptionNameFormatter(true);
        private static readonly OptionNameFormatter WithoutNamespace = new OptionNameFormatter(false);
        private static readonly byte[] SignProbe = new byte[1];

        // Returns the setting naming for the given namespace option, defaulting to names with namespace if null.
        private static OptionNameFormatter GetNaming(bool? addNamespace)
        {
            // A null option counts as true, so callers that pass no preference get names with the
            // namespace.
            return addNamespace.GetValueOrDefault(true) ? WithNamespace : WithoutNamespace;
        }

        /// <summary>
        /// Returns a deduplicated collection of tunnel definitions from a list, combining definitions with the same local address.
        /// </summary>
        /// <param name="definitions">The list of tunnel definitions to process.</param>
        /// <param name="addNamespace">If <see langword="true"/>, adds namespace to the definition</param>
        /// <returns>An enumerable collection of unique tunnel definitions.</returns>
        public static System.Collections.Generic.IEnumerable<TunnelGroup> GetTunnelDefinitions(System.Collections.Generic.List<TunnelDef> definitions, bool addNamespace = true)
        {
            return MergeTunnelDefinitions(definitions, addNamespace).Values;
        }

        /// <summary>
        /// Takes list of tunnel definitions and combines those with same local address. If their remoteaddress is different,
        /// they are merged into one definition and remote address candidates are remembered.
        /// </summary>
        /// <param name="definitions">The list of tunnel definitions to process.</param>
        /// <param name="addNamespace">If <see langword="true"/>, adds namespace to the definition</param>
        /// <returns>The merged tunnel definitions keyed by their local address.</returns>
        public static System.Collections.Generic.Dictionary<IPEndPoint, TunnelGroup> MergeTunnelDefinitions(System.Collections.Generic.List<TunnelDef> definitions, bool addNamespace = true)
        {
            System.Collections.Generic.Dictionary<IPEndPoint, TunnelGroup> groups = new System.Collections.Generic.Dictionary<IPEndPoint, TunnelGroup>();
            foreach (TunnelDef definition in definitions)
            {
                try
                {
                    if (groups.TryGetValue(definition.InEndPoint, out TunnelGroup? group))
                    {
                        group.Add(definition);
                    }
                    else
                    {
                        // A new merged definition takes its naming from the first definition seen
                        // for that local address; later definitions with the same address are
                        // folded into it through Add.
                        group = new TunnelGroup(definition.InEndPoint, GetNaming(addNamespace));
                        group.Add(definition);
                        groups.Add(definition.InEndPoint, group);
                    }
                }
                catch (ValidationException exception)
                {
                    Log.Error($"Invalid tunnel definition {definition}: {exception.Message}.");
                }
            }
            return groups;
        }

        /// <summary>
        ///Creates a list of <see cref="TunnelDef"/> objects from the specified <see cref="Rebex.TlsProxy.Config.TlsProxyConfiguration.Tunnel"/> and additional parameters.
        /// </summary>
        /// <param name="tunnel"> Configuration object representing a tunnel.</param>
        /// <param name="id">The tunnel id.</param>
        /// <param name="loadCertificates">Indicates whether to load the certificates of the tunnel.</param>
        /// <param name="addNamespace"> An optional parameter controlling whether to add namespace to the tunnel name </param>
        /// <returns><see cref="TunnelDef"/> objects representing tunnel inbound configurations.</returns> 
        public static System.Collections.Generic.List<TunnelDef> CreateInboundDefinitions(
            Rebex.TlsProxy.Config.TlsProxyConfiguration.Tunnel tunnel,
            int id, bool loadCertificates, bool? addNamespace = null)
        {
            return BuildInboundDefinitions(new Rebex.TlsProxy.Config.TlsProxyConfiguration.Tunnel[]
            {
                tunnel
            }, id, loadCertificates, addNamespace);
        }

        /// <summary>
        /// Creates the list of <see cref="TunnelDef"/> objects from the provided <see cref="Rebex.TlsProxy.Config.TlsProxyConfiguration.Tunnel"/> array and additional parameters.
        /// </summary>
        /// <param name="tunnels">An array of <see cref="Rebex.TlsProxy.Config.TlsProxyConfiguration.Tunnel"/> objects representing multiple tunnel configurations.</param>
        /// <param name="loadCertificates"> Indicates whether to load the certificates of the tunnels.</param>
        /// <param name="addNamespace">An optional parameter controlling whether to add namespace to the tunnel name</param>
        /// <returns><see cref="TunnelDef"/> objects representing tunnel configurations.</returns>
        public static System.Collections.Generic.List<TunnelDef> CreateInboundDefinitions(
            Rebex.TlsProxy.Config.TlsProxyConfiguration.Tunnel[] tunnels,
            bool loadCertificates, bool? addNamespace)
        {
            return BuildInboundDefinitions(tunnels, 0, loadCertificates, addNamespace);
        }

        // Generates a list of tunnel definitions from configuration tunnels, handling validation errors.
        private static System.Collections.Generic.List<TunnelDef> BuildInboundDefinitions(Rebex.TlsProxy.Config.TlsProxyConfiguration.Tunnel[] configTunnels, int firstId, bool loadCertificates, bool? addNamespace)
        {
            OptionNameFormatter naming = GetNaming(addNamespace);
            System.Collections.Generic.List<TunnelDef> tunnels = new System.Collections.Generic.List<TunnelDef>();
            for (int i = 0; i < configTunnels.Length; i++)
            {
                Rebex.TlsProxy.Config.TlsProxyConfiguration.Tunnel tunnel = configTunnels[i];
                // Ids count from firstId in array order, so with firstId 0 the third tunnel is
                // named "#2", or "#2 'web'" when it has a name.
                int index = firstId + i;
                string tunnelName = string.IsNullOrEmpty(tunnel.Name) ? $"#{index}" : $"#{index} '{tunnel.Name}'";
                try
                {
                    // Deprecation checks run only when the caller gave an explicit namespace
                    // choice; with null they are skipped entirely.
                    AddInboundDefinitions(tunnel, tunnelName, tunnels, loadCertificates, naming, addNamespace.HasValue);
                }
                catch (ValidationException exception)
                {
                    Log.Error($"Invalid tunnel definition {tunnelName}: {exception.Message}.");
                }
            }
            return tunnels;
        }

        // Yields IPAddress instances parsed from a string with IP rules, including wildcard and localhost shortcuts.
        private static System.Collections.Generic.IEnumerable<IPAddress> GetListenAddresses(string address)
        {
            // A blank address listens on both the IPv4 and IPv6 wildcards, so one tunnel yields
            // two inbound definitions.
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
            else if (IPAddress.TryParse(address, out IPAddress? parsed))
            {
                yield return parsed;
            }
            else
            {
                // An unparseable address ends enumeration by throwing, so no definitions are
                // added for that tunnel; the caller's catch then logs it as invalid.
                nohxi.ThrowValidationError("Not a valid IP address (" + address + ")");
            }
        }

        // Processes a tunnel definition, logs deprecated options, loads certificates, and adds inbound configurations.
        private static void AddInboundDefinitions(Rebex.TlsProxy.Config.TlsProxyConfiguration.Tunnel tunnel, string tunnelName, System.Collections.Generic.List<TunnelDef> definitions, bool loadCertificates, OptionNameFormatter naming, bool checkDeprecated)
        {
            if (checkDeprecated)
            {
                if (!string.IsNullOrEmpty(tunnel.CertificatePath))
                {
                    Log.Error("The {key} is deprecated. Use {cert} instead (run '{help:l}' for syntax details).",
                        naming.GetName("CertificatePath"),
                        naming.GetName("Certificate"),
                        CliParser.GetCommandString(typeof(CertInfoCliOptions)) + " -?");
                }

                if (!string.IsNullOrEmpty(tunnel.CertificateKeyPath))
                {
                    Log.Error("The {key} is deprecated. Use {cert} instead (run '{help:l}' for syntax details).",
                        naming.GetName("CertificateKeyPath"),
                        naming.GetName("Certificate"),
                        CliParser.GetCommandString(typeof(CertInfoCliOptions)) + " -?");
                }

                if (!string.IsNullOrEmpty(tunnel.CertificatePassword))
                {
                    Log.Error("The {key} is deprecated. Use {cert} instead (run '{help:l}' for syntax details).",
                        naming.GetName("CertificatePassword"),
                        naming.GetName("Certificate"),
                        CliParser.GetCommandString(typeof(CertInfoCliOptions)) + " -?");
                }

                TlsProxyConfigurationValidator.ValidateTunnel(tunnel, naming);
            }

            // Both certificates stay null when loadCertificates is false, and each definition is
            // then built without certificates.
            LoadedCertificate? serverCertificate = null,
            outClientCertificate = null;
            if (loadCertificates)
            {
                serverCertificate = LoadServerCertificate(tunnel, naming);
                if (ProtocolExtensions.RequiresMultiServerName(tunnel.In.Protocol))
                {
                    // Without a loaded certificate a TLS inbound tunnel cannot be served, so this
                    // stops before the validation call below would dereference a null certificate.
                    if (serverCertificate?.Chain == null)
                    {
                        nohxi.ThrowValidationError("No suitable certificate found - certificate is required for inbound connections using TLS");
                    }

                    ValidationResult validation = CommonExtensions.ValidateNoThrow(serverCertificate.Chain, CertificateValidationOptions.ServerAuthentication);
                    // An invalid certificate only produces a warning; the tunnel is still created
                    // with it.
                    if (!validation.Valid)
                    {
                        Log.Warning($"Tunnel definition {tunnelName} specified invalid certificate ({validation.Status}).");
                    }
                }

                if (!string.IsNullOrEmpty(tunnel.OutClientCertificate))
                {
                    try
                    {
                        CertificateLoadOptions options = new CertificateLoadOptions();
                        // TLS 1.3 in the outbound TLS versions selects CNG keys, and the
                        // flag is cleared otherwise so the default option value is never left in
                        // place.
                        if ((tunnel.Out.TlsVersions & TlsVersions.Tls13) == TlsVersions.Tls13)
                        {
                            options.KeySetOptions |= KeySetOptions.AlwaysCng;
                        }
                        else
                        {
                            options.KeySetOptions &= ~KeySetOptions.AlwaysCng;
                        }

                        outClientCertificate = CertificateLoader.Default.Load(tunnel.OutClientCertificate, options);
                    }
                    catch (CertificateLoadException ex)
                    {
                        // The loader's message is reshaped to end with the setting name and value,
                        // e.g. "Certificate not found (OutClientCertificate: ...)"; only the part
                        // before the first ';' is shown, so a password never reaches the log.
                        int separator = tunnel.OutClientCertificate.IndexOf(';');
                        nohxi.ThrowValidationError(ex.Message.TrimEnd('.') +
                              " (" + naming.GetName("OutClientCertificate") + ": " +
                              (separator < 0 ? tunnel.OutClientCertificate : tunnel.OutClientCertificate.Substring(0, separator) + "; ...") + ")");
                    }
                }
            }

            // One inbound definition is added per listen address, all sharing the same certificate
            // objects.
            foreach (IPAddress address in GetListenAddresses(tunnel.In.Address))
            {
                definitions.Add(CreateInboundDefinition(tunnel, tunnelName, address, serverCertificate, outClientCertificate));
            }
        }

        // Creates a tunnel configuration object for the given local address and certificates.
        private static TunnelDef CreateInboundDefinition(Rebex.TlsProxy.Config.TlsProxyConfiguration.Tunnel tunnel, string tunnelName, IPAddress address, LoadedCertificate? serverCertificate, LoadedCertificate? clientCertificate)
        {
            return new TunnelDef(tunnel, tunnelName, tunnel.Name ?? "", address, tunnel.Out.Address, serverCertificate, clientCertificate);
        }

        // Extracts and loads a suitable server certificate for a tunnel, handling intermediate certificates and errors.
        private static LoadedCertificate? LoadServerCertificate(Rebex.TlsProxy.Config.TlsProxyConfiguration.Tunnel tunnel, OptionNameFormatter naming)
        {
            List<Certificate> intermediates = new List<Certificate>();
            // Every intermediate must load; the first failure aborts the whole tunnel instead of
            // serving an incomplete chain.
            foreach (string intermediatePath in tunnel.IntermediateCertificates ?? Array.Empty<string>())
            {
                try
                {
                    CertificateLocation location = CertificateLocation.Parse(intermediatePath, null);
                    CertificateChain chain = location.LoadChain(new CertificateLoadOptions
                    {
                        RequirePrivateKey = false
                    });
                    intermediates.Add(chain.LeafCertificate);
                }
                catch (CertificateLoadException ex)
                {
                    nohxi.ThrowValidationError(
                        "Could not load intermediate certificate '" + intermediatePath +
                        "': " + ex.Message.TrimEnd('.'));
                }
            }

            // The same TLS 1.3 flag is read from the inbound TLS versions; it drives both CNG key
            // loading and PSS probing in the selector.
            bool useTls13 = (tunnel.In.TlsVersions & TlsVersions.Tls13) == TlsVersions.Tls13;
            CertificateLoadOptions options = new CertificateLoadOptions
            {
                Selector = CreateCertificateSelector(intermediates, useTls13, DescribeCertificateSetting(tunnel, naming))
            };
            if (useTls13)
            {
                options.KeySetOptions |= KeySetOptions.AlwaysCng;
            }
            else
            {
                options.KeySetOptions &= ~KeySetOptions.AlwaysCng;
            }

            // Certificate takes priority over the deprecated CertificatePath trio; when it is set,
            // the path settings are never consulted.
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
                    // Store locations and rooted paths are treated as definite, so their errors
                    // end here; other values fall through to the older subject lookup below.
                    if (CertificateLocation.TryParse(tunnel.Certificate, out CertificateLocation location, null))
                    {
                        if (location.Kind == CertificateLocationKind.Store || Path.IsPathRooted(location.FilePath))
                        {
                            // CertificateNotFound gets its own message; any other error gets the
                            // loader's text plus the setting description.
                            if (ex.ErrorCode == CertificateLoadError.CertificateNotFound)
                            {
                                nohxi.ThrowValidationError("No suitable certificate found " + DescribeCertificateSetting(tunnel, naming));
                            }

                            nohxi.ThrowValidationError(ex.Message.TrimEnd('.') + " " + DescribeCertificateSetting(tunnel, naming));
                        }
                    }

                    Log.Warning($"No suitable certificate found {DescribeCertificateSetting(tunnel, naming)}, trying to locate certificate using deprecated logic.");
                }

                // Older-style lookup: the Certificate value is taken as a subject name in the
                // certificate store.
                try
                {
                    CertificateLocation? storeLocation = FindStoreCertificate(tunnel.Certificate);
                    if (storeLocation == null)
                    {
                        nohxi.ThrowValidationError("No suitable certificate found " + DescribeCertificateSetting(tunnel, naming));
                    }

                    // Reached only when a store location was found, since the throw above ends the
                    // path for a null result.
                    LoadedCertificate storeCertificate = CertificateLoader.Default.Load(storeLocation, options);
                    storeCertificate.Reloaded = OnCertificateReloaded;
                    return storeCertificate;
                }
                catch (CertificateLoadException ex)
                {
                    if (ex.ErrorCode == CertificateLoadError.CertificateNotFound)
                    {
                        nohxi.ThrowValidationError("No suitable certificate found " + DescribeCertificateSetting(tunnel, naming));
                    }

                    nohxi.ThrowValidationError(ex.Message.TrimEnd('.') + " " + DescribeCertificateSetting(tunnel, naming));
                }
            }

            if (!string.IsNullOrEmpty(tunnel.CertificatePath))
            {
                // The deprecated settings are folded into one location string, for example
                // "<path>; key=<keypath>; pwd=<password>".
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
                    // The error codes are checked in turn, and the first match ends loading with
                    // its own message; the last line covers all remaining codes.
                    if (ex.ErrorCode == CertificateLoadError.NoPrivateKey)
                    {
                        nohxi.ThrowValidationError("The specified certificate has no associated private key, which is required for Server Authentication '" + tunnel.CertificatePath + "'");
                    }

                    if (ex.ErrorCode == CertificateLoadError.KeyNotFound || ex.ErrorCode == CertificateLoadError.InvalidPassword)
                    {
                        nohxi.ThrowValidationError(ex.Message.TrimEnd('.') + " '" + tunnel.CertificateKeyPath + "'");
                    }

                    if (ex.ErrorCode == CertificateLoadError.CertificateNotFound)
                    {
                        nohxi.ThrowValidationError("No suitable certificate found '" + tunnel.CertificatePath + "'");
                    }

                    nohxi.ThrowValidationError(ex.Message.TrimEnd('.') + " '" + tunnel.CertificatePath + "'");
                }
            }

            // Null means no certificate setting was given; callers treat that as missing only for
            // TLS inbound protocols.
            return null;
        }

        // Formats a descriptive string about the tunnel definition for certificate loading errors or debugging.
        private static string DescribeCertificateSetting(Rebex.TlsProxy.Config.TlsProxyConfiguration.Tunnel tunnel, OptionNameFormatter naming)
        {
            if (string.IsNullOrEmpty(tunnel.Certificate))
            {
                return $"({naming.SettingKind} '{naming.GetName("Certificate")}')";
            }

            // Only the part before the first ';' is shown, so trailing options such as a password
            // are never written to logs.
            int separator = tunnel.Certificate.IndexOf(';');
            if (separator < 0)
            {
                return $"({naming.SettingKind} '{naming.GetName("Certificate")}', value: '{tunnel.Certificate}')";
            }

            return $"({naming.SettingKind} '{naming.GetName("Certificate")}', value: '{tunnel.Certificate.Substring(0, separator)}; ...')";
        }

        // Callback logic for certificate reload events, logging reload information and certificate details.
        private static void OnCertificateReloaded(CertificateReload reload)
        {
            // The old chain is handed to DeferredCertificateDisposal before logging, so that step runs even if
            // building the log values fails.
            DeferredCertificateDisposal.ReleaseChain(reload.OldChain);
            Log.Information("Certificate '{location:l}' reloaded. Using new certificate {thumb:l}: {cert:l}.",
                reload.Certificate.Location.Text,
                reload.NewChain.LeafCertificate.Thumbprint,
                reload.NewChain.LeafCertificate.GetSubjectName());
        }

        // Constructs a certificate selector that verifies the selected key and appends the intermediate certificates.
        private static CertificateChainSelector CreateCertificateSelector(List<Certificate> intermediates, bool useTls13, string description)
        {
            return (CertificateLocation location, IList<CertificateChain> candidates) => SelectCertificate(location, candidates, intermediates, useTls13, description);
        }

        // Selects a certificate, checks that its private key can sign and builds the chain with intermediate certificates.
        private static CertificateChain? SelectCertificate(CertificateLocation location, IList<CertificateChain> candidates, List<Certificate> intermediates, bool useTls13, string description)
        {
            // A null or certificate-less selection is passed on unchanged and left to the loader
            // to report.
            CertificateChain selected = CertificateLocation.SelectDefault(location, candidates);
            if (selected == null || selected.LeafCertificate == null)
            {
                return selected;
            }

            try
            {
                // A one-byte probe signature checks that the private key can actually sign before
                // the certificate is accepted; RSA keys under the TLS 1.3 flag are probed with PSS
                // padding.
                SignatureParameters signParameters = new SignatureParameters();
                if (useTls13 && selected.LeafCertificate.KeyAlgorithm == KeyAlgorithm.RSA)
                {
                    signParameters.PaddingScheme = SignaturePaddingScheme.Pss;
                }

                selected.LeafCertificate.Sign(SignProbe, signParameters);
            }
            catch (Exception ex)
            {
                Log.Warning("Certificate {location:l} not usable: {err:l}", description, ex.Message);
                // The rejected candidate is disposed here, since returning null means nothing else
                // takes ownership of it.
                selected.Dispose();
                return null;
            }

            // With no intermediates the selected key set is returned as is, keeping its original
            // chain.
            if (intermediates.Count == 0)
            {
                return selected;
            }

            // The new chain lists the selected certificate first and then the intermediates in
            // configuration order.
            CertificateChain chain = new CertificateChain();
            chain.Add(selected.LeafCertificate);
            foreach (Certificate intermediate in intermediates)
            {
                chain.Add(intermediate);
            }

            return chain;
        }

        /// <summary>
        /// Loads certificate and private key from certificate store.
        /// </summary>
        /// <param name="subject">Subject name of certificate</param>
        /// <returns>Certificate from store including the private key or null, if it cannot be found</returns>
        private static CertificateLocation? FindStoreCertificate(string subject)
        {
            using Rebex.TlsProxy.CertificateStoreCache stores = new Rebex.TlsProxy.CertificateStoreCache();
            (Certificate certificate, CertificateStoreLocation storeLocation) = TlsProxyTool.CertSelection.FindCertificate(stores, subject);

            if (certificate == null)
            {
                return null;
            }

            // Only the store location is needed; the found certificate is disposed and loaded
            // again through the location so the key comes with it.
            certificate.Dispose();

            // The store path is formed as cert:/<location>/My/<subject>, so only the personal
            // store is searched.
            return CertificateLocation.Parse($"cert:/{storeLocation}/My/{subject}", null);
        }
    }
    
    // WIN32 service wrapper class responsible for lifecycle management of the service's main runnable component.
    public class TlsProxyService : IWin32Service
    {
        private IDisposable? _runner;
        private readonly Func<IDisposable> _runnerFunc;


        // Initializes the service with the specified runner function; throws if runnerFunc is null.
        public TlsProxyService(Func<IDisposable> runnerFunc)
        {
            _runnerFunc = runnerFunc ?? throw new ArgumentNullException("runnerFunc");
        }

        // Starts the runner exactly once; the startup arguments are not used.
        public void Start(string[] startupArguments, ServiceStoppedCallback serviceStoppedCallback)
        {
            // A second Start while running is ignored, so the runner is never created twice.
            if (_runner != null)
            {
                return;
            }

            _runner = _runnerFunc();

            if (_runner == null)
            {
                // A null runner is rejected because Stop would then have nothing to dispose and
                // the service would not keep working.
                throw new InvalidOperationException("We expect long-running action.");
            }
        }

        // Stops the service execution by disposing the running runner target and clearing the internal reference
        public void Stop()
        {
            _runner?.Dispose();
            // Clearing the reference lets a later Start create a new runner.
            _runner = null;
        }

        // Gets the unique identifier or name used to register and identify the Windows service
        public string ServiceName => "RebexTlsProxy";
    }
}
