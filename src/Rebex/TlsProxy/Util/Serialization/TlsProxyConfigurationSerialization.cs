/*
 * Loads and saves configuration objects as camelCase YAML. LoadFromYaml builds a deserializer
 * around a new node override and deserializes the text. It then falls back to a new instance for
 * empty input, runs the override's queued actions and validates the result. Every YAML, mapping or
 * validation problem is logged before it is rethrown. SaveToYaml uses the same type converters and
 * naming, so saved output reads back through the same conversions.
 */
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
        // A new override is requested for each load because its queued actions stay on the
        // instance and would be replayed by Run.
        var nodeOverrides = nodeOverridesFactory.Invoke();
        var deserializer = GetDeserializer(nodeOverrides);

        T? obj;
        try
        {
            obj = deserializer.Deserialize<T>(yaml);
        }
        catch (YamlException ex)
        {
            // A bad key or value carries its text in the inner exception; a syntax error in its
            // own message, after the position. The scanner's one error without a text (a bare
            // Exception) is a line less indented than the '{' or '[' collection it continues.
            Log.Error("Error in {Source:l} at line {Line}, column {Column}: {Error:l}{Context:l}",
                validationDisplayName, ex.Start.Line, ex.Start.Column,
                ex.InnerException?.GetType() == typeof(Exception)
                    ? "While scanning a flow collection ('{' or '['), found a line indented less than the collection; is it closed?"
                    : ex.InnerException?.Message ?? ex.Message.Replace($"{ex.Start} - {ex.End}: ", ""),
                ex.GetErrorContext(yaml));
            // Thrown as reported, so the caller does not log it again.
            throw ex.Report();
        }
        catch (SerializationException ex)
        {
            // This exception has no position, so only the source name and the message are logged.
            Log.Error("Error in {Source:l}: {Error:l}", validationDisplayName, ex.Message);
            throw ex.Report();
        }

        // Empty or comment-only YAML deserializes to null. A default instance is used instead, so
        // the overrides and validation still run.
        obj ??= new T();

        // Queued actions run after the whole document is read and before validation, so the
        // validator sees the adjusted values.
        nodeOverrides?.Run(obj);

        // Without a validator, the caller gets the object with only the overrides' adjustments
        // applied.
        if (validator is not null)
        {
            var result = validator.Validate(obj);

            // log all problems
            LogValidationMessages(result, validationDisplayName);

            // throw exception if needed
            if (!result.IsValid)
            {
                throw new ValidationException(result.Errors).Report();
            }
        }

        return obj;
    }
    
    /// <summary>
    /// Maps each validation entry's severity to the matching log level and names the source and the
    /// property path. The Info template orders its arguments differently to fit its placeholders.
    /// </summary>
    public static void LogValidationMessages(ValidationResult result, string? validationDisplayName)
    {
        foreach (var error in result.Errors)
        {
            switch (error.Severity)
            {
                case Severity.Error:
                    Log.Error("Error in {Source:l} for {PropertyName:l}: {Error:l}",
                        validationDisplayName, error.PropertyName, error.ErrorMessage);
                    break;

                case Severity.Warning:
                    Log.Warning("Warning in {Source:l} for {PropertyName:l}: {Warning:l}",
                        validationDisplayName, error.PropertyName, error.ErrorMessage);
                    break;

                case Severity.Info:
                    Log.Information("Info for {PropertyName:l} in {Source:l}: {Info:l}",
                       error.PropertyName, validationDisplayName, error.ErrorMessage);
                    break;
            }
        }
    }

    public static string SaveToYaml<T>(T obj)
    {
        // A new serializer is built on each call. Null properties are omitted, so a saved file
        // lists only the values that are set.
        var serializer = GetSerializer();
        return serializer.Serialize(obj);
    }

    private static IDeserializer GetDeserializer<T>(TlsProxyConfigurationNodeOverride<T>? nodeOverrides = null)
    {
        // InsteadOf swaps the built-in object deserializer for the custom one. The factory
        // receives the replaced instance, and the custom deserializer copies its settings from it.
        // The converter list matches GetSerializer, so values round-trip.
        var builder = new DeserializerBuilder()
            .WithNodeDeserializer(
                ond => new CustomNodeDeserializer<T>((ObjectNodeDeserializer)ond, nodeOverrides),
                s => s.InsteadOf<ObjectNodeDeserializer>()
            )
            .WithTypeConverter(new IntWrapperYamlConverter())
            .WithTypeConverter(new IPAddressRangeYamlConverter())
            .WithTypeConverter(new CipherSuiteSettingYamlConverter())
            .WithTypeConverter(new IPEndPointTypeConverter())
            .WithTypeConverter(new LogLevelTypeConverter())
            .WithTypeConverter(new ConfigEnumYamlConverter())
            .WithNamingConvention(CamelCaseNamingConvention.Instance);

        return builder.Build();
    }

    private static ISerializer GetSerializer()
    {
        // The converters and naming convention mirror GetDeserializer, so a saved file loads back
        // with the same keys and value formats. No node override takes part on this side.
        var builder = new SerializerBuilder()
            .WithTypeConverter(new IntWrapperYamlConverter())
            .WithTypeConverter(new IPAddressRangeYamlConverter())
            .WithTypeConverter(new CipherSuiteSettingYamlConverter())
            .WithTypeConverter(new IPEndPointTypeConverter())
            .WithTypeConverter(new LogLevelTypeConverter())
            .WithTypeConverter(new ConfigEnumYamlConverter())
            .ConfigureDefaultValuesHandling(DefaultValuesHandling.OmitNull)
            .WithNamingConvention(CamelCaseNamingConvention.Instance);

        return builder.Build();
    }
}
