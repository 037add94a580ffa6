/*
 * Backed by long because Extended, 0x100000000, needs bit 32.
 */
using System;

namespace Rebex.TlsProxy.Util.Acl.Native
{
	[Flags]
	public enum AccessFlags : long
	{
		None = 0,
		Query = 1,
		Execute = 0x20000000,
		Write = 0x40000000,
		Extended = 0x100000000,
	}
}
