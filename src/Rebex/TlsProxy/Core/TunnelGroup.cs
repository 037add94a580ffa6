using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;

using Rebex.Net;
using Rebex.TlsProxy;
using Rebex.TlsProxy.Configuration.Model;


namespace Rebex.TlsProxy.Core
{
	// A group of compatible sibling tunnel definitions sharing the same
	// inbound socket address.
	public class TunnelGroup : IEnumerable<TunnelDef>
	{
		// Key used for a definition that does not declare any server name.
		private const string NoServerNameKey = "";

		// Key of a definition that accepts any server name.
		private const string WildcardServerName = "*";

		private const int MaxServerNames = 2000;

		private static int groupIdCounter = 0;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly int id;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string memberLogString;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly IPEndPoint address;

		private readonly OptionNameFormatter nameTable;

		// Map from server name to the registered definition. Single entry under
		// the empty key indicates a server-name-agnostic tunnel.
		private readonly Dictionary<string, TunnelDef> definitionsByServerName;

		// Ordered list of registered definitions.
		private readonly List<TunnelDef> definitions;

		// True if any registered definition declared a server name.
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private bool hasServerNames;

		// Definition selected during activation.
		private TunnelDef selectedDefinition = null;

		// True when registration detected mutually-incompatible definitions.
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private bool inconsistentDefinitions;

		// True once Activate has successfully completed.
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private bool activated;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private TlsVersions tlsVersions;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private Rebex.Net.TlsCipherSuite cipherSuite;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string protocolString;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string clientProtocolString;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string targetsString;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private int? dhParamsSize;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private int timeout;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string serverNames;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private bool clientMode;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private bool includeTlsStatistics;

		// Process-unique identifier of the group.
		public int Id
		{
			get { return this.id; }
		}

		// Display string of the group's members.
		public string MemberLogString
		{
			get { return this.memberLogString; }
			private set { this.memberLogString = value; }
		}

		// The shared inbound socket address of all members.
		public IPEndPoint Address
		{
			get { return this.address; }
		}

		// Number of registered definitions.
		public int Count
		{
			get { return this.definitions.Count; }
		}

		// True if any member declared a server name.
		public bool HasServerNames
		{
			get { return this.hasServerNames; }
			private set { this.hasServerNames = value; }
		}

		// True when registration surfaced any incompatible sibling definitions.
		public bool InconsistentDefinitions
		{
			get { return this.inconsistentDefinitions; }
			private set { this.inconsistentDefinitions = value; }
		}

		// True after Activate has completed successfully.
		public bool Activated
		{
			get { return this.activated; }
			private set { this.activated = value; }
		}

		// Inbound protocol of the first member.
		public Rebex.TlsProxy.Protocol Protocol
		{
			get { return First.InProtocol; }
		}

		// Pooled inbound TLS versions.
		public TlsVersions TlsVersions
		{
			get { return this.tlsVersions; }
			private set { this.tlsVersions = value; }
		}

		// Pooled inbound cipher suite.
		public Rebex.Net.TlsCipherSuite CipherSuite
		{
			get { return this.cipherSuite; }
			private set { this.cipherSuite = value; }
		}

		// Inbound protocol and versions as text.
		public string ProtocolString
		{
			get { return this.protocolString; }
			private set { this.protocolString = value; }
		}

		// Outbound protocol and versions as text, or "?" when the members differ.
		public string ClientProtocolString
		{
			get { return this.clientProtocolString; }
			private set { this.clientProtocolString = value; }
		}

		// Shared targets, or a placeholder indicating server-name-driven selection.
		public string TargetsString
		{
			get { return this.targetsString; }
			private set { this.targetsString = value; }
		}

		// Pooled DH-parameter size.
		public int? DHParamsSize
		{
			get { return this.dhParamsSize; }
			private set { this.dhParamsSize = value; }
		}

		// Pooled timeout; when members differ, the selected definition's
		// timeout or 45 is used.
		public int Timeout
		{
			get { return this.timeout; }
			private set { this.timeout = value; }
		}

		// Comma-separated list of the registered server names.
		public string ServerNames
		{
			get { return this.serverNames; }
			private set { this.serverNames = value; }
		}

