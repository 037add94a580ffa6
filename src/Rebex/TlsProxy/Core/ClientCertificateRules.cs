using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Reflection;
using Newtonsoft.Json;
using Rebex.Net;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;
using Rebex.TlsProxy;
using Serilog;

namespace Rebex.TlsProxy.Core;

/// <summary>
/// Evaluates whether a TLS client certificate is allowed or denied
/// against the client certificate rules.
/// </summary>
public class ClientCertificateRules : ICertificateVerifier
{
	private class DenyAllRules : ClientCertificateRules
	{
		/// <summary>
		/// These fixed rule sets override the check and never read any rules file, so their
		/// thumbprint sets stay null.
		/// </summary>
		public override TlsCertificateAcceptance Verify(TunnelChannel connection, string hostName, CertificateChain chain)
		{
			return TlsCertificateAcceptance.Other;
		}
	}

	private class AllowAllRules : ClientCertificateRules
	{
		public override TlsCertificateAcceptance Verify(TunnelChannel connection, string hostName, CertificateChain chain)
		{
			return TlsCertificateAcceptance.Accept;
		}
	}

	private class AllowAnyCertificateRules : ClientCertificateRules
	{
		public override TlsCertificateAcceptance Verify(TunnelChannel connection, string hostName, CertificateChain chain)
		{
			// Accepts any chain whose leaf has a thumbprint; a missing chain, leaf or thumbprint
			// is denied.
			if (chain?.LeafCertificate?.Thumbprint != null)
				return TlsCertificateAcceptance.Accept;
			else
				return TlsCertificateAcceptance.Other;
		}
	}

	public static readonly ClientCertificateRules DenyAll = new DenyAllRules();
	public static readonly ClientCertificateRules AllowAll = new AllowAllRules();
	public static readonly ClientCertificateRules AllowAnyCertificate = new AllowAnyCertificateRules();

