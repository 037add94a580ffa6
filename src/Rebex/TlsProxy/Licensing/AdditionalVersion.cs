using System;

namespace Rebex.TlsProxy.Licensing
{
	/// <summary>
	/// Contains information about additional allowed version.
	/// <para/>
	/// This class is thread-safe.
	/// </summary>
	public class AdditionalVersion
	{
		/// <summary>
		/// Stores the values as given; neither argument is checked, so version may be null.
		/// </summary>
		public AdditionalVersion(DateTime date, Version version)
		{
			Date = date;
			Version = version;
		}

		/// <summary>
		/// Get-only: set only by the constructor, so instances never change after creation.
		/// </summary>
		public DateTime Date { get; }

		public Version Version { get; }
	}
}
