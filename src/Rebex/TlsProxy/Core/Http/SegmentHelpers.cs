/*
 * Byte helpers for the HTTP code that search and trim an ArraySegment, reporting positions
 * relative to the segment rather than to its backing array.
 */
using System;
using System.Text;

namespace Rebex.TlsProxy.Core.Http;

internal static class TextEncodings
{
    public static readonly Encoding ascii = Encoding.ASCII;
}

internal static class SegmentHelpers
{
    public static int indexOf(ArraySegment<byte> segment, byte value)
    {
        var i = Array.IndexOf(segment.Array, value, segment.Offset, segment.Count);
        // Array.IndexOf gives an index into the whole array; subtracting Offset makes it
        // segment-relative, e.g. Offset 10 and a match at array index 13 returns 3.
        return i < 0 ? -1 : i - segment.Offset;
    }

    public static int lastIndexOf(ArraySegment<byte> segment, byte value)
    {
        // Returning early avoids passing a start index one before Offset, which Array.LastIndexOf
        // can reject.
        if (segment.Count == 0) return -1;
        var i = Array.LastIndexOf(segment.Array, value, segment.Offset + segment.Count - 1, segment.Count);
        return i < 0 ? -1 : i - segment.Offset;
    }

    /// <summary>
    /// The segment without its trailing CR/LF bytes.
    /// </summary>
    public static ArraySegment<byte> trimLineEnd(ArraySegment<byte> segment)
    {
        // Strips any run of CR and LF in any order, e.g. "abc\r\n\n" becomes "abc"; an all-newline
        // segment becomes empty, and an unchanged segment is returned as is.
        var count = segment.Count;
        while (count > 0 && (segment[count - 1] == (byte)'\n' || segment[count - 1] == (byte)'\r')) count--;
        return count == segment.Count ? segment : segment.Slice(0, count);
    }

    public static ArraySegment<byte> ToSegment(this byte[] bytes, int offset, int count)
    {
        return new ArraySegment<byte>(bytes, offset, count);
    }
}
