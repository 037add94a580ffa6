/*
 * Takes the place of YamlDotNet's object node deserializer, so that each mapping key is offered to
 * a node override before the normal property lookup. The constructor copies the object factory,
 * type inspector and unmatched-key setting out of the replaced deserializer by reflection, so both
 * resolve properties alike. Deserialize then walks the mapping key by key and writes the converted
 * values into a newly created object.
 */
using System.Reflection;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NodeDeserializers;
using YamlDotNet.Serialization.Utilities;

namespace Rebex.TlsProxy.Util.Serialization;

/// <summary>
///     Deserializes objects using by mapping YAML mapping node keys to .NET properties.
/// </summary>
[Obfuscation(Exclude = true, Feature = "applyToPrivate;applyToChildren")]
public class CustomNodeDeserializer<T> : INodeDeserializer
{
    private readonly IObjectFactory _objectFactory;

    private readonly ITypeInspector _typeDescriptor;

    private readonly bool _ignoreUnmatched;

    private readonly TlsProxyConfigurationNodeOverride<T>? _nodeOverride;

    public CustomNodeDeserializer(ObjectNodeDeserializer ond, TlsProxyConfigurationNodeOverride<T>? nodeOverride = null)
    {
        // These reads depend on the private field names inside ObjectNodeDeserializer. If one is
        // absent, GetField returns null and construction fails with a NullReferenceException.
        _objectFactory = GetFieldValueNonPublic<IObjectFactory>("objectFactory");
        _typeDescriptor = GetFieldValueNonPublic<ITypeInspector>("typeDescriptor");
        _ignoreUnmatched = GetFieldValueNonPublic<bool>("ignoreUnmatched");
        _nodeOverride = nodeOverride;

        TValue GetFieldValueNonPublic<TValue>(string name) =>
            (TValue)typeof(ObjectNodeDeserializer)
                .GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!
                .GetValue(ond)!;
    }

    public bool Deserialize(
        IParser parser,
        Type expectedType,
        Func<IParser, Type, object?> nestedObjectDeserializer,
        out object? value)
    {
        // Returning false for a node that is not a mapping leaves scalars and sequences to the
        // other deserializers in the chain.
        if (parser.Allow<MappingStart>() is null)
        {
            value = null;
            return false;
        }

        value = _objectFactory.Create(expectedType);
        while (!parser.Accept<MappingEnd>())
        {
            var propertyName = parser.Expect<Scalar>();
            // A true result means the override has already consumed the key's value events, so the
            // loop moves straight to the next key.
            if (_nodeOverride is not null && _nodeOverride.Override(value, propertyName.Value, parser, nestedObjectDeserializer))
            {
                continue;
            }

            var property = _typeDescriptor.GetProperty(expectedType, null, propertyName.Value, _ignoreUnmatched);
            if (property is null)
            {
                // The value of an unknown key, including any nested mapping or sequence, is
                // skipped so the parser stays aligned on the next key.
                parser.SkipThisAndNestedEvents();
                continue;
            }

            var propertyValue = nestedObjectDeserializer(parser, property.Type);

            // A promise stands for a value that is not resolved yet, such as an alias. The write
            // is deferred until the value arrives and targets the object captured here.
            if (propertyValue is IValuePromise valuePromise)
            {
                var valueRef = value;
                valuePromise.ValueAvailable += v =>
                    property.Write(valueRef, TypeConverter.ChangeType(v, property.Type));
            }
            else
            {
                var convertedValue = TypeConverter.ChangeType(propertyValue, property.Type);

                // A null value, for example from "key: ~", is not written, so the property keeps
                // whatever the object factory set.
                if (convertedValue is not null)
                {
                    property.Write(value, convertedValue);
                }
            }
        }

        parser.Expect<MappingEnd>();

        return true;
    }
}
