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
        /// Key-set flag raised only when the tunnel side allows TLS 1.3 and cleared otherwise, so
        /// the loaded key matches the protocol versions in use.
        /// </summary>
        private const Rebex.Security.Certificates.KeySetOptions Tls13KeySetOption = Rebex.Security.Certificates.KeySetOptions.AlwaysCng;

        /// <summary>
        /// One-byte buffer signed by the chain selector to prove the private key can actually sign
        /// before the certificate is accepted.
        /// </summary>
        private static readonly byte[] SignatureProbeData = new byte[1];

        /// <summary>
        /// A null validate counts as true, so callers that pass nothing get the validating context.
        /// </summary>
        private static bsguv GetContext(bool? validate)
        {
            return validate ?? true ? EnabledContext : DisabledContext;
        }
        private static readonly bsguv EnabledContext = new bsguv(true);
        private static readonly bsguv DisabledContext = new bsguv(false);
        public static IEnumerable<smioz> GetTunnelDefinitions(List<qyast> tunnels, bool validate = true)
        {
            return MergeTunnelDefinitions(tunnels, validate).Values;
        }

        /// <summary>
        /// Tunnels sharing one IPEndPoint are merged into a single listener; the first tunnel at an
        /// endpoint creates it. A tunnel failing validation is logged and skipped, and the rest are
        /// still processed.
        /// </summary>
        public static Dictionary<IPEndPoint, smioz> MergeTunnelDefinitions(List<qyast> tunnels, bool validate = true)
        {
            Dictionary<IPEndPoint, smioz> endpoints = new Dictionary<IPEndPoint, smioz>();
            foreach (qyast tunnel in tunnels)
            {
                try
                {
                    // A later tunnel on an endpoint already seen is added to the existing listener
                    // instead of opening a second one on the same address.
                    if (endpoints.TryGetValue(tunnel.jmkbr, out smioz listener))
                        listener.kpgql(tunnel);
                    else
                    {
                        smioz newListener = new smioz(tunnel.jmkbr, GetContext(validate));
                        newListener.kpgql(tunnel);
                        // Add runs only after kpgql succeeds, so a tunnel rejected by validation
                        // leaves no empty listener behind.
                        endpoints.Add(tunnel.jmkbr, newListener);
                    }
                }
                catch (FluentValidation.ValidationException ex)
                {
                    Log.Error($"Invalid tunnel definition {tunnel}: {ex.Message}.");
                    continue;
                }
            }
            return endpoints;
        }

        /// <summary>
        /// Parses one tunnel but keeps its position in the configuration, so log messages show the
        /// original index.
        /// </summary>
        public static List<qyast> CreateInboundDefinitions(Rebex.TlsProxy.Config.TlsProxyConfiguration.Tunnel tunnel, int index, bool loadCertificates, bool? validate)
        {
            return ParseTunnels(new[] { tunnel }, index, loadCertificates, validate);
        }

        public static List<qyast> CreateInboundDefinitions(Rebex.TlsProxy.Config.TlsProxyConfiguration.Tunnel[] tunnels, bool loadCertificates, bool? validate)
        {
            return ParseTunnels(tunnels, 0, loadCertificates, validate);
        }

        /// <summary>
        /// Descriptions take the form "#3" or "#3 'web'" with index = firstIndex + k. A validation
        /// failure drops only that tunnel; the others are still returned.
        /// </summary>
        private static List<qyast> ParseTunnels(Rebex.TlsProxy.Config.TlsProxyConfiguration.Tunnel[] tunnels, int firstIndex, bool loadCertificates, bool? validate)
        {
            bsguv context = GetContext(validate);
            List<qyast> result = new List<qyast>();
            for (int k = 0; k < tunnels.Length; ++k)
            {
                var tunnel = tunnels[k];
                int index = firstIndex + k;
                string description = string.IsNullOrEmpty(tunnel.Name) ? $"#{index}" : $"#{index} '{tunnel.Name}'";
                try
                {
                    // Deprecation warnings are reported only when the caller passed an explicit
                    // validate value, not when it passed null.
                    AddTunnel(tunnel, description, result, loadCertificates, context, validate.HasValue);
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
        /// Empty or whitespace means every interface on both families, and "localhost" means both
        /// loopbacks, so one definition can yield two tunnels. Anything else must parse as a single
        /// IP address.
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
                gqhbd.tdxwb($"Not a valid IP address ({address})");
        }

        /// <summary>
        /// Appends one tunnel per listen address. Certificates are loaded once and shared by every
        /// address produced from this definition.
        /// </summary>
        private static void AddTunnel(Rebex.TlsProxy.Config.TlsProxyConfiguration.Tunnel tunnel, string description, List<qyast> result, bool loadCertificates, bsguv context, bool reportDeprecated)
        {
            if (reportDeprecated)
            {
                // The deprecated settings are still honoured further down; here they are only
                // reported.
                if (!string.IsNullOrEmpty(tunnel.CertificatePath))
                    Log.Error("The {key} is deprecated. Use {cert} instead (run '{help:l}' for syntax details).", context.jfllu("CertificatePath"), context.jfllu("Certificate"), xilid.dhvsc(typeof(Rebex.TlsProxy.ConsoleApp.Cli.CertInfoCliOptions)) + " -?");
                if (!string.IsNullOrEmpty(tunnel.CertificateKeyPath))
                    Log.Error("The {key} is deprecated. Use {cert} instead (run '{help:l}' for syntax details).", context.jfllu("CertificateKeyPath"), context.jfllu("Certificate"), xilid.dhvsc(typeof(Rebex.TlsProxy.ConsoleApp.Cli.CertInfoCliOptions)) + " -?");
                if (!string.IsNullOrEmpty(tunnel.CertificatePassword))
                    Log.Error("The {key} is deprecated. Use {cert} instead (run '{help:l}' for syntax details).", context.jfllu("CertificatePassword"), context.jfllu("Certificate"), xilid.dhvsc(typeof(Rebex.TlsProxy.ConsoleApp.Cli.CertInfoCliOptions)) + " -?");
                twgvv.hsyph(tunnel, context);
            }
            yuhgk serverCertificate = null;
            yuhgk clientCertificate = null;
            if (loadCertificates)
            {
                serverCertificate = LoadServerCertificate(tunnel, context);
                // A TLS inbound protocol needs a server certificate with hzbhi set. A missing one
                // fails, while a certificate that fails validation only logs a warning.
                if (vnstp.jimym(tunnel.In.Protocol))
                {
                    if (serverCertificate == null || serverCertificate.hzbhi == null)
                        gqhbd.tdxwb("No suitable certificate found - certificate is required for inbound connections using TLS");
                    Rebex.Security.Certificates.ValidationResult validation = gxsmy.ykjea(serverCertificate.hzbhi, jsxii.AllowCodeSigning);
                    if (!validation.Valid)
                        Log.Warning($"Tunnel definition {description} specified invalid certificate ({validation.Status}).");
                }
                // The outbound client certificate follows the Out side's TLS versions, which may
                // differ from the In side.
                if (!string.IsNullOrEmpty(tunnel.OutClientCertificate))
                {
                    try
                    {
                        var options = new tqraq();
                        if ((tunnel.Out.TlsVersions & Rebex.TlsProxy.TlsVersion.Tls13) == Rebex.TlsProxy.TlsVersion.Tls13)
                            options.ctbyr |= Tls13KeySetOption;
                        else
                            options.ctbyr &= ~Tls13KeySetOption;

                        clientCertificate = ywqtr.gdoya.jtjsx(tunnel.OutClientCertificate, options);
                    }
                    catch (uslqg ex)
                    {
                        int separator = tunnel.OutClientCertificate.IndexOf(';');
                        gqhbd.tdxwb(ex.Message.TrimEnd('.') + " (" + context.jfllu("OutClientCertificate") + ": " + (separator < 0 ? tunnel.OutClientCertificate : tunnel.OutClientCertificate.Substring(0, separator) + "; ...") + ")");
                    }
                }
            }
            foreach (IPAddress address in GetListenAddresses(tunnel.In.Address))
            {
                result.Add(CreateTunnel(tunnel, description, address, serverCertificate, clientCertificate));
            }
        }

        private static qyast CreateTunnel(Rebex.TlsProxy.Config.TlsProxyConfiguration.Tunnel tunnel, string description, IPAddress address, yuhgk serverCertificate, yuhgk clientCertificate)
        {
            // A null name becomes an empty string so the tunnel always has a non-null name.
            return new qyast(tunnel, description, tunnel.Name ?? "", address, tunnel.Out.Address, serverCertificate, clientCertificate);
        }

        /// <summary>
        /// Tries Certificate first, then a legacy certificate-store lookup on the same value, then
        /// the deprecated CertificatePath settings. Returns null when none of them is set.
        /// </summary>
        private static yuhgk LoadServerCertificate(Rebex.TlsProxy.Config.TlsProxyConfiguration.Tunnel tunnel, bsguv context)
        {
            var intermediates = new List<hgvwv>();
            foreach (string item in tunnel.IntermediateCertificates ?? Array.Empty<string>())
            {
                try
                {
                    // Only the first certificate in each intermediate chain (xmcyh) is kept; the
                    // chain selector appends them after the leaf.
                    var source = rixod.hfuvw(item, null);
                    var chain = source.iwlxx(new tqraq { afjch = false });

                    intermediates.Add(chain.xmcyh);
                }
                catch (uslqg ex)
                {
                    gqhbd.tdxwb($"Could not load intermediate certificate '{item}': {ex.Message.TrimEnd('.')}");
                }
            }

            var tls13 = (tunnel.In.TlsVersions & Rebex.TlsProxy.TlsVersion.Tls13) == Rebex.TlsProxy.TlsVersion.Tls13;
            var options = new tqraq
            {
                rclnw = CreateChainSelector(intermediates, tls13, DescribeCertificateSetting(tunnel, context))
            };
            if (tls13)
                options.ctbyr |= Tls13KeySetOption;
            else
                options.ctbyr &= ~Tls13KeySetOption;

            if (!string.IsNullOrEmpty(tunnel.Certificate))
            {
                try
                {
                    var certificate = ywqtr.gdoya.jtjsx(tunnel.Certificate, options);
                    // Only certificates loaded here get the reload callback, so replacing the
                    // certificate on disk re-logs the new thumbprint.
                    certificate.xlqea = OnCertificateReloaded;
                    return certificate;
                }
                catch (uslqg ex)
                {
                    rixod location = null;
                    // A store reference or a rooted path counts as explicit, so its error is
                    // final. Other values fall through to the deprecated store lookup below.
                    if (rixod.kjpfg(tunnel.Certificate, ref location, null))
                        if (location.dgiei == svqku.StoreOption || Path.IsPathRooted(location.kmpzq))
                        {
                            if (ex.qvxgo == wugda.NoSuitableCertificateFound)
                                gqhbd.tdxwb("No suitable certificate found " + DescribeCertificateSetting(tunnel, context));
                            gqhbd.tdxwb(ex.Message.TrimEnd('.') + " " + DescribeCertificateSetting(tunnel, context));
                        }

                    Log.Warning("No suitable certificate found " + DescribeCertificateSetting(tunnel, context) + ", trying to locate certificate using deprecated logic.");
                }

                // Deprecated lookup that treats the Certificate value as a name inside the
                // certificate stores.
                try
                {
                    var storeCertificate = LocateInCertificateStores(tunnel.Certificate);
                    if (storeCertificate == null)
                        gqhbd.tdxwb("No suitable certificate found " + DescribeCertificateSetting(tunnel, context));
                    var certificate = ywqtr.gdoya.noxvj(storeCertificate, options);

                    certificate.xlqea = OnCertificateReloaded;
                    return certificate;
                }
                catch (uslqg ex)
                {
                    if (ex.qvxgo == wugda.NoSuitableCertificateFound)
                        gqhbd.tdxwb("No suitable certificate found " + DescribeCertificateSetting(tunnel, context));
                    gqhbd.tdxwb(ex.Message.TrimEnd('.') + " " + DescribeCertificateSetting(tunnel, context));
                }
            }
            if (!string.IsNullOrEmpty(tunnel.CertificatePath))
            {
                // Builds a combined spec, e.g. "a.pem; key=a.key; pwd=x", from the three
                // deprecated settings.
                string text = zlxgr.shokl(tunnel.CertificatePath);
                if (!string.IsNullOrEmpty(tunnel.CertificateKeyPath))
                    text = text + "; key=" + zlxgr.shokl(tunnel.CertificateKeyPath);
                if (!string.IsNullOrEmpty(tunnel.CertificatePassword))
                    text = text + "; pwd=" + zlxgr.shokl(tunnel.CertificatePassword);
                try
                {
                    var certificate = ywqtr.gdoya.jtjsx(text, options);
                    certificate.xlqea = OnCertificateReloaded;
                    return (certificate);
                }
                catch (uslqg ex)
                {
                    // The checks run in order and each may end loading, so the specific messages
                    // are tried before the generic one on the last line.
                    if (ex.qvxgo == wugda.KeyNotFound)
                        gqhbd.tdxwb("The specified certificate has no associated private key, which is required for Server Authentication '" + tunnel.CertificatePath + "'");
                    if (ex.qvxgo == wugda.KeyLoadError || ex.qvxgo == wugda.KeyAlgorithmMismatch)
                        gqhbd.tdxwb(ex.Message.TrimEnd('.') + " '" + tunnel.CertificateKeyPath + "'");
                    if (ex.qvxgo == wugda.NoSuitableCertificateFound)
                        gqhbd.tdxwb("No suitable certificate found '" + tunnel.CertificatePath + "'");
                    gqhbd.tdxwb(ex.Message.TrimEnd('.') + " '" + tunnel.CertificatePath + "'");
                }
            }
            return null;

        }

        /// <summary>
        /// Anything after the first ';' is shown as "; ..." so values such as passwords in the spec
        /// are kept out of messages.
        /// </summary>
        private static string DescribeCertificateSetting(Rebex.TlsProxy.Config.TlsProxyConfiguration.Tunnel tunnel, bsguv context)
        {
            if (string.IsNullOrEmpty(tunnel.Certificate))
                return $"({context.iuoin} '{context.jfllu("Certificate")}')";
            int i = tunnel.Certificate.IndexOf(';');
            return i < 0 ? $"({context.iuoin} '{context.jfllu("Certificate")}', value: '{tunnel.Certificate}')" : $"({context.iuoin} '{context.jfllu("Certificate")}', value: '{tunnel.Certificate.Substring(0, i)}; ...')";
        }

        /// <summary>
        /// Wraps the default chain choice with a signing test. TLS 1.3 with an RSA key is tested
        /// with PSS padding, since that is the padding that protocol needs. A chain that cannot
        /// sign is disposed and rejected with a warning.
        /// </summary>
        private static vycsz CreateChainSelector(List<hgvwv> intermediates, bool tls13, string location)
        {
            return delegate (rixod source, IList<havyd> chains)
            {
                var chain = rixod.xdngg(source, chains);
                if (chain == null || chain.xmcyh == null)
                    return chain;

                try
                {
                    var parameters = new juvpc();
                    if (tls13 && chain.xmcyh.cmvfd == Rebex.Security.Certificates.KeyAlgorithm.RSA)
                        parameters.boqgj = Rebex.Security.Cryptography.SignaturePaddingScheme.Pss;
                    chain.xmcyh.cfojn(SignatureProbeData, parameters);
                }
                catch (Exception ex)
                {
                    Log.Warning("Certificate {location:l} not usable: {err:l}", location, ex.Message);
                    chain.Dispose();
                    return null;
                }

                // With no intermediates configured, the chain found by the default choice is used
                // as it is.
                if (intermediates.Count == 0)
                    return chain;

                // The leaf is followed by the configured intermediates in configuration order,
                // replacing whatever chain came with the source.
                var fullChain = new havyd();
                fullChain.etute(chain.xmcyh);
                foreach (hgvwv intermediate in intermediates)
                    fullChain.etute(intermediate);
                return fullChain;
            };
        }
        private static void OnCertificateReloaded(bvfgx args)
        {
            ggdry.knbmt(args.duuwx);

            Log.Information("Certificate '{location:l}' reloaded. Using new certificate {thumb:l}: {cert:l}.", args.npvjr.bltuu.lgvxp, args.ffmat.xmcyh.jglgf, args.ffmat.xmcyh.fquxe());
        }

        /// <summary>
        /// The found certificate serves only as an existence check and is disposed. The returned
        /// cert:/ location points at the My store where it was found.
        /// </summary>
        private static rixod LocateInCertificateStores(string certificateName)
        {
            using (var stores = new avusb())
            {
                var (certificate, storeLocation) = uiuhr.brvnk(stores, certificateName);
                if (certificate == null)
                    return null;

                certificate.Dispose();
                return rixod.hfuvw($"cert:/{storeLocation}/My/{certificateName}", null);
            }
        }
    }
}