		// True if any member declared client mode.
		public bool ClientMode
		{
			get { return this.clientMode; }
			private set { this.clientMode = value; }
		}

		// True if any member declared IncludeTlsStatistics.
		public bool IncludeTlsStatistics
		{
			get { return this.includeTlsStatistics; }
			private set { this.includeTlsStatistics = value; }
		}

		public int ServerNamesMax
		{
			get { return MaxServerNames; }
		}

		public TunnelGroup(IPEndPoint endPoint, OptionNameFormatter nameTable)
		{
			// Interlocked makes ids unique across groups created concurrently. The counter starts
			// at 0, so the first id is 1.
			this.id = Interlocked.Increment(ref groupIdCounter);

			this.address = endPoint ?? throw new ArgumentNullException("endPoint");

			this.nameTable = nameTable ?? throw new ArgumentNullException("nameTable");

			this.definitionsByServerName = new Dictionary<string, TunnelDef>(StringComparer.OrdinalIgnoreCase);

			this.definitions = new List<TunnelDef>();

			// Clear also sets the log string to the address, so ToString works before activation.
			this.Clear();
		}

		// The first registered definition.
		public TunnelDef First
		{
			// This throws when the group is empty, so Protocol and anything else built on First
			// also throws before the first Add.
			get { return this.Count > 0 ? this.definitions[0] : throw new InvalidOperationException("Group is empty."); }
		}

		// Activates the group: validates cross-member compatibility, pools the
		// values into the public properties, and closes the group against
		// further registrations.
		public void Activate()
		{
			if (this.Activated) throw new InvalidOperationException("Group is already activated.");

			if (this.Count == 0) throw new InvalidOperationException("Group is empty.");

			// Every member must use the first member's protocol.
			if (this.definitions.Exists(item => item.InProtocol != First.InProtocol))
			{
				throw new InvalidOperationException("Inconsistent group (protocol).");
			}

			// Without server names a group may hold only one member, because a second member would
			// have nothing to be selected by.
			if (this.HasServerNames)
			{
				this.ServerNames = string.Join(", ", this.definitionsByServerName.Keys.ToArray<string>());
			}
			else if (this.Count > 1)
			{
				throw new InvalidOperationException("Inconsistent group (count).");
			}

			// A null name looks up the empty key, so a member without server names is preferred as
			// the default. Otherwise FindByServerName falls back to "*", and only when neither
			// exists is First used. The result is also captured by the Timeout fallback below.
			TunnelDef definition = this.FindByServerName(null);
			selectedDefinition = definition ?? this.First;

			if (this.Count == 1)
			{
				this.MemberLogString = this.First.FullName;
			}
			else if (this.InconsistentDefinitions)
			{
				this.MemberLogString = this.Address.ToString();
			}
			else
			{
				this.Merge<string>(item => item.ShortName, (val1, val2) => val1 == val2, delegate (string value)
				{
					this.MemberLogString = value;
				}, delegate
				{
					this.MemberLogString = this.Address.ToString();
				});
			}

			// This covers a member whose LogString or SharedLogString is null, empty or
			// whitespace.
			if (string.IsNullOrWhiteSpace(this.MemberLogString))
			{
				this.MemberLogString = this.Address.ToString();
			}

			this.Merge<TlsVersions>(item => item.InTlsVersions, (val1, val2) => val1 == val2, delegate (TlsVersions value)
			{
				this.TlsVersions = value;
			}, delegate
			{
				throw new InvalidOperationException("Inconsistent group (TLS versions).");
			});

			this.Merge<Rebex.Net.TlsCipherSuite>(item => item.InTlsCipherSuites, (val1, val2) => val1 == val2, delegate (Rebex.Net.TlsCipherSuite value)
			{
				this.CipherSuite = value;
			}, delegate
			{
				throw new InvalidOperationException("Inconsistent group (TLS cipher suites).");
			});

			this.ProtocolString = ProtocolExtensions.Describe(this.Protocol, this.TlsVersions);

			Rebex.TlsProxy.Protocol? clientProtocol = default(Rebex.TlsProxy.Protocol?);
			TlsVersions? clientVersions = default(TlsVersions?);

			this.Merge<Rebex.TlsProxy.Protocol>(item => item.OutProtocol, (val1, val2) => val1 == val2, delegate (Rebex.TlsProxy.Protocol value)
			{
				clientProtocol = value;
			}, delegate
			{
				clientProtocol = null;
			});

			this.Merge<TlsVersions>(item => item.OutTlsVersions, (val1, val2) => val1 == val2, delegate (TlsVersions value)
			{
				clientVersions = value;
			}, delegate
			{
				clientVersions = null;
			});

			// "?" is shown when either the outbound protocol or the versions differ between
			// members.
			this.ClientProtocolString = (clientProtocol != null && clientVersions != null) ? ProtocolExtensions.Describe(clientProtocol.Value, clientVersions.Value) : "?";

			// Endpoints are compared by value, so two separately built endpoints with equal address
			// and port count as one target.
			this.Merge<EndPoint>(item => item.OutEndPoint, (val1, val2) => Equals(val1, val2), delegate (EndPoint value)
			{
				this.TargetsString = value.ToString();
			}, delegate
			{
				this.TargetsString = "targets selected by server name";
			});

			this.Merge<int?>(item => item.DHKeySize, (val1, val2) => val1 == val2, delegate (int? value)
			{
				this.DHParamsSize = value;
			}, delegate
			{
				throw new InvalidOperationException("Inconsistent group (DH key size).");
			});

			this.Merge<int>(item => item.NegotiateTimeout, (val1, val2) => val1 == val2, delegate (int value)
			{
				this.Timeout = value;
			}, delegate
			{
				// When members disagree, the timeout falls back to the default-selected member's
				// value. If no member matches the empty key or "*", 45 is used.
				this.Timeout = definition != null ? definition.NegotiateTimeout : 45;
			});

			this.Activated = true;
		}

