/*
 * Static lookup tables classify Protocol values by encryption and server-name needs, and give
 * display names. The class also parses log levels, value encodings and comma-separated lists of
 * certificate checks, TLS versions and cipher suites. Certificate-check and TLS-version text goes
 * through the generic ParseFlags and FormatFlags, driven by name/value tables whose order sets the
 * output order. Describe builds a short label from a protocol and its TLS versions.
 */
using Rebex.Net;
using Rebex.TlsProxy.Configuration.Model;
using Serilog.Events;
using System.Text;

namespace Rebex.TlsProxy;

public static class ProtocolExtensions
{
    /// <summary>
    /// Used by IsEncrypted, and therefore by Describe to decide whether to append a version list.
    /// </summary>
    private static readonly Protocol[] encryptedProtocols =
        [
          Protocol.TLS,
          Protocol.SMTPE,
          Protocol.HTTPS
        ];

    /// <summary>
    /// Membership here is the sole test used by RequiresSecondServerName.
    /// </summary>
    private static readonly Protocol[] secondServerNameProtocols =
        [
          Protocol.HTTP,
          Protocol.HTTPS
        ];

    /// <summary>
    /// Used by RequiresMultiServerName and GetMultiServerNameProtocols; the array order is the
    /// order of the listed names.
    /// </summary>
    private static readonly Protocol[] multiServerNameProtocols =
        [
          Protocol.TLS,
          Protocol.HTTPS
        ];

    /// <summary>
    /// Any protocol missing from this map makes GetMultiServerNameProtocol throw.
    /// </summary>
    private static readonly Dictionary<Protocol, string> multiServerNameProtocolOption = new()
    {
        { Protocol.TLS, "SNI" },
        { Protocol.HTTPS, "SNI" },
    };

    /// <summary>
    /// Both listed protocols map to false, so MultiServerNameRequired currently never returns true
    /// without throwing.
    /// </summary>
    private static readonly Dictionary<Protocol, bool> multiServerNameRequired = new()
    {
        { Protocol.TLS, false },
        { Protocol.HTTPS, false },
    };

    /// <summary>
    /// Name table for ParseFlags and FormatFlags; parsing matches names case-insensitively, and
    /// formatting emits names in this order.
    /// </summary>
    private static readonly Tuple<string, CertificateCheck>[] certificateCheckNames =
        [
          new Tuple<string, CertificateCheck> ("AcceptAll", CertificateCheck.AcceptAll),
          new Tuple<string, CertificateCheck> ("SkipRevocationCheck", CertificateCheck.SkipRevocationCheck),
          new Tuple<string, CertificateCheck> ("IgnoreInvalidTime", CertificateCheck.IgnoreInvalidTime),
          new Tuple<string, CertificateCheck> ("IgnoreCommonNameMismatch", CertificateCheck.IgnoreCommonNameMismatch)
        ];

    /// <summary>
    /// Name table for TLS versions; the order here gives the order in strings such as
    /// "TLS12,TLS13".
    /// </summary>
    private static readonly Tuple<string, TlsVersions>[] tlsVersionNames =
        [
          new Tuple<string, TlsVersions> ("SSL30", TlsVersions.Ssl30),
          new Tuple<string, TlsVersions> ("TLS10", TlsVersions.Tls10),
          new Tuple<string, TlsVersions> ("TLS11", TlsVersions.Tls11),
          new Tuple<string, TlsVersions> ("TLS12", TlsVersions.Tls12),
          new Tuple<string, TlsVersions> ("TLS13", TlsVersions.Tls13)
        ];

