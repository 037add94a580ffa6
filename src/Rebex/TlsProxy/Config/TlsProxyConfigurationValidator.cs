/*
 * Checks a loaded proxy configuration in two layers. The FluentValidation rules set in the
 * constructor require the IPFilter, Logging and Tunnels sections and their subsections, non-null
 * tunnel entries, and log locations free of invalid path characters. ValidateTunnel is a separate
 * static pass over one tunnel covering sections, retired certificate settings, protocol pairings,
 * timeouts, key size, server names and endpoints, reporting each problem through
 * nohxi.ThrowValidationError. Setting names in messages come from the INameProvider, so they match
 * what the user wrote.
 */
using FluentValidation;
using Rebex.TlsProxy.Config;
using System;
using System.Linq;
using System.Net;

namespace Rebex.TlsProxy.Config {
    public class TlsProxyConfigurationValidator : AbstractValidator<TlsProxyConfiguration> {
        public TlsProxyConfigurationValidator() {
            RuleFor(x => x.IPFilter).NotNull();
            // FluentValidation keeps evaluating later rules after a failed NotNull by default, so
            // these nested selectors run only when their section is there.
            RuleFor(x => x.IPFilter.Allow).NotNull().When(x => x.IPFilter != null);
            RuleFor(x => x.IPFilter.Deny).NotNull().When(x => x.IPFilter != null);
            RuleFor(x => x.Logging).NotNull();
            RuleFor(x => x.Logging.Access).NotNull().When(x => x.Logging != null);
            RuleFor(x => x.Logging.Global).NotNull().When(x => x.Logging != null);

            RuleFor(x => x.Tunnels).NotNull();
            RuleForEach(x => x.Tunnels).NotNull();

            // HandlePaths reports problems itself and always returns true, so this rule never
            // fails through its result; its null-conditional chains leave a missing Logging
            // section to the NotNull rule above.
            RuleFor(x => x.Logging).Must(HandlePaths);
        }

