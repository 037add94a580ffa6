using System;

namespace Rebex.TlsProxy.Core;

/// <summary>
/// Represents a sliding buffer of bytes with explicit position control.
/// </summary>
internal class SlidingBuffer
{
	/// <summary>
	/// Gets the underlying buffer capacity.
	/// </summary>
	public int Capacity => Bytes.Length;

	/// <summary>
	/// Gets the position where the written region ends (and the free region starts).
	/// </summary>
	public int End => Offset + Count;

	/// <summary>
	/// Gets the number of free bytes available after the written region.
	/// </summary>
	public int FreeCount => Bytes.Length - End;

	/// <summary>
	/// Gets the underlying buffer.
	/// </summary>
	public byte[] Bytes { get; private set; }

	/// <summary>
	/// Gets the position where the written region starts (and the read region ends).
	/// </summary>
	public int Offset { get; private set; } = 0;

	/// <summary>
	/// Gets the number of available bytes in the written region.
	/// </summary>
	public int Count { get; private set; } = 0;

	/// <summary>
	/// Initializes a new instance of the <see cref="SlidingBuffer"/> class.
	/// </summary>
	/// <param name="capacity">The underlying buffer capacity.</param>
	public SlidingBuffer(int capacity)
	{
		Bytes = new byte[capacity];
	}

	/// <summary>
	/// Gets the free region of the buffer.
	/// </summary>
	/// <returns><see cref="ArraySegment{T}"/> representing the free region of the buffer.</returns>
	public ArraySegment<byte> GetFreeSegment()
	{
		// The segment runs from End to the array's end, so bytes before Offset are not reused
		// until Compact is called.
		return new ArraySegment<byte>(Bytes, End, FreeCount);
	}

	/// <summary>
	/// Marks the specified number of bytes as written.
	/// </summary>
	/// <param name="count">The number of bytes to move from the free region to the written region.</param>
	public void MarkWritten(int count)
	{
		// No bounds check: the caller must not pass more than FreeCount, or End runs past
		// Capacity.
		Count += count;
	}

	/// <summary>
	/// Moves the specified number of bytes from the read region to the written region.
	/// </summary>
	/// <param name="count">The number of bytes to move.</param>
	/// <param name="readOffset">Where the bytes to move start in <see cref="Bytes"/>.</param>
	public void PutBack(int count, int readOffset)
	{
		if (Offset < count)
		{
			// When the buffer has been fully drained, MarkRead has already reset Offset to 0, so
			// the put-back bytes are taken from where they were read, which nothing has
			// overwritten since.
			if (Offset == 0 && Count == 0)
				(Offset, Count) = (readOffset, count);
			else
				throw new InvalidOperationException("Cannot put back more data than was read.");
		}
		else
		{
			Offset -= count;
			Count += count;
		}
	}

	/// <summary>
	/// Marks the specified number of bytes as read.
	/// </summary>
	/// <param name="count">The number of bytes to move from the written region to the read region.</param>
	public void MarkRead(int count)
	{
		// Draining the buffer exactly resets both positions, so the whole array becomes free
		// without a copy.
		if (count == Count)
		{
			Offset = 0;
			Count = 0;
		}
		else
		{
			Offset += count;
			Count -= count;
		}
	}

	/// <summary>
	/// Compacts the buffer by moving the written region to the beginning of the buffer.
	/// </summary>
	public void Compact()
	{
		if (Offset > 0)
		{
			if (Count > 0)
			{
				// Overlapping copy to the start of the same array; BlockCopy handles the overlap.
				// Skipped when nothing is pending.
				Buffer.BlockCopy(Bytes, Offset, Bytes, 0, Count);
			}

			Offset = 0;
		}
	}

	/// <summary>
	/// Copies the available written data to the given buffer.
	/// </summary>
	/// <param name="destination">The destination buffer.</param>
	/// <param name="maxCount">The maximum number of bytes to copy.</param>
	/// <returns>The number of bytes that were copied.</returns>
	public int CopyTo(ArraySegment<byte> destination, long? maxCount = null)
	{
		int count = Math.Min(destination.Count, Count);
		// maxCount only narrows the count; for example, 100 available and maxCount 40 copies 40
		// bytes.
		if (maxCount is { } max && count > max)
		{
			count = (int)maxCount.Value;
		}

		if (count > 0)
		{
			// Copying consumes the bytes: they are marked read and cannot be copied again.
			Buffer.BlockCopy(Bytes, Offset, destination.Array, destination.Offset, count);
			MarkRead(count);
		}

		return count;
	}
}
