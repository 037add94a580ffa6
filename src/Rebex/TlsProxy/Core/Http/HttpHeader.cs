using System;

namespace Rebex.TlsProxy.Core.Http;

/// <summary>
/// One header line: lower-case name, trimmed value and the raw line with its line end.
/// The blank line ending the header block has an empty name.
/// </summary>
internal class HttpHeader
{
    public readonly string name;
    public readonly string value;
    public readonly ArraySegment<byte> line;

    public HttpHeader(ArraySegment<byte> line)
    {
        this.line = line;
        var text = TextEncodings.ascii.GetString(SegmentHelpers.trimLineEnd(line));
        var colon = text.IndexOf(':');
        name = (colon < 0 ? text : text.Substring(0, colon)).Trim().ToLowerInvariant();
        value = colon < 0 ? "" : text.Substring(colon + 1).Trim();
    }
}
