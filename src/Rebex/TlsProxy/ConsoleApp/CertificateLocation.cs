using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Rebex.Security.Certificates;

namespace Rebex.TlsProxy.ConsoleApp
{
    /// <summary>
    /// Kind of a certificate location.
    /// </summary>
    public enum CertificateLocationKind
    {
        File,
        Store
    }

    /// <summary>
    /// A parsed certificate location: <c>&lt;file&gt;[; key=&lt;key file&gt;][; pwd=&lt;password&gt;]</c> or
    /// <c>cert:/&lt;CurrentUser|LocalMachine|CurrentService&gt;/My/&lt;thumbprint, common name or subject&gt;</c>.
    /// Values containing ';' or '"' are written in quotes, with '\' escaping '\' and '"'.
    /// </summary>
    public class CertificateLocation
    {
        private const string StorePrefix = "cert:/";

        private CertificateLocation(string text)
        {
            Text = text;
        }

        /// <summary>The location as written.</summary>
        public string Text { get; }

        public CertificateLocationKind Kind { get; private set; }

        /// <summary>The certificate file as written (for a store location, the whole store path).</summary>
        public string FilePath { get; private set; }

        public string? KeyPath { get; private set; }

        public string? Password { get; private set; }

        public CertificateStoreLocation StoreLocation { get; private set; }

        /// <summary>Thumbprint, common name or subject of a store certificate.</summary>
        public string? Identifier { get; private set; }

        /// <summary>Folder relative file paths are resolved against (the program folder when not given).</summary>
        public string BaseDirectory { get; private set; }

        /// <summary>
        /// Parses a location (syntax only, no file or store is touched).
        /// </summary>
        public static bool TryParse(string text, out CertificateLocation location, string? baseDirectory = null)
        {
            location = Parse(text, baseDirectory, out _);
            return location != null;
        }

        /// <summary>
        /// Parses a location; a syntax error throws <see cref="CertificateLoadException"/>.
        /// </summary>
        public static CertificateLocation Parse(string text, string? baseDirectory = null)
        {
            return Parse(text, baseDirectory, out string error) ?? throw new CertificateLoadException(CertificateLoadError.CertificateNotFound, error);
        }

        private static CertificateLocation? Parse(string text, string? baseDirectory, out string error)
        {
            // the text is not repeated in errors, as it may hold a password
            error = "Invalid certificate location syntax.";
            if (string.IsNullOrWhiteSpace(text))
                return null;

            int position = 0;
            var location = new CertificateLocation(text) { BaseDirectory = baseDirectory ?? ProgramSettings.BaseDirectory };
            location.FilePath = ReadValue(text, ref position);
            if (string.IsNullOrEmpty(location.FilePath))
                return null;
            while (position < text.Length)
            {
                int equals = text.IndexOf('=', ++position);
                if (equals < 0)
                    return null;
                string name = text.Substring(position, equals - position).Trim();
                position = equals + 1;
                string? value = ReadValue(text, ref position);
                if (value == null)
                    return null;
                if (name.Equals("key", StringComparison.OrdinalIgnoreCase)) location.KeyPath = value;
                else if (name.Equals("pwd", StringComparison.OrdinalIgnoreCase)) location.Password = value;
                else
                {
                    error = $"Unknown option '{name}' in certificate location.";
                    return null;
                }
            }

            if (location.FilePath.StartsWith(StorePrefix, StringComparison.OrdinalIgnoreCase))
            {
                // cert:/<location>/My/<identifier>; the identifier may itself contain '/'
                string[] parts = location.FilePath.Substring(StorePrefix.Length).Split('/', 3);
                if (parts.Length < 3 || !Enum.TryParse(parts[0], true, out CertificateStoreLocation storeLocation) || !Enum.IsDefined(storeLocation)
                    || !parts[1].Equals("My", StringComparison.OrdinalIgnoreCase) || parts[2].Trim().Length == 0)
                {
                    error = $"Invalid certificate store location '{location.FilePath}' (expected cert:/<CurrentUser|LocalMachine|CurrentService>/My/<thumbprint or name>).";
                    return null;
                }
                location.Kind = CertificateLocationKind.Store;
                location.StoreLocation = storeLocation;
                location.Identifier = parts[2].Trim();
            }
            return location;
        }

