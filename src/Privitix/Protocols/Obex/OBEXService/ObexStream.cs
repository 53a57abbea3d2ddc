using System;
using System.IO;
using System.Threading;

namespace Privitix.Protocols.Obex.OBEXService
{
	/// <summary>
	/// The pipe between the OBEX protocol thread and a transfer handler: one side writes, the
	/// other reads, until writing is complete or the client aborts.
	/// </summary>
	public class ObexStream
	{
		private MemoryStream buffer = new MemoryStream();
		private long readPosition;
		private bool writeComplete;
		private bool streamOpen = true;
		private bool abort;

		/// <summary>
		/// Set when the client aborts the transfer or its connection fails; a waiting reader then
		/// gets the end of the stream.
		/// </summary>
		public bool Abort
		{
			get { lock (buffer) { return abort; } }
			set { lock (buffer) { abort = value; Monitor.PulseAll(buffer); } }
		}

		/// <summary>
		/// While the stream is open a reader waits for data; a stream that is not open gives what
		/// it holds at once.
		/// </summary>
		public void SetStreamOpen(bool open)
		{
			lock (buffer) { streamOpen = open; Monitor.PulseAll(buffer); }
		}

		/// <summary>
		/// Wakes a waiting reader, so that it takes what has been written so far.
		/// </summary>
		public void Flush()
		{
			lock (buffer) { Monitor.PulseAll(buffer); }
		}

		public void Write(byte[] data, int offset, int count)
		{
			lock (buffer)
			{
				buffer.Seek(0, SeekOrigin.End);
				buffer.Write(data, offset, count);
				Monitor.PulseAll(buffer);
			}
		}

		/// <summary>
		/// Ends the writing: a reader gets the rest, then the end of the stream.
		/// </summary>
		public void CloseStream()
		{
			SetWriteComplete(true);
		}

		/// <summary>
		/// All the bytes written so far.
		/// </summary>
		public long Length
		{
			get { lock (buffer) { return buffer.Length; } }
		}

		/// <summary>
		/// Reads up to count bytes, waiting for them while the stream is open. Returns -1 once
		/// writing is complete (or aborted) and all has been read.
		/// </summary>
		public int Read(byte[] data, int offset, int count)
		{
			if (count == 0)
			{
				return 0;
			}
			lock (buffer)
			{
				while (readPosition == buffer.Length && !writeComplete && !abort && streamOpen)
				{
					Monitor.Wait(buffer);
				}
				if (readPosition == buffer.Length)
				{
					return writeComplete || abort ? -1 : 0;
				}
				buffer.Position = readPosition;
				int read = buffer.Read(data, offset, count);
				readPosition += read;
				return read;
			}
		}

		public bool IsWriteComplete()
		{
			lock (buffer) { return writeComplete; }
		}

		public void SetWriteComplete(bool complete)
		{
			lock (buffer) { writeComplete = complete; Monitor.PulseAll(buffer); }
		}
	}
}