		// Passes the value shared by all members to the first action, or calls
		// the second action when the members differ.
		private void Merge<T>(Func<TunnelDef, T> select, Func<T, T, bool> compare, Action<T> apply, Action mismatch)
		{
			// Merge requires at least one member; Activate's empty check guarantees this. When the
			// first value is null, every other member must also be null for apply to receive null.
			T reg = select(this.definitions[0]);

			for (int i = 1; i < this.definitions.Count; i++)
			{
				TunnelDef item = this.definitions[i];

				// Null is handled before compare is called, so the compare delegates never receive
				// a null first argument.
				if (reg == null)
				{
					if (select(item) != null)
					{
						mismatch();
						return;
					}
				}
				else if (!compare(reg, select(item)))
				{
					mismatch();
					return;
				}
			}

			apply(reg);
		}

		// Resets the activation flag and the member log string.
		public void Clear()
		{
			// Only the flag and the log string are reset. Registered definitions and the name map
			// are kept, so re-activation sees the same members.
			this.Activated = false;

			this.MemberLogString = this.Address.ToString();
		}

		// Validates that a candidate definition can be registered into the
		// group and inserts it. Throws when activation has already run or when
		// the address doesn't match the group's; rejects incompatible members.
		public void Add(TunnelDef definition)
		{
			if (this.Activated) throw new InvalidOperationException("Cannot modify activated instance.");

			// Definition must not be null: it is dereferenced here before any check.
			if (!this.Address.Equals(definition.InEndPoint)) throw new InvalidOperationException("Binding endpoint mismatch.");

			bool requiresServerName = ProtocolExtensions.RequiresMultiServerName(definition.InProtocol);

			if (this.Count > 0)
			{
				// Sharing an address needs a protocol that carries a server name. This sets
				// InconsistentDefinitions and rejects the definition.
				if (!requiresServerName)
				{
					this.InconsistentError($"Cannot activate tunnel definition {definition}. " +
						$"Multiple tunnel definitions (using {nameTable.GetName("ServerNames")}) " +
						$"are allowed only for tunnels using {ProtocolExtensions.GetMultiServerNameProtocols(" or ")} for inbound protocol");
				}
				// Activate re-checks protocol, TLS versions and DH size, and throws on a mismatch
				// there.
				this.CheckConsistency(definition, definition.InProtocol == First.InProtocol,
					"inbound 'protocol'");
				this.CheckConsistency(definition, definition.InTlsVersions == First.InTlsVersions,
					"inbound 'TLS versions'");
				this.CheckConsistency(definition, definition.DHKeySize == First.DHKeySize,
					"'DH key size'");
			}

			// A definition without server names is stored under the empty key only while the group
			// is empty. A later one is rejected as inconsistent.
			if (!requiresServerName || definition.ServerNames.Count == 0)
			{
				if (this.Count == 0)
				{
					this.definitionsByServerName.Add(NoServerNameKey, definition);
				}
				else
				{
					this.InconsistentError($"Cannot activate tunnel definition {definition}, " +
						$"because another definition using the same inbound address:port exists ({definitions[0]}). " +
						$"To enable multiple definitions for shared inbound address:port, please specify {nameTable.GetName("ServerNames")}");
				}
			}
			else
			{
				this.HasServerNames = true;
				foreach (string serverName in definition.ServerNames)
				{
					TunnelDef existing;
					// A duplicate name is rejected like the conflicts above; the names this
					// definition added before it are taken back, as the definition is not added.
					if (this.definitionsByServerName.TryGetValue(serverName, out existing))
					{
						foreach (string added in this.definitionsByServerName.Where(pair => pair.Value == definition).Select(pair => pair.Key).ToList())
							this.definitionsByServerName.Remove(added);
						this.InconsistentError((string)(
							$"Cannot activate tunnel definition {definition}, " +
							$"because another definition ({existing}) already specified the same {nameTable.GetName("ServerNames")} = '{serverName}'"));
					}

					// This warns once per declared name when an unnamed member already exists. The
					// named member is still added, and lookups by its names will prefer it over
					// the unnamed one.
					if (this.definitionsByServerName.TryGetValue(NoServerNameKey, out existing))
					{
						Serilog.Log.Warning((string)(
							$"Cannot activate tunnel definition {definition}, " +
							$"because there is another definition ({existing}), which has disabled " +
							$"'{nameTable.GetName("ServerNames")}'"));
					}

					this.definitionsByServerName.Add(serverName, definition);
				}
			}

			// The list keeps registration order, so First and Merge always refer to the earliest
			// added member.
			this.definitions.Add(definition);
		}

