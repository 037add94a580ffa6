using System;
using System.Collections.Generic;
using System.Reflection;
using YamlDotNet.Core;

namespace Rebex.TlsProxy.Config
{
    /// <summary>
    /// Base class of a migration converting a previous configuration version to the current one.
    /// </summary>
    /// <typeparam name="T">type of the configuration</typeparam>
    public abstract class MigrationBase<T>
    {
        /// <summary>
        /// Gives the migration the chance to handle a configuration key during deserialization.
        /// </summary>
        /// <param name="obj">the object being deserialized</param>
        /// <param name="name">the name of the configuration key</param>
        /// <param name="parser">the YAML parser</param>
        /// <param name="nestedObjectDeserializer">deserializer for nested values</param>
        /// <returns>true if the key was handled by the migration</returns>
        [Obfuscation(Exclude = true, Feature = "applyToPrivate;applyToChildren")]
        public abstract bool Override(object obj, string name, IParser parser, Func<IParser, Type, object> nestedObjectDeserializer);

        /// <summary>
        /// Applies all registered migrations onto the configuration.
        /// </summary>
        /// <param name="configuration">the deserialized configuration</param>
        public void Invoke(T configuration)
        {
            // Migrations run in registration order, so each one sees the changes made by earlier
            // ones. With none registered, nothing happens.
            foreach (var migration in m_migrations)
            {
                migration(configuration);
            }
        }

        /// <summary>
        /// Logs a warning about a deprecated configuration key.
        /// </summary>
        /// <param name="key">the deprecated key</param>
        /// <param name="newKey">the key to use instead</param>
        /// <param name="version">the version since which the key is deprecated</param>
        protected void WarnDeprecated(string key, string newKey, string version)
        {
            // Key and NewKey are rendered as quoted strings, Version as a literal.
            Serilog.Log.Warning("Configuration key {Key} is deprecated since version {Version:L} and will be removed in future versions. Please use {NewKey} instead.", key, version, newKey);
        }

        /// <summary>
        /// Registers a migration to be applied after deserialization.
        /// </summary>
        /// <param name="migration">the migration</param>
        protected void AddMigration(Action<T> migration)
        {
            // Registered actions stay for the lifetime of this instance, so calling Invoke twice
            // applies each one twice.
            m_migrations.Add(migration);
        }

        /// <summary>
        /// Deserializes the current value using the nested object deserializer.
        /// </summary>
        protected TValue Deserialize<TValue>(IParser parser, Func<IParser, Type, object> nestedObjectDeserializer)
        {
            // The cast throws InvalidCastException if the nested deserializer returns another
            // type. A null result passes for reference types.
            return (TValue)nestedObjectDeserializer(parser, typeof(TValue));
        }

        private readonly IList<Action<T>> m_migrations = new List<Action<T>>();
    }
}
