/*
 * Base class for per-type YAML key overrides. Derived classes claim chosen keys during
 * deserialization and may queue actions, which Run applies to the finished object after every key
 * has been read. ReadValue reads the next node as a given type through the deserializer chain.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Serilog;
using YamlDotNet.Core;

namespace Rebex.TlsProxy.Util.Serialization;

/// <summary>
///     Base for YAML node overrides applied while deserializing <typeparamref name="T" />.
/// </summary>
public abstract class TlsProxyConfigurationNodeOverride<T>
{
    /// <summary>
    /// Actions pile up on this instance, so each Run replays every action queued since the instance
    /// was created.
    /// </summary>
    private readonly IList<Action<T>> _actions = new List<Action<T>>();

    [Obfuscation(Exclude = true, Feature = "applyToPrivate;applyToChildren")]
    public abstract bool Override(object obj, string name, IParser parser, Func<IParser, Type, object?> nestedObjectDeserializer);

    public void Run(T obj)
    {
        foreach (var action in _actions)
        {
            action(obj);
        }
    }

    protected void LogDeprecatedKey(string key, string newKey, string version)
    {
        Log.Warning("Configuration key {Key} is deprecated since version {Version:L} and will be removed in future versions. Please use {NewKey} instead.",
            key, version, newKey);
    }

    protected void AddAction(Action<T> action)
    {
        _actions.Add(action);
    }

    protected TValue ReadValue<TValue>(IParser parser, Func<IParser, Type, object?> nestedObjectDeserializer)
    {
        return (TValue)nestedObjectDeserializer(parser, typeof(TValue))!;
    }
}
