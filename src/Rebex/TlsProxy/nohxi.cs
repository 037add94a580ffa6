/*
 * Holds shared constants and defaults for the proxy, such as names, timeouts, protocol, TLS
 * profile and cipher-suite sets, plus a factory for FluentValidation exceptions. It also holds
 * small independent extension helpers for cancellation tokens, strings, string builders, time
 * spans and certificate-chain validation. The certificate helpers never let an exception escape
 * and return a failed result in its place.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using FluentValidation;
using Rebex;
using Rebex.Security.Certificates;
using Rebex.TlsProxy;
using YamlDotNet.Serialization;
using System.Runtime.InteropServices;

namespace Rebex.TlsProxy
{
	public static class nohxi
	{
		public const string CommandName = "tlsproxy";
		public const string DocsPagePrefix = "TlsProxy";
		public const string ProductName = "Rebex TLS Proxy";
		public const string ServiceName = "RebexTlsProxy";
		public const string ServiceDisplayName = "Rebex TLS Proxy";
		public const string ServiceDescription = "Rebex TLS Proxy";

		public const string RunAsServiceOption = "run-as-service";

		/// <summary>
		/// Path.Combine uses the platform separator, so the page name differs between operating
		/// systems.
		/// </summary>
		public static string DefaultDocsPage => Path.Combine(DocsPagePrefix, "_");

		/// <summary>
		/// A new context is built on every read from the current kjpcd and liyii; kjpcd is a
		/// mutable static field, so assigning it changes later contexts.
		/// </summary>
		public static Rebex.TlsProxy.Licensing.LicenseCheckContext muefz => new Rebex.TlsProxy.Licensing.LicenseCheckContext(kjpcd, liyii);
		public static DateTime kjpcd = new DateTime(2026, 11, 3);
		/// <summary>
		/// Reads the file-version attribute of the assembly that contains nohxi and parses it again
		/// on each access; parsing throws if the text is not a valid version.
		/// </summary>
		public static Version liyii => Version.Parse(System.Reflection.CustomAttributeExtensions.GetCustomAttribute<System.Reflection.AssemblyFileVersionAttribute>(System.Reflection.IntrospectionExtensions.GetTypeInfo(typeof(nohxi)).Assembly).Version);

		public const string EulaFileName = "eula.txt";

		public const Serilog.Events.LogEventLevel DefaultLogLevel = Serilog.Events.LogEventLevel.Information;

		public const int DefaultIdleTimeoutSeconds = 120;
		public const int DefaultConnectTimeoutSeconds = 30;
		public const int DefaultNegotiateTimeoutSeconds = 45;

		public const Protocol DefaultProtocol = Protocol.Plain;
		public const TlsProfile DefaultTlsProfile = TlsProfile.IntermediateV4;
		/// <summary>
		/// These sets are TlsCipherSuite flag combinations written as raw 64-bit values, so whether
		/// a set includes a suite is tested with a bitwise AND.
		/// </summary>
		public const Rebex.Net.TlsCipherSuite DefaultCipherSuites = (Rebex.Net.TlsCipherSuite)873483664904685056L;

		public const Rebex.Net.TlsCipherSuite AllCipherSuites = (Rebex.Net.TlsCipherSuite)873698327709876223L;

		public const Rebex.Net.TlsCipherSuite CommonCipherSuites = (Rebex.Net.TlsCipherSuite)296969503948932608L;

		public const Rebex.Net.TlsCipherSuite FastCipherSuites = (Rebex.Net.TlsCipherSuite)296970132138229760L;

		public const Rebex.Net.TlsCipherSuite SecureCipherSuites = (Rebex.Net.TlsCipherSuite)873482823430832128L;

		public const Rebex.Net.TlsCipherSuite WeakCipherSuites = (Rebex.Net.TlsCipherSuite)212432653968960L;

		public const Rebex.Net.TlsCipherSuite VulnerableCipherSuites = (Rebex.Net.TlsCipherSuite)2233385032127L;

		public const Rebex.Net.TlsCipherSuite jdnfv = (Rebex.Net.TlsCipherSuite)8277616115106971648L;

		public const string FallbackServerName = "*";

		public const bool hgvme = true;
		public const bool pqybb = false;
		public const bool ioynk = false;
		public const bool pznoj = false;
		public const int ospox = 0;
		public const int agivo = 0;

		/// <summary>
		/// Always throws, using the same factory as CreateValidationError so both paths produce the
		/// same exception type.
		/// </summary>
		public static void ThrowValidationError(string message)
		{
			throw CreateValidationError(message);
		}

		public static Exception CreateValidationError(string message)
		{
			return new ValidationException(message);
		}

		public const string DocsFolderName = "docs";
	}


	public static class CommonExtensions
	{
		/// <summary>
		/// The task completes with a null result once the token is canceled, or at once if it
		/// already is; a token that can never be canceled yields a task that never completes.
		/// </summary>
		public static Task WhenCanceled(this CancellationToken cancellationToken)
		{
			var cts = new TaskCompletionSource<object>();
			cancellationToken.Register(() => cts.SetResult(null));
			return cts.Task;
		}

		/// <summary>
		/// Returns false for an empty builder instead of indexing past its start.
		/// </summary>
		public static bool EndsWith(this StringBuilder stringBuilder, char value)
		{
			return stringBuilder.Length > 0 && stringBuilder[stringBuilder.Length - 1] == value;
		}

		/// <summary>
		/// "abc" with '/' gives "abc/", "abc/" is returned unchanged, and "" gives "/"; null throws
		/// ArgumentNullException.
		/// </summary>
		public static string EnsureEndsWith(this string text, char value)
		{
			if (text == null) throw new ArgumentNullException(nameof(text));

			return
				text.Length == 0 ? value.ToString() :
				text[text.Length - 1] == value ? text :
				text + value;
		}

		/// <summary>
		/// These comparisons are ordinal and culture-independent; a null receiver throws because an
		/// instance method is called on it.
		/// </summary>
		public static bool StartsWithIgnoreCase(this string str, string prefix)
		{
			return str.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
		}

		public static bool EqualsOrdinal(this string str, string value)
		{
			return str.Equals(value, StringComparison.Ordinal);
		}

		public static bool EqualsIgnoreCase(this string str, string value)
		{
			return str.Equals(value, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Rounds half up on the millisecond part, so 2.5 s becomes 3 s and 2.499 s becomes 2 s. A
		/// result of zero, for example from 0.3 s or zero input, is raised to 1 s. Ticks below a
		/// millisecond are left as they are.
		/// </summary>
		public static TimeSpan RoundToSeconds(this TimeSpan timeSpan)
		{
			int milliseconds = timeSpan.Milliseconds;
			if (milliseconds >= 500)
			{
				return timeSpan.Add(TimeSpan.FromMilliseconds(1000 - milliseconds));
			}

			TimeSpan result = timeSpan.Subtract(TimeSpan.FromMilliseconds(milliseconds));
			if (result == TimeSpan.Zero)
			{
				result = TimeSpan.FromSeconds(1);
			}

			return result;
		}

		public static ValidationResult ValidateNoThrow(this CertificateChain certificate, CertificateValidationOptions validationParams = default(CertificateValidationOptions))
		{
			try
			{
				return certificate.Validate(validationParams);
			}
			catch
			{
				// Any exception from Validate becomes a result with a fixed status value, so
				// callers must inspect the result rather than catch.
				return new ValidationResult((ValidationStatus)4294967360L);
			}
		}

		public static ValidationResult ValidateNoThrowForServer(this CertificateChain certificate, string serverName, CertificateValidationOptions validationParams = default(CertificateValidationOptions))
		{
			try
			{
				return certificate.Validate(serverName, validationParams);
			}
			catch
			{
				return new ValidationResult((ValidationStatus)4294967360L);
			}
		}
	}

	public static class TimeSpanHelper
	{
		/// <summary>
		/// Forwards to TimeSpan.FromMilliseconds, which throws OverflowException when the value is
		/// outside the TimeSpan range.
		/// </summary>
		public static TimeSpan FromMilliseconds(long ms)
		{
			return TimeSpan.FromMilliseconds(ms);
		}
	}
}