        /// <summary>
        /// Reads a bare value up to the next ';' (trimmed), or a quoted value; leaves the position at the ';' or the end.
        /// Returns null for a bad quoted value.
        /// </summary>
        private static string? ReadValue(string text, ref int position)
        {
            while (position < text.Length && char.IsWhiteSpace(text[position]))
                position++;
            if (position < text.Length && text[position] == '"')
            {
                var value = new StringBuilder();
                for (position++; ; position++)
                {
                    if (position >= text.Length)
                        return null;
                    char c = text[position];
                    if (c == '"')
                        break;
                    if (c == '\\' && position + 1 < text.Length)
                        c = text[++position];
                    value.Append(c);
                }
                for (position++; position < text.Length && char.IsWhiteSpace(text[position]); position++) ;
                return position == text.Length || text[position] == ';' ? value.ToString() : null;
            }

            int end = text.IndexOf(';', position);
            if (end < 0)
                end = text.Length;
            string bare = text.Substring(position, end - position).Trim();
            position = end;
            return bare;
        }

        /// <summary>
        /// Loads the certificates at this location and returns the chain the selector of the options
        /// (or <see cref="SelectDefault"/>) picks. Throws <see cref="CertificateLoadException"/> on failure.
        /// </summary>
        public CertificateChain LoadChain(CertificateLoadOptions options)
        {
            List<CertificateChain> candidates = Kind == CertificateLocationKind.Store ? LoadFromStore() : LoadFromFile();
            if (options.RequirePrivateKey && candidates.Count > 0 && !candidates.Any(c => c.LeafCertificate.HasPrivateKey()))
            {
                candidates.ForEach(c => c.Dispose());
                throw new CertificateLoadException(CertificateLoadError.NoPrivateKey, "The certificate has no associated private key.");
            }
            if (options.RequirePrivateKey)
            {
                candidates.Where(c => !c.LeafCertificate.HasPrivateKey()).ToList().ForEach(c => c.Dispose());
                candidates.RemoveAll(c => c.Count == 0);
            }

            if (candidates.Count == 0)
                throw new CertificateLoadException(CertificateLoadError.CertificateNotFound, $"Certificate '{Identifier}' not found in the {StoreLocation}/My store.");

            CertificateChain? selected = (options.Selector ?? SelectDefault)(this, candidates);
            // candidates not selected are disposed, except the certificates the selected chain took over
            foreach (CertificateChain candidate in candidates.Where(c => c != selected))
            {
                foreach (Certificate certificate in candidate.Where(c => selected == null || !selected.Contains(c)))
                    certificate.Dispose();
            }
            if (selected?.LeafCertificate == null)
                throw new CertificateLoadException(CertificateLoadError.CertificateNotFound, "No suitable certificate found.");
            return selected;
        }

        /// <summary>
        /// Default selection: the newest certificate that is valid now and usable for TLS server authentication,
        /// else the newest one.
        /// </summary>
        public static CertificateChain? SelectDefault(CertificateLocation location, IList<CertificateChain> candidates)
        {
            DateTime now = DateTime.Now;
            return candidates
                .Where(c => c.LeafCertificate != null)
                .OrderByDescending(c => c.LeafCertificate.GetEffectiveDate() <= now && now <= c.LeafCertificate.GetExpirationDate()
                    && (c.LeafCertificate.GetEnhancedUsage() is not { } usage || usage.Contains("2.5.29.37.0") || usage.Contains("1.3.6.1.5.5.7.3.1")))
                .ThenByDescending(c => c.LeafCertificate.GetEffectiveDate())
                .FirstOrDefault();
        }

        private string Resolve(string path) => ProgramSettings.ResolvePath(BaseDirectory, path);

        private List<CertificateChain> LoadFromStore()
        {
            using var stores = new Rebex.TlsProxy.CertificateStoreCache();
            // the store search of the definitions builder, in the widest of its passes
            Certificate? found = TlsProxyTool.CertSelection.FindInStore(stores, CertificateSourceKind.UserAndMachine, StoreLocation, Identifier, false, false);
            return found == null ? new List<CertificateChain>() : new List<CertificateChain> { new CertificateChain(new[] { found }) };
        }

