/*
 * Override hook for the TLS proxy configuration that claims no keys, so each key goes through
 * ordinary property mapping.
 */
using System;
using YamlDotNet.Core;
using Serilog;
using Serilog.Events;
using System.Reflection;
using YamlDotNet.Serialization.NamingConventions;
using YamlDotNet.Serialization.NodeDeserializers;
using YamlDotNet.Serialization;

using System.Runtime.CompilerServices;


namespace Rebex.TlsProxy.Util.Serialization
{
    /// <summary>
    ///     Apply YAML overrides for <see cref="Config.TlsProxyConfiguration" />.
    /// </summary>
    [Obfuscation(Exclude = true, Feature = "applyToPrivate;applyToChildren")]
    public class TlsProxyConfigurationNodeOverride : TlsProxyConfigurationNodeOverride<Config.TlsProxyConfiguration>
    {

        [Obfuscation(Exclude = true, Feature = "applyToPrivate;applyToChildren")]
        public override bool Override(object obj, string name, IParser parser, Func<IParser, Type, object?> nestedObjectDeserializer)
        {
            if (!(obj is Config.TlsProxyConfiguration c))
            {
                return false;
            }

            // Only the default branch exists, so this returns false for every key. It does the
            // same for objects that are not a configuration.
            switch (name)
            {
                default: return false;
            }
        }
    }
}