        public static void ValidateTunnel(TlsProxyConfiguration.Tunnel tunnel, INameProvider configValueProvider) {
            // The In and Out checks come first because every later check reads tunnel.In.Protocol
            // or the endpoints.
            if (tunnel.In == null) nohxi.ThrowValidationError($"'{configValueProvider.GetName(nameof(tunnel.In))}' section must be specified");
            if (tunnel.Out == null) nohxi.ThrowValidationError($"'{configValueProvider.GetName(nameof(tunnel.Out))}' section must be specified");

            // The separate certificate path, key path and password settings are rejected whenever
            // set, pointing the user to the single Certificate setting.
            if (!String.IsNullOrEmpty(tunnel.CertificatePath)) nohxi.ThrowValidationError($"The '{configValueProvider.GetName(nameof(tunnel.CertificatePath))}' is no longer supported, use '{configValueProvider.GetName(nameof(tunnel.Certificate))}' instead");
            if (!String.IsNullOrEmpty(tunnel.CertificateKeyPath)) nohxi.ThrowValidationError($"The '{configValueProvider.GetName(nameof(tunnel.CertificateKeyPath))}' is no longer supported, use '{configValueProvider.GetName(nameof(tunnel.Certificate))}' instead");
            if (!String.IsNullOrEmpty(tunnel.CertificatePassword)) nohxi.ThrowValidationError($"The '{configValueProvider.GetName(nameof(tunnel.CertificatePassword))}' is no longer supported, use '{configValueProvider.GetName(nameof(tunnel.Certificate))}' instead");

            if (tunnel.In.Protocol == Protocol.SMTPE) nohxi.ThrowValidationError($"'{ProtocolExtensions.GetName(Protocol.SMTPE)}' is not valid for inbound '{nameof(tunnel.In.Protocol)}'");
            // SMTPE is outbound-only, and outbound SMTPE accepts only Plain or TLS inbound;
            // inbound SMTPE is rejected by the first check whatever the outbound side is.
            if (tunnel.Out.Protocol == Protocol.SMTPE && tunnel.In.Protocol != Protocol.Plain && tunnel.In.Protocol != Protocol.TLS) nohxi.ThrowValidationError($"'{ProtocolExtensions.GetName(Protocol.SMTPE)}' outbound protocol must be paired with either '{ProtocolExtensions.GetName(Protocol.Plain)}' or '{ProtocolExtensions.GetName(Protocol.TLS)}' inbound protocol");

            if (tunnel.Out.Address == "*" && !tunnel.In.Protocol.RequiresMultiServerName()) nohxi.ThrowValidationError("Dynamic outbound address ('" + tunnel.Out.Address + "') can be used only when inbound protocol is TLS capable");
            if (IsSpecificCertificateRequired(tunnel)) nohxi.ThrowValidationError($"'{configValueProvider.GetName(nameof(tunnel.Certificate))}' must be specified if using '{ProtocolExtensions.GetName(tunnel.In.Protocol)}' for inbound connection");

            // IdleTimeout may be 0 (threshold -1 means values from 0 upward), while the other
            // timeouts must be at least 1.
            EnsureGreaterThan((int)tunnel.IdleTimeout, -1, configValueProvider.GetName(nameof(tunnel.IdleTimeout)));
            // Upper bound shared by all three timeouts: the largest accepted value is 2147483.
            EnsureLessThan((int)tunnel.IdleTimeout, 2147484, configValueProvider.GetName(nameof(tunnel.IdleTimeout)));
            EnsureGreaterThan(tunnel.ConnectTimeout, 0, configValueProvider.GetName(nameof(tunnel.ConnectTimeout)));
            EnsureLessThan(tunnel.ConnectTimeout, 2147484, configValueProvider.GetName(nameof(tunnel.ConnectTimeout)));
            EnsureGreaterThan(tunnel.NegotiateTimeout, 0, configValueProvider.GetName(nameof(tunnel.NegotiateTimeout)));
            EnsureLessThan(tunnel.NegotiateTimeout, 2147484, configValueProvider.GetName(nameof(tunnel.NegotiateTimeout)));

            ValidateDHKeySize(tunnel, configValueProvider);
            ValidateServerNames(tunnel, configValueProvider);
            ValidateEndpoint(tunnel.In, true);
            ValidateEndpoint(tunnel.Out, false);
        }

        public static bool IsSpecificCertificateRequired(TlsProxyConfiguration.Tunnel tunnel) {
            // True when the inbound protocol reports RequiresMultiServerName but no Certificate is
            // set; an empty string counts as missing.
            return tunnel.In.Protocol.RequiresMultiServerName() && string.IsNullOrEmpty(tunnel.Certificate);
        }

        private static void ValidateServerNames(TlsProxyConfiguration.Tunnel tunnel, INameProvider configValueProvider) {
            // An empty value skips all checks; any non-empty value needs an inbound protocol that
            // reports RequiresMultiServerName.
            if (String.IsNullOrEmpty(tunnel.ServerNames)) return;
            if (!tunnel.In.Protocol.RequiresMultiServerName()) {
                nohxi.ThrowValidationError($"'{configValueProvider.GetName(nameof(tunnel.ServerNames))}' can be used only when using {ProtocolExtensions.GetMultiServerNameProtocols(" or ")} for inbound protocols");
            }
            // A lone '*', surrounding whitespace ignored, is the accepted fallback; any other use
            // of '*', such as '*.host' or 'a,*', is rejected next.
            if (String.Equals(tunnel.ServerNames.Trim(), "*", StringComparison.Ordinal)) return;
            if (tunnel.ServerNames.IndexOf('*') >= 0) nohxi.ThrowValidationError("Invalid '" + configValueProvider.GetName(nameof(tunnel.ServerNames)) + "' - names with asterisk '*' are not supported. The asterisk '*' must be used separately only, in such case it means 'default fallback'");
            // Catches lists made only of commas and spaces: ' , ,' becomes four spaces after the
            // commas are replaced and trims to empty.
            if (tunnel.ServerNames.Replace(',', ' ').Trim().Length == 0) nohxi.ThrowValidationError("Invalid '" + configValueProvider.GetName(nameof(tunnel.ServerNames)) + "' value");
        }