        private List<CertificateChain> LoadFromFile()
        {
            string path = Resolve(FilePath);
            if (!File.Exists(path))
                throw new CertificateLoadException(CertificateLoadError.CertificateNotFound, $"Certificate file '{path}' not found.");

            byte[] data = File.ReadAllBytes(path);
            var certificates = new X509Certificate2Collection();
            bool pkcs12;
            try
            {
                pkcs12 = X509Certificate2.GetCertContentType(data) == X509ContentType.Pkcs12;
            }
            catch (Exception ex) when (ex is CryptographicException or ArgumentException)
            {
                // an empty file, a key or any other text
                throw new CertificateLoadException(CertificateLoadError.CertificateNotFound, $"No certificate found in '{path}'.");
            }
            if (pkcs12)
            {
                try
                {
                    certificates = X509CertificateLoader.LoadPkcs12Collection(data, Password);
                }
                catch (CryptographicException ex)
                {
                    throw new CertificateLoadException(CertificateLoadError.InvalidPassword, $"Invalid password for '{path}'.");
                }
            }
            else
            {
                try
                {
                    if (Encoding.ASCII.GetString(data).Contains("-----BEGIN ")) certificates.ImportFromPem(Encoding.ASCII.GetString(data));
                    else certificates.Add(X509CertificateLoader.LoadCertificate(data));
                }
                catch (CryptographicException ex)
                {
                    throw new CertificateLoadException(CertificateLoadError.CertificateNotFound, $"Cannot read certificate file '{path}' ({ex.Message.TrimEnd('.')}).");
                }
            }
            if (certificates.Count == 0)
                throw new CertificateLoadException(CertificateLoadError.CertificateNotFound, $"No certificate found in '{path}'.");

            // the certificate with the key (or the first one) is the leaf, the others follow it
            X509Certificate2 leaf = certificates.FirstOrDefault(c => c.HasPrivateKey) ?? certificates[0];
            var chain = new CertificateChain();
            chain.Add(new Certificate(KeyPath == null ? leaf : AttachKey(leaf)));
            foreach (X509Certificate2 certificate in certificates.Where(c => c != leaf))
                chain.Add(new Certificate(certificate));
            return new List<CertificateChain> { chain };
        }

        private X509Certificate2 AttachKey(X509Certificate2 certificate)
        {
            string keyPath = Resolve(KeyPath);
            if (!File.Exists(keyPath))
                throw new CertificateLoadException(CertificateLoadError.KeyNotFound, $"Private key file '{keyPath}' not found.");

            string keyPem = File.ReadAllText(keyPath);
            bool encrypted = keyPem.Contains("-----BEGIN ENCRYPTED PRIVATE KEY-----");
            try
            {
                X509Certificate2 withKey = encrypted
                    ? X509Certificate2.CreateFromEncryptedPem(certificate.ExportCertificatePem(), keyPem, Password ?? "")
                    : X509Certificate2.CreateFromPem(certificate.ExportCertificatePem(), keyPem);
                // Windows TLS needs a key of a PKCS #12 import, not an ephemeral one
                if (OperatingSystem.IsWindows())
                    withKey = X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12), null);
                certificate.Dispose();
                return withKey;
            }
            catch (Exception ex) when (ex is CryptographicException or ArgumentException)
            {
                // only a key that the password cannot decrypt is a wrong password; one of another certificate is not its key
                bool wrongPassword = encrypted && !Decrypts(keyPem, Password ?? "");
                throw new CertificateLoadException(wrongPassword ? CertificateLoadError.InvalidPassword : CertificateLoadError.KeyNotFound, wrongPassword
                    ? $"Invalid password for private key file '{keyPath}'."
                    : encrypted ? $"Private key file '{keyPath}' does not match the certificate."
                    : $"Cannot load private key file '{keyPath}' ({ex.Message.TrimEnd('.')}).");
            }
        }

        /// <summary>True when the password decrypts the (RSA, ECDSA or DSA) key.</summary>
        private static bool Decrypts(string keyPem, string password)
        {
            foreach (Func<AsymmetricAlgorithm> create in new Func<AsymmetricAlgorithm>[] { RSA.Create, ECDsa.Create, DSA.Create })
            {
                using AsymmetricAlgorithm key = create();
                try
                {
                    key.ImportFromEncryptedPem(keyPem, password);
                    return true;
                }
                catch (CryptographicException)
                {
                }
            }
            return false;
        }
    }
}
