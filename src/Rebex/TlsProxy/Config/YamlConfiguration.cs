using System;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using FluentValidation;
using FluentValidation.Results;
using Rebex.TlsProxy.Util;
using Rebex.TlsProxy.Util.Acl;
using Rebex.TlsProxy.Util.Serialization;
using Serilog.Events;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using YamlDotNet.Serialization.NodeDeserializers;

namespace Rebex.TlsProxy.Config
{
    /// <summary>
    /// Provides (de-)serialization of YAML configuration files, optionally migrating from a previous version.
    /// </summary>
    public class YamlConfiguration
    {
        /// <summary>
        /// Deserializes a configuration from YAML.
        /// </summary>
        /// <typeparam name="T">type of the configuration</typeparam>
        /// <param name="content">the YAML content</param>
        /// <param name="migrationFactory">creates the <see cref="MigrationBase{T}"/> converting from the previous to the new config version</param>
        /// <param name="validator">a <see cref="AbstractValidator{T}"/> to use for validation of the configuration</param>
        /// <param name="source">source of the configuration</param>
        /// <returns>the deserialized configuration</returns>
        public static T Deserialize<T>(string content, Func<MigrationBase<T>> migrationFactory, AbstractValidator<T> validator = null, string source = null) where T : new()
        {
            // The migration is created once per call, and the same instance goes to the
            // deserializer and is invoked afterwards. Actions it registers while keys are read are
            // therefore applied to this load only.
            var migrate = migrationFactory();
            var deserializer = DeserializerFactory(migrate);
            T configuration;
            try
            {
                // Both YAML syntax errors and type conversion errors are logged with a readable
                // message before the call aborts. The cause then reaches the log even if the
                // caller reports only the abort.
                configuration = deserializer.Deserialize<T>(content);
            }
            catch (YamlException e)
            {
                Serilog.Log.Error(ExceptionHelper.GetYamlErrorMessage(e));
                throw ExceptionHelper.Abort(e);
            }
            catch (SerializationException e)
            {
                Serilog.Log.Error(ExceptionHelper.GetYamlErrorMessage(e));
                throw ExceptionHelper.Abort(e);
            }

            // An empty or comment-only document deserializes to null. A default instance keeps
            // migrations and validation working on a non-null object, so an empty file loads as
            // all defaults.
            configuration ??= new T();

            // apply migrations
            migrate?.Invoke(configuration);

            // apply validations
            if (validator != null)
            {
                // Validation runs after the migrations, so the rules see values that were moved
                // over from deprecated keys.
                var result = validator.Validate(configuration);
                // Every failure is logged, whatever its severity, before the result decides
                // whether loading aborts.
                LogValidationResult(result, source);
                if (!result.IsValid)
                {
                    throw ExceptionHelper.Abort(new ValidationException(result.Errors));
                }
            }

            return configuration;
        }

        /// <summary>
        /// Logs the validation result of Serilog with appropriate log level.
        /// </summary>
        /// <param name="result">a <see cref="ValidationResult"/></param>
        /// <param name="source">the source from which the configuration was loaded or null</param>
        public static void LogValidationResult(ValidationResult result, string source)
        {
            // An empty error list logs nothing. Severities other than these three are skipped.
            foreach (var error in result.Errors)
            {
                switch (error.Severity)
                {
                    case Severity.Error:
                        Serilog.Log.Error("Error in {Source:L} for {PropertyName:L}: {Error:L}", source, error.PropertyName, error.ErrorMessage);
                        break;
                    case Severity.Warning:
                        Serilog.Log.Warning("Warning in {Source:L} for {PropertyName:L}: {Warning:L}", source, error.PropertyName, error.ErrorMessage);
                        break;
                    case Severity.Info:
                        Serilog.Log.Information("Info for {PropertyName:L} in {Source:L}: {Info:L}", error.PropertyName, source, error.ErrorMessage);
                        break;
                }
            }
        }

        /// <summary>
        /// Serializes a configuration to a YAML-format.
        /// </summary>
        /// <param name="configuration">the configuration</param>
        /// <returns>a YAML document as <see cref="string"/></returns>
        public static string Serialize<T>(T configuration)
        {
            var serializer = SerializerFactory();
            return serializer.Serialize(configuration);
        }

        /// <summary>
        /// Creates a <see cref="IDeserializer"/> for the current version of configuration. Will apply migration for older versions, if
        /// a <see cref="MigrationBase{T}"/> is given.
        /// </summary>
        /// <param name="migrate"> the <see cref="MigrationBase{T}"/> to be added to the <see cref="IDeserializer"/> </param>
        /// <returns>The <see cref="IDeserializer"/></returns>
        private static IDeserializer DeserializerFactory<T>(MigrationBase<T> migrate = null)
        {
            // The custom object node deserializer replaces the default one so the migration can
            // intercept keys. It wraps the original deserializer, which handles the keys the
            // migration leaves alone. With camel case naming, a property FooBar maps to the key
            // fooBar.
            return new DeserializerBuilder()
                .WithNodeDeserializer(inner => new CustomNodeDeserializer<T>((ObjectNodeDeserializer)inner, migrate), s => s.InsteadOf<ObjectNodeDeserializer>())
                .WithTypeConverter(new IPAddressYamlTypeConverter())
                .WithTypeConverter(new IPEndPointYamlTypeConverter())
                .WithTypeConverter(new CertificateHashesConverter())
                .WithTypeConverter(new ProtocolListConverter())
                .WithTypeConverter(new UserDomainTypeConverter())
                .WithTypeConverter(new TraceLevelTypeConverter())
                .WithTypeConverter(new ServerConfigConverter())
                .WithTypeConverter(new LogLevelTypeConverter())
                .WithNamingConvention(new CamelCaseNamingConvention())
                .Build();
        }