        /// <summary>
        /// The value must be strictly above threshold, so the message names threshold + 1 as the
        /// minimum; threshold 0 gives 'at least 1'.
        /// </summary>
        private static void EnsureGreaterThan(int value, int threshold, string name) {
            if (value <= threshold) nohxi.ThrowValidationError($"'{name}' must be at least {threshold + 1}");
        }

        private static void EnsureGreaterThan(int? value, int threshold, string name) {
            if (value != null) EnsureGreaterThan(value.Value, threshold, name);
        }

        private static void EnsureLessThan(int value, int threshold, string name) {
            // The value must be strictly below threshold, so 2147484 yields 'at most 2147483'.
            if (value >= threshold) nohxi.ThrowValidationError($"'{name}' must be at most {threshold - 1}");
        }

        private static void EnsureLessThan(int? value, int threshold, string name) {
            if (value != null) EnsureLessThan(value.Value, threshold, name);
        }

        private static void ValidateDHKeySize(TlsProxyConfiguration.Tunnel tunnel, INameProvider configValueProvider) {
            // A null key size is accepted; otherwise only the listed sizes pass, so 2000 or 512 is
            // rejected.
            if (tunnel.DHKeySize != null) {
                var allowed = new[] { 1024, 2048, 3072, 4096, 6144, 8192 };

                if (!allowed.Any(a => a == tunnel.DHKeySize)) {
                    nohxi.ThrowValidationError("'" + configValueProvider.GetName(nameof(tunnel.DHKeySize)) + "' must be either empty or one of: " + string.Join(",", allowed));
                }
            }
        }

        private static void ValidateEndpoint(TlsProxyConfiguration.Endpoint endpoint, bool inbound) {
            if (inbound) {
                // Inbound address may be empty, 'localhost' in any letter case, or text
                // IPAddress.TryParse accepts; other host names fail.
                if (!string.IsNullOrEmpty(endpoint.Address) && !string.Equals(endpoint.Address, "localhost", StringComparison.OrdinalIgnoreCase)) {
                    IPAddress addr;
                    if (!IPAddress.TryParse(endpoint.Address, out addr)) nohxi.ThrowValidationError("Inbound 'Address' must be either empty or 'localhost' or valid IP address");
                }
            } else {
                // The outbound address needs a non-whitespace character; '*' passes here and is
                // limited earlier in ValidateTunnel.
                if (string.IsNullOrWhiteSpace(endpoint.Address)) nohxi.ThrowValidationError("Outbound 'Address' must be specified");
            }

            var name = inbound ? "Inbound" : "Outbound";
            // PortValue tells whether a port was given at all; after that, Port is held to 1
            // through 65535, so 0 or 70000 fails.
            if (!endpoint.PortValue.HasValue) nohxi.ThrowValidationError(name + " 'Port' must be specified");
            if (endpoint.Port < 1 || endpoint.Port > 65535) nohxi.ThrowValidationError(name + " 'Port' must be a number between 1 and 65535");
        }

        private static bool HandlePaths(LoggingSection logging) {
            String target = "Logging";
            string loc = "location";
            // Only non-empty locations are tested against Path.GetInvalidPathChars; a null Access
            // or Global section skips its check here.
            if (!string.IsNullOrEmpty(logging?.Access?.LocationValue) && logging.Access.LocationValue.IndexOfAny(System.IO.Path.GetInvalidPathChars()) >= 0) nohxi.ThrowValidationError($"'{target}.{nameof(logging.Access)}.{loc}' contains invalid characters for path.");
            if (!string.IsNullOrEmpty(logging?.Global?.LocationValue) && logging.Global.LocationValue.IndexOfAny(System.IO.Path.GetInvalidPathChars()) >= 0) nohxi.ThrowValidationError($"'{target}.{nameof(logging.Global)}.{loc}' contains invalid characters for path.");
            return true;
        }
    }
}
