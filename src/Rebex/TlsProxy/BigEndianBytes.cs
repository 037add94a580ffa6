namespace Rebex.TlsProxy
{
	public static class BigEndianBytes
	{
		/// <remarks>Leading zeros do not affect the numeric value. One of the arrays can be shorter.</remarks>
		public static int Compare(byte[] a, byte[] b)
		{
			// Swapping keeps the longer array in a, negating the result so the ordering is
			// preserved.
			if (a.Length < b.Length)
				return -Compare(b, a);

			// Any nonzero excess leading byte in the longer array makes it larger.
			for (int i = 0; i < a.Length - b.Length; i++)
				if (a[i] != 0)
					return 1;

			int offset = a.Length - b.Length;
			for (int i = 0; i < b.Length; i++)
			{
				if (a[i + offset] < b[i])
					return -1;
				if (a[i + offset] > b[i])
					return 1;
			}
			return 0;
		}
	}
}