        /// <summary>
        /// Creates a <see cref="ISerializer"/> for the current version of configuration.
        /// </summary>
        /// <returns>The <see cref="ISerializer"/></returns>
        private static ISerializer SerializerFactory()
        {
            // The serializer registers the same converters so that a saved file reads back with
            // the same types. It has no migration hook, so it writes only the current properties.
            return new SerializerBuilder()
                .WithTypeConverter(new IPAddressYamlTypeConverter())
                .WithTypeConverter(new IPEndPointYamlTypeConverter())
                .WithTypeConverter(new CertificateHashesConverter())
                .WithTypeConverter(new ProtocolListConverter())
                .WithTypeConverter(new UserDomainTypeConverter())
                .WithTypeConverter(new TraceLevelTypeConverter())
                .WithTypeConverter(new LogLevelTypeConverter())
                .WithTypeConverter(new ServerConfigConverter())
                .WithNamingConvention(new CamelCaseNamingConvention())
                .Build();
        }
    }

    /// <summary>
    /// Custom type converter for <see cref="IPEndPoint"/>. Serializes the IP end point as a string.
    /// </summary>
    // ReSharper disable once ClassNeverInstantiated.Global
    // ReSharper disable once InconsistentNaming
    public class IPEndPointYamlTypeConverter : IYamlTypeConverter
    {
        /// <summary>
        /// IsAssignableFrom also accepts types derived from IPEndPoint.
        /// </summary>
        public bool Accepts(Type type) => typeof(IPEndPoint).GetTypeInfo().IsAssignableFrom(type);
        public object ReadYaml(IParser parser, Type type)
        {
            var scalar = parser.Expect<Scalar>();
            return IPEndPoint.Parse(scalar.Value);
        }
        public void WriteYaml(IEmitter emitter, object value, Type type)
        {
            // ToString yields the same "address:port" form that ReadYaml parses, so values
            // round-trip.
            var serialized = ((IPEndPoint)value).ToString();
            emitter.Emit(new Scalar(serialized));
        }
    }

    /// <summary>
    /// Custom type converter for <see cref="LogEventLevel"/>.
    /// </summary>
    // ReSharper disable once ClassNeverInstantiated.Global
    public class LogLevelTypeConverter : IYamlTypeConverter
    {
        /// <summary>
        /// The nullable type is accepted so that optional properties also go through this
        /// converter.
        /// </summary>
        public bool Accepts(Type type) => type == typeof(LogEventLevel) ||
                                          type == typeof(LogEventLevel?);

        public object ReadYaml(IParser parser, Type type)
        {
            var scalar = parser.Expect<Scalar>();
            return scalar.Value.ParseLogEventLevel();
        }

        public void WriteYaml(IEmitter emitter, object value, Type type)
        {
            // Written as the enum name, for example "Information".
            emitter.Emit(new Scalar(((LogEventLevel)value).ToString()));
        }
    }

    /// <summary>
    /// Custom type converter for <see cref="UserDomain"/>. Serializes the value as a string.
    /// </summary>
    // ReSharper disable once ClassNeverInstantiated.Global
    public class UserDomainTypeConverter : IYamlTypeConverter
    {
        public bool Accepts(Type type) => type == typeof(UserDomain);
        public object ReadYaml(IParser parser, Type type)
        {
            var scalar = parser.Expect<Scalar>();
            return new UserDomain(scalar.Value);
        }
        public void WriteYaml(IEmitter emitter, object value, Type type)
        {
            emitter.Emit(new Scalar(value.ToString()));
        }
    }

    /// <summary>
    /// Custom type converter for <see cref="CustomProtocol"/>. Serializes the protocols as a comma separated list.
    /// </summary>
    // ReSharper disable once ClassNeverInstantiated.Global
    public class ProtocolListConverter : IYamlTypeConverter
    {
        public bool Accepts(Type type) => type == typeof(CustomProtocol) ||
                                          type == typeof(CustomProtocol?);
        public object ReadYaml(IParser parser, Type type)
        {
            var scalar = parser.Expect<Scalar>();
            return scalar.Value.ParseCustomProtocol();
        }

        public void WriteYaml(IEmitter emitter, object value, Type type)
        {
            // Written as one comma-separated scalar, the form ReadYaml passes to
            // ParseCustomProtocol.
            var serialized = ((CustomProtocol)value).ToString(",");
            emitter.Emit(new Scalar(serialized));
        }
    }

    /// <summary>
    /// Custom type converter for <see cref="TracingOptions"/> enum.
    /// </summary>
    // ReSharper disable once ClassNeverInstantiated.Global
    public class TraceLevelTypeConverter : IYamlTypeConverter
    {
        public bool Accepts(Type type) => type == typeof(TracingOptions) || type == typeof(TracingOptions?);
        public object ReadYaml(IParser parser, Type type)
        {
            var scalar = parser.Expect<Scalar>();
            return scalar.Value.ParseTracingOptions();
        }
        public void WriteYaml(IEmitter emitter, object value, Type type)
        {
            // The flags are joined with commas into one scalar, mirroring ReadYaml.
            var serialized = ((TracingOptions)value).ToString(",");
            emitter.Emit(new Scalar(serialized));
        }
    }
}
