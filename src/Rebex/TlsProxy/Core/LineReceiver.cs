using System;
using System.Threading.Tasks;
using Rebex.TlsProxy.Core.Http;

namespace Rebex.TlsProxy.Core;

/// <summary>
/// Provides a simple line-oriented protocol receiver.
/// </summary>
internal class LineReceiver
{
	private const byte LineFeed = 0x0A; // '\n'
	private readonly ProxyStream receiver;
	private readonly SlidingBuffer buffer;

	/// <summary>
	/// Gets the underlying sliding buffer.
	/// </summary>
	public SlidingBuffer Buffer => buffer;

	/// <summary>
	/// Initializes a new instance of the <see cref="LineReceiver"/> class.
	/// </summary>
	/// <param name="receiver">The data source.</param>
	/// <param name="capacity">The buffer capacity.</param>
	public LineReceiver(ProxyStream receiver, int capacity)
	{
		this.receiver = receiver ?? throw new ArgumentNullException(nameof(receiver));
		buffer = new SlidingBuffer(capacity);
	}

	/// <summary>
	/// Receives the next line, or the buffered data if the buffer is full or the source has ended.
	/// </summary>
	public async Task<(TlsWithMetaStreamReceiveMessageResult Code, ArraySegment<byte> Data)> ReceiveLineAsync()
	{
		int start = buffer.Offset, end = buffer.End;
		for (int position = start; ; position = end)
		{
			if (position == end)
			{
				// if we're at the end of the buffer, compact it
				if (start > 0 && buffer.FreeCount < buffer.Capacity / 2)
				{
					buffer.Compact();
					start = 0;
					// Bytes already scanned are not rescanned: after compaction they end at Count,
					// which becomes the new scan position.
					position = buffer.Count;
				}
				// check if we have some space at the end to receive more data
				if (buffer.FreeCount == 0)
					return (TlsWithMetaStreamReceiveMessageResult.ProtocolError, buffer.Bytes.ToSegment(start, buffer.End));

				// receive more data
				int received = await ReceiveAsync().ConfigureAwait(false);
				if (received <= 0)
					return (TlsWithMetaStreamReceiveMessageResult.EOF, buffer.Bytes.ToSegment(start, buffer.End - start));
				end = buffer.End;
			}

			// scan for the EOL
			int eol = Array.IndexOf(buffer.Bytes, LineFeed, position, end - position);
			if (eol < 0)
			{
				position = end;
				continue;
			}

			// go to the next line
			position = eol + 1;

			// return the line
			int length = position - start;
			// The line includes its trailing line feed. The returned segment points into the
			// shared array, so it is valid only until the next receive or compaction.
			buffer.MarkRead(length);
			return (TlsWithMetaStreamReceiveMessageResult.Ok, buffer.Bytes.ToSegment(start, length));
		}
	}

	/// <summary>
	/// Retrieves a block of unhandled data from the source.
	/// </summary>
	/// <returns>The number of received bytes.</returns>
	public async Task<int> ReceiveAsync()
	{
		if (buffer.FreeCount > 0)
		{
			int received = await receiver.ReadAsync(buffer.GetFreeSegment()).ConfigureAwait(false);
			if (received > 0)
				buffer.MarkWritten(received);
			return received;
		}

		return 0;
	}

	/// <summary>
	/// Receives data from the source directly into the given buffer.
	/// </summary>
	/// <param name="destination">The buffer to receive the data into.</param>
	/// <returns>The number of bytes received.</returns>
	public Task<int> ReceiveDirectAsync(ArraySegment<byte> destination)
	{
		return receiver.ReadAsync(destination);
	}

	/// <summary>
	/// Puts back the specified number of bytes, which will be read again in the next call.
	/// </summary>
	/// <param name="data">The data to put back.</param>
	public void PutBack(ArraySegment<byte> data)
	{
		// The data must be the bytes most recently returned from this buffer.
		buffer.PutBack(data.Count, data.Offset);
	}
}
