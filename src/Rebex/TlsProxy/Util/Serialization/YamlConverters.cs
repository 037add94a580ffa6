/*
 * Converts configuration option types to and from single YAML scalars, with one converter class
 * per type. Each Accepts method picks its type by exact match (some also take the nullable form),
 * except the relays converter, which also takes derived types. ReadYaml consumes one Scalar event
 * and passes its text to a constructor, an integer cast or a parse helper. WriteYaml emits one
 * scalar, built either from ToString or from a formatting helper in OptionExtensions.
 */
using System;
using System.Reflection;
using Serilog.Events;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;
using Rebex.TlsProxy.Config.Options;
using Rebex.TlsProxy.Config;
using Rebex.TlsProxy.Util.Acl;
using System.Net;

namespace Rebex.TlsProxy.Util.Serialization
{
    public class HostRestrictionTypeConverter : IYamlTypeConverter
    {
        public bool Accepts(Type type)
        {
            // Only an exact type match is accepted, unlike RelaysTypeConverter below, so a
            // subclass of HostRestrictionOption would not reach this converter.
            return type == typeof(HostRestrictionOption);
        }

        public object ReadYaml(IParser parser, Type type)
        {
            // Expect throws a YamlException when the node is not a scalar, so a mapping or
            // sequence in this position fails the load.
            var s = parser.Expect<Scalar>();
            return new HostRestrictionOption(s.Value);
        }

        public void WriteYaml(IEmitter emitter, object? value, Type type)
        {
            // The emitted text must be accepted by the HostRestrictionOption string constructor so
            // saved files load again.
            emitter.Emit(new Scalar(value!.ToString()!));
        }
    }

    public class PortRangeTypeConverter : IYamlTypeConverter
    {
        public bool Accepts(Type type)
        {
            return type == typeof(PortRangeOption);
        }

        public object ReadYaml(IParser parser, Type type)
        {
            var s = parser.Expect<Scalar>();
            // The scalar must be a plain integer; int.Parse throws on anything else, including
            // empty values.
            return (PortRangeOption)int.Parse(s.Value);
        }

        public void WriteYaml(IEmitter emitter, object? value, Type type)
        {
            // ReadYaml parses with int.Parse, so this text loads again only if ToString yields a
            // plain integer such as 8443.
            emitter.Emit(new Scalar(value!.ToString()!));
        }
    }

    public class RelaysTypeConverter : IYamlTypeConverter
    {
        public bool Accepts(Type type)
        {
            // Matches RelaysOption and any type derived from it.
            return typeof(RelaysOption).GetTypeInfo().IsAssignableFrom(type);
        }

        public object ReadYaml(IParser parser, Type type)
        {
            var s = parser.Expect<Scalar>();
            // The requested type is not passed on, so a derived type accepted above still gets
            // whatever RelaysOption.Parse returns.
            return RelaysOption.Parse(s.Value);
        }

        public void WriteYaml(IEmitter emitter, object? value, Type type)
        {
            var s = ((RelaysOption)value!).ToString()!;
            emitter.Emit(new Scalar(s));
        }
    }

    public class FilterOptionTypeConverter : IYamlTypeConverter
    {
        public bool Accepts(Type type)
        {
            // Listing the nullable form as well lets properties declared either way reach this
            // converter.
            return (type == typeof(FilterOption))
                   || (type == typeof(FilterOption?));
        }

        public object ReadYaml(IParser parser, Type type)
        {
            var s = parser.Expect<Scalar>();
            return OptionExtensions.ParseFilterOption(s.Value);
        }

        public void WriteYaml(IEmitter emitter, object? value, Type type)
        {
            // Written through ToYamlString so the output matches what ParseFilterOption reads
            // back.
            emitter.Emit(new Scalar(OptionExtensions.ToYamlString((FilterOption)value!)));
        }
    }

    public class AccountRightOptionTypeConverter : IYamlTypeConverter
    {
        public bool Accepts(Type type)
        {
            return (type == typeof(AccountRightOption))
                || (type == typeof(AccountRightOption?));
        }

        public object ReadYaml(IParser parser, Type type)
        {
            var s = parser.Expect<Scalar>();
            return OptionExtensions.ParseAccountRights(s.Value);
        }

        public void WriteYaml(IEmitter emitter, object? value, Type type)
        {
            // Flags are joined with "," so ParseAccountRights can split them again on load.
            emitter.Emit(new Scalar(OptionExtensions.FormatAccountRights((AccountRightOption)value!, ",")));
        }
    }

    public class AccountTypeOptionTypeConverter : IYamlTypeConverter
    {
        public bool Accepts(Type type)
        {
            return (type == typeof(AccountTypeOption))
                || (type == typeof(AccountTypeOption?));
        }

        public object ReadYaml(IParser parser, Type type)
        {
            var s = parser.Expect<Scalar>();
            return OptionExtensions.ParseAccountTypes(s.Value);
        }

        public void WriteYaml(IEmitter emitter, object? value, Type type)
        {
            // Uses the same "," separator as the account rights converter, so both flag lists are
            // written alike.
            emitter.Emit(new Scalar(OptionExtensions.FormatAccountTypes((AccountTypeOption)value!, ",")));
        }
    }
}
