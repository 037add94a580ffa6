/*
 * Checks a loaded TlsProxyConfiguration in two layers. The FluentValidation rules in the
 * constructor run on the whole object: every section and array must be present, and log locations
 * must hold no invalid path characters. The static ValidateTunnel checks one tunnel at a time
 * (protocol pairing, deprecated and missing certificates, timeouts, DH key size, server names and
 * both endpoints), reports problems through nohxi.ThrowValidationError and builds qualified
 * setting names with an OptionNameFormatter.
 */
using System;
using System.IO;
using System.Collections.Generic;
using FluentValidation;
using System.ComponentModel.DataAnnotations;
using Rebex;
using Rebex.TlsProxy.Config;
using Rebex.TlsProxy.Logging;
using Rebex.TlsProxy.Licensing;
using System.Linq;
using System.Net;
using Rebex.TlsProxy.Cli;
using Rebex.TlsProxy.ConsoleApp;

namespace Rebex.TlsProxy.Config
{
public class TlsProxyConfigurationValidator : AbstractValidator<Rebex.TlsProxy.Config.TlsProxyConfiguration> {
        public TlsProxyConfigurationValidator() {
            RuleFor(x => x.IPFilter).NotNull();
            // The When guards keep the nested Allow/Deny and Access/Global rules from
            // dereferencing a null parent; a null parent is reported by the NotNull rule above it
            // instead.
            RuleFor(x => x.IPFilter.Allow).NotNull().When(x => x.IPFilter != null);
            RuleFor(x => x.IPFilter.Deny).NotNull().When(x => x.IPFilter != null);
            RuleFor(x => x.Logging).NotNull();
            RuleFor(x => x.Logging.Access).NotNull().When(x => x.Logging != null);
            RuleFor(x => x.Logging.Global).NotNull().When(x => x.Logging != null);
            RuleFor(x => x.Tunnels).NotNull();
            // Rejects null entries inside Tunnels; the contents of each tunnel are not checked by
            // these rules.
            RuleForEach(x => x.Tunnels).NotNull();

            // This rule always returns true. Any failure is reported by nohxi.ThrowValidationError inside the
            // lambda, not by the rule's result.
            RuleFor(x => x.Logging).Must((logging) => {
                var sectionName = "Logging";
                var locationName = "location";

                // Null sections and empty locations are skipped; a location holding any character
                // from Path.GetInvalidPathChars is reported as 'Logging.Access.location' or
                // 'Logging.Global.location'.
                if (!string.IsNullOrEmpty(logging?.Access?.LocationValue) && logging.Access.LocationValue.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                    nohxi.ThrowValidationError($"'{sectionName}.{"Access"}.{locationName}' contains invalid characters for path.");

                if (!string.IsNullOrEmpty(logging?.Global?.LocationValue) && logging.Global.LocationValue.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                    nohxi.ThrowValidationError($"'{sectionName}.{"Global"}.{locationName}' contains invalid characters for path.");

                return true;
            });
        }

        /// <summary>
        /// Checks one tunnel and reports the first problem through nohxi.ThrowValidationError. The names argument
        /// builds the qualified setting names used in messages.
        /// </summary>
        public static void ValidateTunnel(TlsProxyConfiguration.Tunnel tunnel, OptionNameFormatter names)
        {
            // These come first because every later check reads tunnel.In or tunnel.Out.
            if (tunnel.In == null) nohxi.ThrowValidationError("'" + names.GetName("In") + "' section must be specified");
            if (tunnel.Out == null)  nohxi.ThrowValidationError("'" + names.GetName("Out") + "' section must be specified");

            // Any non-empty deprecated certificate setting is reported with a pointer to
            // Certificate, even when Certificate itself is also set.
            if (!string.IsNullOrEmpty(tunnel.CertificatePath))  nohxi.ThrowValidationError($"The '{names.GetName("CertificatePath")}' is no longer supported, use '{names.GetName("Certificate")}' instead");
            if (!string.IsNullOrEmpty(tunnel.CertificateKeyPath))  nohxi.ThrowValidationError($"The '{names.GetName("CertificateKeyPath")}' is no longer supported, use '{names.GetName("Certificate")}' instead");
            if (!string.IsNullOrEmpty(tunnel.CertificatePassword)) nohxi.ThrowValidationError($"The '{names.GetName("CertificatePassword")}' is no longer supported, use '{names.GetName("Certificate")}' instead");

            // SMTPE is accepted only as an outbound protocol.
            if (tunnel.In.Protocol == Protocol.SMTPE) nohxi.ThrowValidationError($"'{ProtocolExtensions.GetName(tunnel.In.Protocol)}' is not valid for inbound '{"Protocol"}'");

            if (tunnel.Out.Protocol == Protocol.SMTPE && tunnel.In.Protocol != Protocol.Plain && tunnel.In.Protocol != Protocol.TLS) // SMTPE is still just TLS on the wire, be definitely secure
            {
                nohxi.ThrowValidationError($"'{ProtocolExtensions.GetName(tunnel.Out.Protocol)}' outbound protocol must be paired with either '{ProtocolExtensions.GetName(Protocol.Plain)}' or '{ProtocolExtensions.GetName(Protocol.TLS)}' inbound protocol");
            }
            // The "*" outbound address is accepted only when the inbound protocol passes
            // ProtocolExtensions.RequiresMultiServerName.
            if (tunnel.Out.Address == "*" && !ProtocolExtensions.RequiresMultiServerName(tunnel.In.Protocol))
                nohxi.ThrowValidationError($"Dynamic outbound address ('" + tunnel.Out.Address +  "') can be used only when inbound protocol is TLS capable");

            // Reported when the inbound protocol passes RequiresMultiServerName and Certificate is
            // null or empty.
            if (IsCertificateMissing(tunnel)) nohxi.ThrowValidationError($"'{names.GetName("Certificate")}' must be specified if using '{ProtocolExtensions.GetName(tunnel.In.Protocol)}' for inbound connection");
            
            // IdleTimeout must lie in 0..2147483: EnsureGreaterThan(value, -1) accepts 0 and
            // reports 'at least 0', EnsureLessThan(value, 2147484) reports 'at most 2147483'.
            // ConnectTimeout and NegotiateTimeout, when set, must lie in 1..2147483, and null
            // skips them.
            EnsureGreaterThan((int)tunnel.IdleTimeout, -1, names.GetName("IdleTimeout"));
            EnsureLessThan((int)tunnel.IdleTimeout, 2147484, names.GetName("IdleTimeout"));
            EnsureOptionalGreaterThan(tunnel.ConnectTimeout, 0, names.GetName("ConnectTimeout"));
            EnsureOptionalLessThan(tunnel.ConnectTimeout, 2147484, names.GetName("ConnectTimeout"));
            EnsureOptionalGreaterThan(tunnel.NegotiateTimeout, 0, names.GetName("NegotiateTimeout"));
            EnsureOptionalLessThan(tunnel.NegotiateTimeout, 2147484, names.GetName("NegotiateTimeout"));

            // Option-specific checks run before the endpoint checks, and the inbound endpoint is
            // checked before the outbound one.
            ValidateDHKeySize(tunnel, names);
            ValidateServerNames(tunnel, names);
            ValidateEndpoint(tunnel.In, true);
            ValidateEndpoint(tunnel.Out, false);
        }
        
        /// <summary>
        /// True only when the inbound protocol passes RequiresMultiServerName and Certificate is
        /// null or empty.
        /// </summary>
        public static bool IsCertificateMissing(TlsProxyConfiguration.Tunnel tunnel)
        {
            return ProtocolExtensions.RequiresMultiServerName(tunnel.In.Protocol) && string.IsNullOrEmpty(tunnel.Certificate);
        }
        
        /// <summary>
        /// Null or empty is accepted. Otherwise the inbound protocol must pass
        /// RequiresMultiServerName, a lone '*' with optional surrounding spaces is accepted, any
        /// other value containing '*' such as 'a,*' is reported, and a value of only commas and
        /// spaces such as ', ,' is reported as invalid.
        /// </summary>
        private static void ValidateServerNames(TlsProxyConfiguration.Tunnel tunnel, OptionNameFormatter names) {
            if (string.IsNullOrEmpty(tunnel.ServerNames)) return;

            if (!ProtocolExtensions.RequiresMultiServerName(tunnel.In.Protocol))
                nohxi.ThrowValidationError($"'{names.GetName("ServerNames")}' can be used only when using {ProtocolExtensions.GetMultiServerNameProtocols(" or ")} for inbound protocols");

            if (string.Equals(tunnel.ServerNames.Trim(), "*", System.StringComparison.Ordinal)) return;

            if (tunnel.ServerNames.IndexOf('*') >= 0)
                nohxi.ThrowValidationError($"Invalid '" + names.GetName("ServerNames") + "' - names with asterisk '*' are not supported. The asterisk '*' must be used separately only, in such case it means 'default fallback'");

            if (tunnel.ServerNames.Replace(',', ' ').Trim().Length == 0)
                nohxi.ThrowValidationError($"Invalid '" + names.GetName("ServerNames") + "' value");
        }
         
        /// <summary>
        /// Strict bound: the limit itself fails, so the message prints limit+1 as the smallest
        /// allowed value; e.g. limit 0 gives 'must be at least 1'. EnsureLessThan mirrors this with
        /// limit-1.
        /// </summary>
        private static void EnsureGreaterThan(int value, int limit, string name) 
        {
            if (value <= limit)
                nohxi.ThrowValidationError($"'" + name + "' must be at least " + (limit+1));
        }

        /// <summary>
        /// Null means the option is unset and passes without any range check.
        /// </summary>
        private static void EnsureOptionalGreaterThan(int? value, int limit, string name) {
            if (value.HasValue) EnsureGreaterThan(value.Value, limit, name);
        }

        private static void EnsureLessThan(int value, int limit, string name) 
        {
            if (!(value < limit))
                nohxi.ThrowValidationError($"'" + name + "' must be at most " + (limit-1));
        }

        private static void EnsureOptionalLessThan(int? value, int limit, string name) {
            if (value.HasValue) EnsureLessThan(value.Value, limit, name);
        }

        private static void ValidateDHKeySize(TlsProxyConfiguration.Tunnel tunnel, OptionNameFormatter names) {
            if (tunnel.DHKeySize.HasValue)
            {
                // Only these exact values pass; an omitted dhKeySize skips the check, while a
                // value such as 2000 is reported along with the list.
                int[] allowedSizes = { 1024, 2048, 3072, 4096, 6144, 8192 };
                bool isAllowed = allowedSizes.Any(size => size == tunnel.DHKeySize.GetValueOrDefault());
                if (!isAllowed) nohxi.ThrowValidationError($"'" + names.GetName("DHKeySize") + "' must be either empty or one of: " + String.Join(",", allowedSizes));
            }
        }

        private static void ValidateEndpoint(TlsProxyConfiguration.Endpoint endpoint, bool isInbound) 
        {
            if (isInbound) {
                // Inbound address may be empty, 'localhost' in any letter case, or anything
                // IPAddress.TryParse accepts; other host names are reported.
                if (!string.IsNullOrEmpty(endpoint.Address) && !string.Equals(endpoint.Address, "localhost", StringComparison.OrdinalIgnoreCase)) {
                    IPAddress address;
                    if (!IPAddress.TryParse(endpoint.Address, out address))
                        nohxi.ThrowValidationError($"Inbound 'Address' must be either empty or 'localhost' or valid IP address");
                }
            }
            else {
                // Outbound address only needs to be non-blank; '*' passes here and is limited by
                // ValidateTunnel.
                if (string.IsNullOrWhiteSpace(endpoint.Address))
                    nohxi.ThrowValidationError($"Outbound 'Address' must be specified");
            }

            var direction = isInbound ? "Inbound" : "Outbound";
            
            // HasValue is tested before Port because the Port getter reads PortValue.Value; values
            // such as 0 or 70000 fall outside 1..65535.
            if (!endpoint.PortValue.HasValue) nohxi.ThrowValidationError(direction + " 'Port' must be specified");
            if (endpoint.Port < 1 || endpoint.Port > 65535) nohxi.ThrowValidationError(direction + " 'Port' must be a number between 1 and 65535");
        }
    }
}
