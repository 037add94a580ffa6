using System;

namespace Rebex.TlsProxy.Util
{
	/// <summary>
	/// One-letter short form of an enum value.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)]
	public sealed class AliasAttribute : Attribute
	{
		public AliasAttribute(char alias)
		{
			Alias = alias;
		}

		public char Alias { get; }
	}
}
