using System;
using System.Reflection;
using Rebex.TlsProxy.Util;

namespace Rebex.TlsProxy.Util
{
	/// <summary>
	/// All is -1, so every bit is set and it contains any flag, including future ones.
	/// </summary>
	[Flags]
	[Obfuscation(Exclude = true, Feature = "applyToPrivate;applyToChildren")]
	public enum FileAccessRights
	{
		/// <summary>
		/// No rights.
		/// </summary>
		[Alias('0')]
		None = 0,
		/// <summary>
		/// All rights.
		/// </summary>
		[Alias('A')]
		All = -1,

		/// <summary>
		/// Can read from file (read).
		/// </summary>
		[Alias('R')]
		Read = 1,
		/// <summary>
		/// Can write to file (write, append)..
		/// </summary>
		[Alias('W')]
		Write = 2,
		/// <summary>
		/// Can delete file.
		/// </summary>
		[Alias('D')]
		Delete = 4,
	}
}
