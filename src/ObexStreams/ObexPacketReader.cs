using System;
using System.IO;
using Privitix.Protocols.Obex;

namespace ObexStreams
{
	/// <summary>
	/// Reads the parts of an OBEX packet from a stream, big endian, waiting at most the timeout
	/// for each read.
	/// </summary>
	internal class ObexPacketReader
	{
		private Stream input;
		private int timeout;

		/// <param name="input">The stream the packet comes from.</param>
		/// <param name="timeout">Seconds to wait for each read, or -1 to wait without limit.</param>
		internal ObexPacketReader(Stream input, int timeout)
		{
			this.input = input;
			this.timeout = timeout;
		}

		internal byte ReadByte()
		{
			return ReadBytes(1)[0];
		}

		internal ushort ReadUInt16()
		{
			byte[] bytes = ReadBytes(2);
			return (ushort)((bytes[0] << 8) | bytes[1]);
		}

		/// <summary>
		/// Reads the version and flags fields of a CONNECT packet, which the caller skips.
		/// </summary>
		internal void ReadVersionAndFlags()
		{
			ReadBytes(2);
		}

		/// <summary>
		/// Reads exactly count bytes; a stream that ends before is an <see cref="IOException"/>.
		/// </summary>
		internal byte[] ReadBytes(int count)
		{
			byte[] buffer = new byte[count];
			int done = 0;
			while (done < count)
			{
				int read = Read(buffer, done, count - done);
				if (read <= 0)
				{
					throw new IOException("The OBEX stream ended inside a packet.");
				}
				done += read;
			}
			return buffer;
		}

		private int Read(byte[] buffer, int offset, int count)
		{
			if (timeout < 0)
			{
				return input.Read(buffer, offset, count);
			}
			IAsyncResult pending = input.BeginRead(buffer, offset, count, null, null);
			if (!pending.AsyncWaitHandle.WaitOne(timeout * 1000, false))
			{
				throw new ObexTimeoutException("No answer from the OBEX peer within " + timeout + " seconds.");
			}
			return input.EndRead(pending);
		}
	}
}
