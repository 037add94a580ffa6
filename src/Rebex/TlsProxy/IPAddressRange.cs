/*
 * Represents an inclusive range of IP addresses and parses it from text. IPAddressComparer orders
 * two addresses by their bytes and treats IPv4 and IPv4-mapped IPv6 as comparable. It returns null
 * for any other mix of families. TryParse accepts a single address, a begin-end pair split at a
 * hyphen or en dash, or CIDR address/bits, and reports failures as message strings. Parse turns
 * such a message into an ArgumentException. Contains checks the address against both ends with the
 * comparer, so an address whose family cannot be compared with the bounds is never contained.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Sockets;

namespace Rebex.TlsProxy;

public static class IPAddressComparer
{
	#region Methods

    /// <summary>
    /// Null means the pair cannot be ordered: IPv4 against a native IPv6 address, or an IPv4-mapped
    /// IPv6 address against a native one.
    /// </summary>
    public static int? CompareOrNull(IPAddress first, IPAddress second)
    {
        switch ((first.AddressFamily, second.AddressFamily))
        {
			case (AddressFamily.InterNetwork, AddressFamily.InterNetwork):
				return BigEndianBytes.Compare(first.GetAddressBytes(), second.GetAddressBytes());
            
			case (AddressFamily.InterNetwork, AddressFamily.InterNetworkV6) when second.IsIPv4MappedToIPv6:
				return BigEndianBytes.Compare(first.GetAddressBytes(), second.MapToIPv4().GetAddressBytes());
            
			case (AddressFamily.InterNetworkV6, AddressFamily.InterNetwork) when first.IsIPv4MappedToIPv6:
				return BigEndianBytes.Compare(first.MapToIPv4().GetAddressBytes(), second.GetAddressBytes());
            
			// Two mapped addresses compare all 16 bytes. They share the same prefix, so their
			// order matches that of their IPv4 forms.
			case (AddressFamily.InterNetworkV6, AddressFamily.InterNetworkV6) when first.IsIPv4MappedToIPv6 == second.IsIPv4MappedToIPv6:
				return BigEndianBytes.Compare(first.GetAddressBytes(), second.GetAddressBytes());
        }
        return null;
    }

    /// <summary>
    /// Throwing counterpart for callers that require comparable families.
    /// </summary>
    public static int Compare(IPAddress first, IPAddress second)
    {
	    var comparison = CompareOrNull(first, second);
	    if (!comparison.HasValue) throw new ArgumentException("Invalid combination of IPv4/IPv6 addresses.");
	    return comparison.Value;
    }
	
	#endregion
}

public class IPAddressRange
{
    #region Construction & Destruction

    /// <summary>
    /// The unvalidated path serves parsers whose bounds are already known to be ordered and
    /// non-null, so the order is not checked a second time.
    /// </summary>
    IPAddressRange(IPAddress? begin, IPAddress? end, bool validate)
    {
	    if (validate)
	    {
		    if (begin is null) throw new ArgumentNullException(nameof(begin));
		    if (end is null) throw new ArgumentNullException(nameof(end));
		    // Incomparable families also throw here, through IPAddressComparer.Compare.
		    if (IPAddressComparer.Compare(begin, end) > 0) throw new ArgumentException("Begin address must be less than or equal to end address.", nameof(begin));
	    }

        Begin = begin;
        End = end;
	}
    
    public IPAddressRange(IPAddress? begin, IPAddress? end) : this(begin, end, true) { }

    #endregion

    #region Properties

    public IPAddress Begin
    {
	    get;
    }

    public IPAddress End
    {
	    get;
    }

    #endregion

    #region Methods

    public bool Contains(IPAddress address)
    {
        return IPAddressComparer.CompareOrNull(Begin, address) <= 0 && IPAddressComparer.CompareOrNull(address, End) <= 0;
    }
    
    public override string ToString()
    {
        return Begin.Equals(End) ? Begin.ToString() : $"{Begin} - {End}";
    }

    public static IPAddressRange Parse(string s)
    {
	    if (!TryParse(s, out var valueOrDefault, out var d)) throw new ArgumentException(d, nameof(s));
	    return valueOrDefault;
    }

    public static bool TryParse(string s, [MaybeNullWhen(false)] out IPAddressRange range)
    {
	    return TryParse(s, out range, out _);
    }
    
    public static bool TryParse(string s, [NotNullWhen(true)] out IPAddressRange? range, [NotNullWhen(false)] out string? error)
    {
	    // Null or blank text throws rather than returning false. Only malformed text yields false
	    // with a message.
	    if (s is null) throw new ArgumentNullException(nameof(s));
        s = s.Trim();
        if (s.Trim() == "") throw new ArgumentException("Value cannot be empty.", nameof(s));
        // A plain address becomes a range of that one address.
        if (IPAddress.TryParse(s, out var ipAddress))
        {
            range = new IPAddressRange(ipAddress, ipAddress);
            error = null;
            return true;
        }
        var dashIndex = s.IndexOfAny(new [] { '-', '–'});
        if (dashIndex >= 0)
        {
	        return TryParseRange(s[..dashIndex], s[(dashIndex + 1)..], out range, out error);
        }
        var slashIndex = s.IndexOf('/');
        if (slashIndex >= 0)
        {
            return TryParseCidr(s[..slashIndex], s[(slashIndex + 1)..], out range, out error);
        }
        range = null;
        error = "Invalid IP address range.";
        return false;
    }

    static bool TryParseAddress(string s, [NotNullWhen(true)] out IPAddress? address, [NotNullWhen(false)] out string? error)
    {
        if (s is null) throw new ArgumentNullException(nameof(s));
        s = s.Trim();
        if (!IPAddress.TryParse(s, out address))
        {
            error = "Unable to parse IP address " + s + ".";
            return false;
        }
        error = null;
        return true;
    }

    static bool ValidateOrder(IPAddress begin, IPAddress end, [NotNullWhen(false)] out string? error)
    {
        var comparison = IPAddressComparer.CompareOrNull(begin, end);
        if (!comparison.HasValue)
        {
            error = "Invalid combination of IPv4/IPv6 addresses.";
            return false;
        }
        if (comparison.GetValueOrDefault() > 0)
        {
            error = "Begin address must precede or be equal to end address.";
            return false;
        }
        error = null;
        return true;
    }

    static void GetBounds(byte[] address, int bits, out byte[] lower, out byte[] upper)
    {
	    // Prefix lengths outside the range from 0 to eight times the byte count are rejected.
	    // TryParseCidr already screens these with more specific messages.
	    if (bits is < 0 || bits > address.Length * 8) throw new ArgumentException("Invalid mask.", nameof(bits));

	    lower = new byte[address.Length];
	    upper = new byte[address.Length];
	    Array.Copy(address, lower, address.Length);
	    Array.Copy(address, upper, address.Length);
	    var partialBits = bits % 8;
	    if (partialBits > 0)
	    {
		    var partialByteIndex  = bits / 8;
		    // 0xFF00 >> partialBits keeps the top partialBits bits in the low byte, e.g. partialBits = 4 gives 0xF0.
		    var lowerMask  = 65280 >> partialBits;
		    lower[partialByteIndex] &= (byte)lowerMask;
		    var upperMask = 255 >> partialBits;
		    upper[partialByteIndex] |= (byte)upperMask;
	    }

        // Starts after the partially masked byte, or at the first host byte when the prefix ends
        // on a byte boundary. A /32 prefix leaves nothing to clear, and /0 clears every byte.
        for (var i = bits / 8 + ((partialBits > 0) ? 1 : 0); i < address.Length; i++)
        {
            lower[i] = 0;
            upper[i] = 255;
        }
    }
    
    static bool TryParseCidr(string addressText, string maskText, [NotNullWhen(true)] out IPAddressRange? range, [NotNullWhen(false)] out string? error)
    {
	    range = null;
	    if (!TryParseAddress(addressText, out var ipAddress, out error)) return false;
	    if (!int.TryParse(maskText.Trim(), out var maskBits))
	    {
		    error = "Invalid CIDR mask " + maskText + ".";
		    return false;
	    }
	    // The mask limit follows the family: 32 bits for IPv4 and 128 for IPv6.
	    var addressBytes = ipAddress.GetAddressBytes();
	    if (maskBits > addressBytes.Length * 8)
	    {
		    error = $"CIDR mask {maskBits} is too large for address {ipAddress}.";
		    return false;
	    }
	    if (maskBits < 0)
	    {
		    error = $"CIDR mask {maskBits} cannot be negative.";
		    return false;
	    }

	    GetBounds(addressBytes, maskBits, out var lower, out var upper);
	    range = new IPAddressRange(new IPAddress(lower), new IPAddress(upper), false);
	    return true;
    }

    static bool TryParseRange(string beginText, string endText, [NotNullWhen(true)] out IPAddressRange? range, [NotNullWhen(false)] out string? error)
    {
	    range = null;
	    error = null;
		// Begin is parsed first, and the end text is not parsed once begin fails, so begin's
		// message is the one reported.
		if (!TryParseAddress(beginText, out var beginAddress, out error) || !TryParseAddress(endText, out var endAddress, out error)) return false;
	    // Unlike the public constructor, a wrong order or a family mix is reported as a message
	    // rather than an exception.
	    if (!ValidateOrder(beginAddress, endAddress, out error)) return false;

	    range = new IPAddressRange(beginAddress, endAddress, false);
	    return true;
    }

    #endregion
}