	/// <summary>
	/// Cache of client certificate rules parsed from JSON content, keyed by the content.
	/// </summary>
	private static readonly Dictionary<string, ClientCertificateRules> contentCache
		= new(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Cache of client certificate rules loaded from files, keyed by the file path.
	/// </summary>
	private static readonly Dictionary<string, ClientCertificateRules> fileCache
		= new(StringComparer.OrdinalIgnoreCase);

	private const TlsCertificateAcceptance DenyAcceptance
		= TlsCertificateAcceptance.Other;

	private const TlsCertificateAcceptance AllowAcceptance
		= TlsCertificateAcceptance.Accept;

	/// <summary>
	/// File system time between checks (10 seconds).
	/// </summary>
	public static int CheckInterval = 10000;

	private static readonly string[] NoThumbprints = new string[0];

	private static readonly HashSet<string> KnownKeys
		= new(StringComparer.OrdinalIgnoreCase) { "AllowByThumbprint", "DenyByThumbprint" };

	private HashSet<string> allowedThumbprints = null;

	private HashSet<string> deniedThumbprints = null;

	private string filePath = null;

	/// <summary>
	/// Last modification timestamp.
	/// </summary>
	private DateTime lastModified = DateTime.MinValue;

	/// <summary>
	/// Last modification check timestamp.
	/// </summary>
	private long lastCheck = 0;

	private readonly object
		syncRoot = new();

	/// <summary>
	/// Initializes a new instance of the <see cref="ClientCertificateRules"/> class.
	/// </summary>
	protected ClientCertificateRules()
	{
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="ClientCertificateRules"/> class.
	/// </summary>
	/// <param name="definitions">The <see cref="HandlerDefinitions"/>.</param>
	private ClientCertificateRules(HandlerDefinitions definitions)
	{
		if (definitions is null) throw new ArgumentNullException(nameof(definitions));
		Apply(definitions);
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="ClientCertificateRules"/> class.
	/// </summary>
	/// <param name="path">The path to the file to load.</param>
	private ClientCertificateRules(string path)
	{
		filePath = path ?? throw new ArgumentNullException(nameof(path));
		// The first load passes true so a broken file fails construction rather than leaving the
		// thumbprint sets null.
		ReloadIfModified(true);
	}

	/// <summary>
	/// Gets an instance of the <see cref="ClientCertificateRules"/> class for JSON file.
	/// The instances are cached per path, and the rules are reloaded when the file changes.
	/// </summary>
	/// <param name="path">Path to JSON file.</param>
	/// <param name="resourceName">Name of the resource for error messages.</param>
	/// <returns>Instance <see cref="ClientCertificateRules"/>.</returns>
	public static ClientCertificateRules FromFile(string path, string resourceName = null)
	{
		try
		{
			lock (fileCache)
			{
				// Creation happens under the cache lock, so concurrent callers for one path load
				// the file only once.
				if (!fileCache.TryGetValue(path, out ClientCertificateRules rules))
				{
					Log.Information("Loading client certificate rules: {path:l}.", path);
					rules = new ClientCertificateRules(path);
					fileCache.Add(path, rules);
				}

				return rules;
			}
		}
		catch (Exception ex)
		{
			// Wraps both load and parse failures; a failed path is not cached, so the next call
			// tries again.
			throw nohxi.CreateValidationError("Cannot parse " + (resourceName ?? "file") + " '" + path + "': " + ex.Message);
		}
	}

	/// <summary>
	/// Gets an instance of the <see cref="ClientCertificateRules"/> class for JSON content.
	/// JSON content access is cached, so the content is parsed only once, and then cached in-memory.
	/// </summary>
	/// <param name="json">The content of the JSON file.</param>
	/// <param name="resourceName">The name of the resource for error messages.</param>
	/// <returns>An instance of <see cref="ClientCertificateRules"/>.</returns>
	public static ClientCertificateRules FromJson(string json, string resourceName = null)
	{
		try
		{
			lock (contentCache)
			{
				if (!contentCache.TryGetValue(json, out ClientCertificateRules rules))
				{
					ValidateKeys(json);
					HandlerDefinitions defs = JsonConvert.DeserializeObject<HandlerDefinitions>(json);
					rules = new ClientCertificateRules(defs);
					contentCache.Add(json, rules);
				}

				return rules;
			}
		}
		catch (Exception ex)
		{
			throw nohxi.CreateValidationError("Cannot parse " + resourceName + ": " + ex.Message);
		}
	}

	/// <summary>
	/// Parses and builds in-memory the client certificate rules from the given definitions.
	/// </summary>
	/// <param name="definitions">The <see cref="HandlerDefinitions"/>.</param>
	/// <param name="source">The path to the file from which the definitions are loaded.</param>
	private void Apply(HandlerDefinitions definitions, string source = null)
	{
		// A null array in the JSON falls back to an empty set, so later lookups never see null
		// sets.
		allowedThumbprints = new HashSet<string>(definitions.AllowByThumbprint ?? NoThumbprints, StringComparer.OrdinalIgnoreCase);
		deniedThumbprints = new HashSet<string>(definitions.DenyByThumbprint ?? NoThumbprints, StringComparer.OrdinalIgnoreCase);
		string suffix = source == null ? "" : " (" + source + ")";
		Log.Debug($"Loaded client certificate rules: AllowByThumbprint={allowedThumbprints.Count}, DenyByThumbprint={deniedThumbprints.Count}{suffix}.");
	}

	/// <summary>
	/// Reload the client certificate rules from the file,
	/// if the file was modified after the last check.
	/// </summary>
	/// <param name="throwOnError">Whether to throw on parse error or use the previous definitions.</param>
	private void ReloadIfModified(bool throwOnError = false)
	{
		// nothing to do without a file or if it was checked recently
		if (filePath is null || Environment.TickCount64 - lastCheck < CheckInterval) return;
		// The interval check runs outside the lock, so two callers may both enter; lastCheck is
		// updated under the lock before the file is read.
		lock (syncRoot)
		{
			lastCheck = Environment.TickCount64;
			DateTime modified = FileExtensions.GetWriteTimeSafe(filePath);
			// Only a timestamp newer than the one already seen triggers a reload; an older one is
			// ignored.
			if (modified <= lastModified) return;
			try
			{
				string json = FileExtensions.ReadFileOrThrow(filePath);
				ValidateKeys(json);
				HandlerDefinitions definitions = JsonConvert.DeserializeObject<HandlerDefinitions>(json);
				Apply(definitions, filePath);
			}
			catch (Exception ex)
			{
				// On a reload failure the previous sets stay in force and only a warning is
				// logged.
				if (throwOnError)
					throw;
				else
					Log.Warning("Failed to parse {path:l} file: " + ex.Message + ".", filePath);
			}
			finally
			{
				// Set even on failure, so a broken file is not parsed again until its timestamp
				// changes.
				lastModified = modified;
			}
		}
	}

	/// <summary>
	/// Validates client certificate rules.
	/// </summary>
	/// <param name="json">The client certificate rule definitions.</param>
	private static void ValidateKeys(string json)
	{
		// This pre-pass rejects typos in key names, which plain deserialization would otherwise
		// ignore silently.
		Dictionary<string, object> entries = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
		foreach (string key in entries.Keys)
		{
			if (!KnownKeys.Contains(key))
				throw nohxi.CreateValidationError("Unknown JSON key '" + key + "'");
		}
	}

	/// <summary>
	/// Checks whether the given client certificate is allowed.
	/// </summary>
	/// <param name="chain">The certificate.</param>
	/// <returns>true if allowed, false if rejected.</returns>
	public bool IsAllowed(CertificateChain chain)
	{
		// Connection and host name are passed as null; the rule check here ignores them.
		return Verify(null, null, chain) == TlsCertificateAcceptance.Accept;
	}

	/// <summary>
	/// Checks whether the given client certificate is allowed.
	/// </summary>
	/// <param name="connection">The client certificate.</param>
	/// <param name="hostName">The server host name.</param>
	/// <param name="chain">The certificate.</param>
	/// <returns>A <see cref="TlsCertificateAcceptance"/> value.</returns>
	public virtual TlsCertificateAcceptance Verify(TunnelChannel connection, string hostName, CertificateChain chain)
	{
		ReloadIfModified();
		string thumbprint = chain?.LeafCertificate?.Thumbprint;
		// Deny is evaluated before allow, so a thumbprint in both lists is denied, and a "*" deny
		// overrides any allow.
		if (deniedThumbprints.Contains(thumbprint)) return TlsCertificateAcceptance.Other;
		// The "*" wildcard matches only a non-empty thumbprint, so a client without a certificate
		// is never matched by it.
		if (!string.IsNullOrEmpty(thumbprint) && deniedThumbprints.Contains("*")) return TlsCertificateAcceptance.Other;
		if (allowedThumbprints.Contains(thumbprint)) return TlsCertificateAcceptance.Accept;
		if (!string.IsNullOrEmpty(thumbprint) && allowedThumbprints.Contains("*")) return TlsCertificateAcceptance.Accept;
		// Anything not explicitly allowed is denied.
		return TlsCertificateAcceptance.Other;
	}

	/// <summary>
	/// The structure of client certificate rules.
	/// </summary>
	[Obfuscation(Exclude = true, Feature = "applyToPrivate;applyToChildren")]
	private class HandlerDefinitions
	{
		public string[] AllowByThumbprint = NoThumbprints;
		public string[] DenyByThumbprint = NoThumbprints;
	}
}
