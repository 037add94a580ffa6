/*
 * Supports reading YAML configuration: one method turns a YamlException into a numbered excerpt of
 * the source with carets under the failing span, and the converters map single scalar nodes to
 * configuration value types and back. Each converter's ReadYaml takes exactly one scalar event
 * from the parser and hands its text to that type's own parse method. WriteYaml emits one scalar
 * holding the value's text form. The converters share no state, and each one is picked by its
 * Accepts check.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Rebex.Net;
using Rebex.TlsProxy;
using Rebex.TlsProxy.Configuration.Model;
using Rebex.TlsProxy.Util;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;

namespace Rebex.TlsProxy;

public static class YamlExtensions
{
	#region Methods

    /// <summary>
    /// Formats the failing lines with two lines of context before and after, and a caret marker
    /// under the error span. For example, an error on line 5 shows lines 2 to 7.
    /// </summary>
    public static string GetErrorContext(this YamlException exception, string yaml)
    {
	    var lines = SplitLines(yaml);
	    var firstLine  = System.Math.Max(exception.Start.Line - 3, 1);
	    // A multi-line span puts the caret start at column 1.
	    var caretColumn = exception.Start.Line == exception.End.Line ? exception.Start.Column : 1;
	    // Clamped to the real line count so that lines[i - 1] never reads past the end. Empty YAML
	    // gives a count of 0, and the loop below does not run.
	    var lastLine = System.Math.Min(exception.End.Line + 2, lines.Count);
	    var stringBuilder = new System.Text.StringBuilder();
	    stringBuilder.AppendLine();
	    for (var i = firstLine; i <= lastLine; i++)
	    {
		    // {i,4} right-aligns the line number in four characters. For a span on one line from
		    // column 3 to column 7, the marker line is 8 spaces followed by 5 carets.
		    stringBuilder.AppendLine($"{i,4}: {lines[i - 1]}");
		    // The prefix "{i,4}: " is six characters wide, so carets start at 6 + column - 1.
		    if (i == exception.End.Line) stringBuilder.AppendLine("".PadLeft(6 + caretColumn - 1, ' ') + "".PadLeft(exception.End.Column - caretColumn + 1, '^'));
	    }
	    return stringBuilder.ToString();
    }

    /// <summary>
    /// StringReader.ReadLine splits on \n, \r\n and \r, and a trailing newline adds no empty last
    /// line. This keeps list index i - 1 aligned with YAML line i.
    /// </summary>
    static IList<string> SplitLines(string text)
    {
	    var lines = new System.Collections.Generic.List<string>();
	    using var stringReader = new StringReader(text);
	    string line;
	    while ((line = stringReader.ReadLine()) != null) lines.Add(line);
	    return lines.AsReadOnly();
    }
	
	#endregion
}

public class ConfigEnumYamlConverter : IYamlTypeConverter
{
	#region IYamlTypeConverter Members

    public bool Accepts(System.Type type)
    {
	    // The nullable form is accepted too, so optional enum settings use this converter.
	    return type == typeof(ValueEncoding) || type == typeof(ValueEncoding?);
    }

    public object ReadYaml(IParser parser, System.Type type)
    {
	    // Expect consumes the next event and throws if it is not a scalar, so a mapping or
	    // sequence in place of the value fails the parse.
	    var scalar = YamlDotNet.Core.ParserExtensions.Expect<Scalar>(parser);
	    return ProtocolExtensions.ParseValueEncoding(scalar.Value);
    }

    public void WriteYaml(IEmitter emitter, object value, System.Type type)
    {
	    emitter.Emit(new Scalar(ProtocolExtensions.GetName((ValueEncoding)value)));
    }
    
    #endregion
}

public class IntWrapperYamlConverter : IYamlTypeConverter
{
	#region IYamlTypeConverter Members

    public bool Accepts(System.Type type)
    {
	    // Only the exact type is matched; unlike ValueEncoding above, a nullable IntWrapper?
	    // property is not handled here.
	    return type == typeof(IntWrapper);
    }

    public object ReadYaml(IParser parser, System.Type type)
    {
	    var scalar = YamlDotNet.Core.ParserExtensions.Expect<Scalar>(parser);
	    // Non-numeric text throws FormatException, which fails the whole config parse.
	    return (IntWrapper)int.Parse(scalar.Value);
    }

    public void WriteYaml(IEmitter emitter, object value, System.Type type)
    {
	    emitter.Emit(new Scalar(value.ToString()));
    }
    
    #endregion
}

public class IPAddressRangeYamlConverter : IYamlTypeConverter
{
	#region IYamlTypeConverter Members

    public bool Accepts(System.Type type)
    {
	    // IsAssignableFrom also matches types derived from IPAddressRange, and ReadYaml returns
	    // whatever IPAddressRange.Parse yields for them.
	    return typeof(IPAddressRange).GetTypeInfo().IsAssignableFrom(type);
    }

    public object ReadYaml(IParser parser, System.Type type)
    {
	    var scalar = YamlDotNet.Core.ParserExtensions.Expect<Scalar>(parser);
	    return IPAddressRange.Parse(scalar.Value);
    }

    public void WriteYaml(IEmitter emitter, object value, System.Type type)
    {
	    var text = ((IPAddressRange)value).ToString();
	    emitter.Emit(new Scalar(text));
    }
    
    #endregion
}

public class CipherSuiteSettingYamlConverter : IYamlTypeConverter
{
	#region IYamlTypeConverter Members

    public bool Accepts(System.Type type)
    {
	    return type == typeof(CipherSuiteSetting);
    }

    public object ReadYaml(IParser parser, System.Type type)
    {
	    var scalar = YamlDotNet.Core.ParserExtensions.Expect<Scalar>(parser);
	    return CipherSuiteSetting.Parse(scalar.Value);
    }

    public void WriteYaml(IEmitter emitter, object value, System.Type type)
    {
	    // The text as the user wrote it, so aliases such as SECURE stay aliases.
	    emitter.Emit(new Scalar(value.ToString()));
    }
    
    #endregion
}

public class IPEndPointTypeConverter : IYamlTypeConverter
{
    public bool Accepts(System.Type type)
    {
        return typeof(System.Net.IPEndPoint).GetTypeInfo().IsAssignableFrom(type);
    }

    public object ReadYaml(IParser parser, System.Type type)
    {
        var s = YamlDotNet.Core.ParserExtensions.Expect<Scalar>(parser);
        // IPEndPoint.Parse expects an address with an optional port, with IPv6 addresses in
        // brackets when a port follows. Text it cannot parse throws FormatException.
        return System.Net.IPEndPoint.Parse(s.Value);
    }

    public void WriteYaml(IEmitter emitter, object? value, System.Type type)
    {
        // ToString gives address:port, with brackets for IPv6, which IPEndPoint.Parse reads back.
        var v = ((System.Net.IPEndPoint)value!).ToString();
        emitter.Emit(new Scalar(v));
    }
}

public class LogLevelTypeConverter : IYamlTypeConverter
{
    public bool Accepts(System.Type type)
    {
        // Nullable properties are matched too, so an optional level uses the same parsing.
        return (type == typeof(Serilog.Events.LogEventLevel))
               || (type == typeof(Serilog.Events.LogEventLevel?));
    }

    public object ReadYaml(IParser parser, System.Type type)
    {
        var s = YamlDotNet.Core.ParserExtensions.Expect<Scalar>(parser);
        return ProtocolExtensions.ParseLogLevel(s.Value);
    }

    public void WriteYaml(IEmitter emitter, object? value, System.Type type)
    {
        // Writes the enum member name, such as Information. Reading goes through ParseLogLevel
        // instead of Enum.Parse.
        emitter.Emit(new Scalar(((Serilog.Events.LogEventLevel)value!).ToString()));
    }
}
