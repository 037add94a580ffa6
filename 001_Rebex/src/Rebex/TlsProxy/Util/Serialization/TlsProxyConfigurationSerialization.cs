using System;
using System.Runtime.Serialization;
using FluentValidation;
using FluentValidation.Results;
using Rebex.TlsProxy.Util.Acl;
using Serilog;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using YamlDotNet.Serialization.NodeDeserializers;
using YamlDotNet.Serialization.NodeTypeResolvers;

namespace Rebex.TlsProxy.Util.Serialization;

public class TlsProxyConfigurationSerialization
{
    public static T LoadFromYaml<T>(
        string yaml,
        Func<TlsProxyConfigurationNodeOverride<T>> nodeOverridesFactory,
        AbstractValidator<T>? validator = null,
        string? validationDisplayName = null)
        where T:new()
    {
        // A fresh override per load, because its queued actions must not carry over between
        // documents.
        var nodeOverrides = nodeOverridesFactory.Invoke();
        var deserializer = GetDeserializer(nodeOverrides);

        T? obj;
        try
        {
            obj = deserializer.Deserialize<T>(yaml);
        }
        catch (YamlException ex)
        {
            Log.Error(ex.ToStringDemystified());
            // The unwrapped exception is thrown after the full stack is logged, so callers see the
            // inner cause.
            throw ex.Unwrap();
        }
        catch (SerializationException ex)
        {
            Log.Error(ex.ToStringDemystified());
            throw ex.Unwrap();
        }

        // An empty document deserializes to null; defaults from the parameterless constructor are
        // used instead.
        obj ??= new T();

        // Override actions run before validation so validation sees their final values.
        nodeOverrides?.Run(obj);

        if (validator is not null)
        {
            // Every problem is logged first, so warnings appear even when errors make the load
            // fail.
            var result = validator.Validate(obj);

            // log all problems
            LogValidationMessages(result, validationDisplayName);

            // throw exception if needed
            if (!result.IsValid)
            {
                throw new ValidationException(result.Errors).Unwrap();
            }
        }

        return obj;
    }
    
    public static void LogValidationMessages(ValidationResult result, string? validationDisplayName)
    {
        foreach (var error in result.Errors)
        {
            switch (error.Severity)
            {
                case Severity.Error:
                    Log.Error("Error in {Source:L} for {PropertyName:L}: {Error:L}",
                        validationDisplayName, error.PropertyName, error.ErrorMessage);
                    break;

                case Severity.Warning:
                    Log.Warning("Warning in {Source:L} for {PropertyName:L}: {Warning:L}",
                        validationDisplayName, error.PropertyName, error.ErrorMessage);
                    break;

                case Severity.Info:
                    // Info-level findings are written at Warning level.
                    Log.Warning("Info for {PropertyName:L} in {Source:L}: {Info:L}",
                       error.PropertyName, validationDisplayName, error.ErrorMessage);
                    break;
            }
        }
    }

    public static string SaveToYaml<T>(T obj)
    {
        var serializer = GetSerializer();
        return serializer.Serialize(obj);
    }

    private static IDeserializer GetDeserializer<T>(TlsProxyConfigurationNodeOverride<T>? nodeOverrides = null)
    {
        // Replaces the built-in object deserializer so every mapping goes through the override
        // hook.
        var builder = new DeserializerBuilder()
            .WithNodeDeserializer(
                ond => new CustomNodeDeserializer<T>((ObjectNodeDeserializer)ond, nodeOverrides),
                s => s.InsteadOf<ObjectNodeDeserializer>()
            )
            .WithTypeConverter(new PortRangeTypeConverter())
            .WithTypeConverter(new IPEndPointTypeConverter())
            .WithTypeConverter(new RelaysTypeConverter())
            .WithTypeConverter(new LogLevelTypeConverter())
            .WithTypeConverter(new FilterOptionTypeConverter())
            .WithTypeConverter(new AccountRightOptionTypeConverter())
            .WithTypeConverter(new AccountTypeOptionTypeConverter())
            .WithTypeConverter(new HostRestrictionTypeConverter())
            .WithNamingConvention(CamelCaseNamingConvention.Instance);

        return builder.Build();
    }

    private static ISerializer GetSerializer()
    {
        // Registers the same converters as the deserializer so a saved file round-trips through
        // LoadFromYaml.
        var builder = new SerializerBuilder()
            .WithTypeConverter(new PortRangeTypeConverter())
            .WithTypeConverter(new IPEndPointTypeConverter())
            .WithTypeConverter(new RelaysTypeConverter())
            .WithTypeConverter(new LogLevelTypeConverter())
            .WithTypeConverter(new FilterOptionTypeConverter())
            .WithTypeConverter(new AccountRightOptionTypeConverter())
            .WithTypeConverter(new AccountTypeOptionTypeConverter())
            .WithTypeConverter(new HostRestrictionTypeConverter())
            .WithNamingConvention(CamelCaseNamingConvention.Instance);

        return builder.Build();
    }
}