		// Reports an inconsistency when a member defines a different value.
		private void CheckConsistency(TunnelDef definition, bool equal, string what)
		{
			if (equal) return;

			InconsistentError($"Cannot activate tunnel definition {definition}, " +
				$"because another definition ({First}) already defined different {what}.\n" +
				$"When using '{nameTable.GetName("ServerNames")}' all tunnel definitions associated " +
				$"with the same inbound address ({definition.InEndPoint}) have to define the same {what}");
		}

		// Marks the group as inconsistent and rejects the definition.
		private void InconsistentError(string message)
		{
			InconsistentDefinitions = true;
			nohxi.ThrowValidationError(message);
		}

		// Resolves the definition to use for the supplied server name.
		// Returns the first member when the group does not declare any server
		// names, the literal-name match when a named member exists, the
		// wildcard ("*") match when present, or the empty-string member as
		// last resort. Returns null when no definition matches.
		public TunnelDef GetByServerName(string serverName)
		{
			if (!this.Activated) throw new InvalidOperationException("Group was not activated yet.");

			return this.FindByServerName(serverName);
		}

		// Dictionary lookup without the activation guard.
		private TunnelDef FindByServerName(string serverName)
		{
			// A group without server names ignores the requested name and always returns its
			// single member.
			if (!this.HasServerNames) return this.First;

			// A null name, meaning the client sent none, is treated like the unnamed-member key.
			string key = serverName ?? NoServerNameKey;

			if (this.definitionsByServerName.TryGetValue(key, out TunnelDef exact))
			{
				return exact;
			}

			// "*" is tried only after the exact name fails. An explicitly listed name always beats
			// the wildcard.
			if (this.definitionsByServerName.TryGetValue(WildcardServerName, out TunnelDef wildcard))
			{
				return wildcard;
			}

			if (this.definitionsByServerName.TryGetValue(NoServerNameKey, out TunnelDef unnamed))
			{
				return unnamed;
			}

			return null;
		}

		public override string ToString()
		{
			return this.MemberLogString;
		}

		IEnumerator<TunnelDef> IEnumerable<TunnelDef>.GetEnumerator() => this.definitions.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => this.definitions.GetEnumerator();
	}
}