    /// <summary>
    /// Keys match case-insensitively, and ParseCipherSuites checks these aliases before individual
    /// suite names.
    /// </summary>
    private static readonly Dictionary<string, TlsCipherSuite> cipherSuiteAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        { "DEFAULT", nohxi.DefaultCipherSuites },
        { "ALL", nohxi.AllCipherSuites },
        { "COMMON", nohxi.CommonCipherSuites },
        { "SECURE", nohxi.SecureCipherSuites },
        { "FAST", nohxi.FastCipherSuites },
        { "WEAK", nohxi.WeakCipherSuites },
        { "VULNERABLE", nohxi.VulnerableCipherSuites },
    };

    public static IEnumerable<string> CipherSuiteAliases => cipherSuiteAliases.Keys;

    public static string GetMultiServerNameProtocols (string separator)
    {
        // The empty seed keeps a separator off the front; with separator " or " the result is "TLS
        // or HTTPS".
        return multiServerNameProtocols.Aggregate ("", (text, protocol) =>
            text.Length == 0 ?
                GetName (protocol) :
                text + separator + GetName (protocol));
    }

    public static string GetMultiServerNameProtocolOption (Protocol protocol)
    {
        // Throws InvalidOperationException for any protocol other than TLS or HTTPS.
        return multiServerNameProtocolOption.TryGetValue (protocol, out string? value) ?
            value :
            throw new InvalidOperationException ("Not a multi-server-name protocol.");
    }

    public static bool MultiServerNameRequired (Protocol protocol)
    {
        return multiServerNameRequired.TryGetValue (protocol, out bool value) ?
            value :
            throw new InvalidOperationException ("Not a multi-server-name protocol.");
    }

    public static bool RequiresMultiServerName (this Protocol protocol)
    {
        return Array.Exists (multiServerNameProtocols, value => value == protocol);
    }

    public static bool IsEncrypted (this Protocol protocol)
    {
        return Array.Exists (encryptedProtocols, value => value == protocol);
    }

    public static bool RequiresSecondServerName (this Protocol protocol)
    {
        return Array.Exists (secondServerNameProtocols, value => value == protocol);
    }

    public static bool IsService (this Protocol protocol)
    {
        // Any protocol whose numeric value is 100 or more counts as a service.
        return (int) protocol >= 100;
    }

    public static string Describe (Protocol protocol, TlsVersions versions)
    {
        // Plain TLS is described by its versions alone, e.g. "TLS12,TLS13"; other encrypted
        // protocols get "HTTPS/TLS12", and unencrypted ones just the name.
        if (protocol == Protocol.TLS)
            return DescribeTlsVersions (versions);

        return protocol.IsEncrypted () ?
            GetName (protocol) + "/" + DescribeTlsVersions (versions) :
            GetName (protocol);
    }

    public static string Describe (Protocol protocol, TlsProtocolVersion? version)
    {
        // A null version becomes None, which DescribeTlsVersions shows as "?", e.g. "HTTPS/?".
        return Describe (protocol, ToTlsVersions (version.GetValueOrDefault (TlsProtocolVersion.None)));
    }

    public static string GetName (Protocol value)
    {
        switch (value)
        {
            case Protocol.Plain:
                return "plain";
            case Protocol.TLS:
                return "TLS";
            case Protocol.SMTPE:
                return "SMTPE";
            case Protocol.HTTP:
                return "HTTP";
            case Protocol.HTTPS:
                return "HTTPS";
            case (Protocol) ServiceProtocol.Memory:
                return "service-memory";
            default:
                // Unknown protocols, including any other service value, throw instead of yielding
                // a name.
                throw new ArgumentOutOfRangeException (nameof (value));
        }
    }

    public static string GetName (ValueEncoding value)
    {
        switch (value)
        {
            case ValueEncoding.None:
                return "None";
            case ValueEncoding.UrlEncoded:
                return "URL-encoded";
            case ValueEncoding.Base16:
                return "Base16";
            case ValueEncoding.Base64:
                return "Base64";
            default:
                throw new ArgumentOutOfRangeException (nameof (value));
        }
    }

    public static TlsVersions ToTlsVersions (TlsProtocolVersion value)
    {
        switch (value)
        {
            case TlsProtocolVersion.None:
                return TlsVersions.None;
            case TlsProtocolVersion.Ssl30:
                return TlsVersions.Ssl30;
            case TlsProtocolVersion.Tls10:
                return TlsVersions.Tls10;
            case TlsProtocolVersion.Tls11:
                return TlsVersions.Tls11;
            case TlsProtocolVersion.Tls12:
                return TlsVersions.Tls12;
            case TlsProtocolVersion.Tls13:
                return TlsVersions.Tls13;
            default:
                throw new ArgumentOutOfRangeException (nameof (value));
        }
    }

    public static LogEventLevel ParseLogLevel (string value)
    {
        // "info" and "warn" are accepted as short forms; anything else must be a case-insensitive
        // LogEventLevel name, or Enum.Parse throws.
        switch (value.ToLowerInvariant ())
        {
            case "info":
                return LogEventLevel.Information;
            case "warn":
                return LogEventLevel.Warning;
            default:
                return Enum.Parse<LogEventLevel> (value, true);
        }
    }

    public static ValueEncoding ParseValueEncoding (string value)
    {
        // Each encoding is accepted with or without a hyphen; any other text throws
        // FormatException.
        switch (value.ToLowerInvariant ())
        {
            case "none":
                return ValueEncoding.None;
            case "urlencode":
            case "url-encode":
            case "urlencoded":
            case "url-encoded":
                return ValueEncoding.UrlEncoded;
            case "base16":
            case "base-16":
                return ValueEncoding.Base16;
            case "base64":
            case "base-64":
                return ValueEncoding.Base64;
            default:
                throw new FormatException ("Invalid value (" + value + ").");
        }
    }

    public static string DescribeTlsVersions (TlsVersions versions)
    {
        return versions == TlsVersions.None ? "?" : TlsVersionsToString (versions, ",");
    }

    public static bool SupportsVersion (TlsProtocolVersion version, TlsVersions versions)
    {
        TlsVersions mask = ToTlsVersions (version);
        // True if the version's flag is in the set, or if that flag's numeric value is greater
        // than the whole set's value; unknown versions throw in ToTlsVersions.
        return (versions & mask) != TlsVersions.None || (int) mask > (int) versions;
    }

    public static CertificateCheck ParseCertificateCheck (string text)
    {
        return ParseFlags (text, certificateCheckNames, CertificateCheck.None, (current, value) => current | value);
    }

    public static string CertificateCheckToString (CertificateCheck value, string separator = ",")
    {
        // No remove function is passed, so every table entry that overlaps the value is listed.
        return FormatFlags (value, certificateCheckNames, (current, flag) => (current & flag) != 0, separator, null);
    }

    public static TlsVersions ParseTlsVersions (string text)
    {
        return ParseFlags (text, tlsVersionNames, TlsVersions.None, (current, value) => current | value);
    }

    public static string TlsVersionsToString (TlsVersions value, string separator = ",")
    {
        return FormatFlags (value, tlsVersionNames, (current, flag) => (current & flag) != 0, separator, null);
    }

    public static TlsCipherSuite ParseCipherSuites (string text)
    {
        TlsCipherSuite cipherSuites = 0;
        // Entries are trimmed and empty ones dropped, so empty text yields 0 and "ALL, ,WEAK" is
        // read as two aliases.
        foreach (string name in text.Split (',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!cipherSuiteAliases.TryGetValue (name, out TlsCipherSuite cipherSuite))
            {
                // A leading "TLS_" is stripped case-insensitively before the enum lookup, and the
                // original name is kept for the error message.
                string suiteName = name.StartsWithIgnoreCase ("TLS_") ? name.Remove (0, 4) : name;
                if (!Enum.TryParse (suiteName, true, out cipherSuite))
                    throw new FormatException ("Invalid TLS cipher suite (" + name + ").");
            }

            // Aliases and single suites are ORed together, so overlapping entries are harmless.
            cipherSuites |= cipherSuite;
        }

        return cipherSuites;
    }

    public static T ParseEnumFlags<T> (string text)
    {
        // Values are unboxed through object as int, so T must be an int-backed enum or the casts
        // throw InvalidCastException.
        return text.Split (',').Aggregate ((T) (object) 0, (current, name) =>
            (T) (object) ((int) (object) current! | (int) Enum.Parse (typeof (T), name, true)));
    }

    public static T ParseFlags<T> (string text, Tuple<string, T>[] names, T seed, Func<T, T, T> combine)
    {
        // Empty entries are not removed, so empty text or a trailing comma produces an empty part
        // that fails lookup with FormatException.
        return text.Split (',').Aggregate (seed, (current, part) =>
        {
            part = part.Trim ();
            // SingleOrDefault throws InvalidOperationException if two table entries share a name
            // case-insensitively.
            Tuple<string, T>? entry = names.SingleOrDefault (item => string.Equals (part, item.Item1, StringComparison.OrdinalIgnoreCase));
            if (entry == null)
                throw new FormatException ("Invalid value (" + part + ").");

            return combine (current, entry.Item2);
        });
    }

    public static T ParseFlags<T> (string text, Tuple<string, T>[] names)
    {
        // The zero seed and the OR go through boxed int, with the same int-backed enum constraint
        // as ParseEnumFlags.
        return ParseFlags (text, names, (T) (object) 0, (current, value) =>
            (T) (object) ((int) (object) current! | (int) (object) value!));
    }

    public static string FormatFlags<T> (T value, Tuple<string, T>[] names, Func<T, T, bool> contains, string separator, Func<T, T, T>? remove = null)
    {
        if (separator == null)
            throw new ArgumentNullException (nameof (separator));

        StringBuilder text = new StringBuilder ();
        foreach (Tuple<string, T> entry in names)
        {
            if (contains (value, entry.Item2))
            {
                // When given, remove clears bits an entry has already matched, so later entries
                // covering only those bits are skipped.
                if (remove != null)
                    value = remove (value, entry.Item2);

                if (text.Length > 0)
                    text.Append (separator);

                text.Append (entry.Item1);
            }
        }

        // A value matching no entry gives an empty string.
        return text.ToString ();
    }

    public static string FormatFlags<T> (T value, Tuple<string, T>[] names)
    {
        // Uses an int bit-overlap test and a comma separator with no removal.
        return FormatFlags (value, names, (current, flag) => ((int) (object) current! & (int) (object) flag!) != 0, ",", null);
    }
}
