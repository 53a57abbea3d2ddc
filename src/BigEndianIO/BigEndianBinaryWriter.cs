/*
 * Adds big-endian writes of 16- and 32-bit unsigned integers on top of BinaryWriter, swapping the
 * byte order before calling the base Write when the host is little-endian.
 */
using System;
using System.IO;

namespace BigEndianIO
{
	internal class BigEndianBinaryWriter : BinaryWriter
	{
		public BigEndianBinaryWriter(Stream output)
			: base(output)
		{
		}
		public void WriteUInt16BigEndian(ushort value)
		{
			if (BitConverter.IsLittleEndian)
			{
				// Swaps the two bytes, so 0x1234 becomes 0x3412, which the base Write lays out as
				// bytes 12 34.
				Write(Convert.ToUInt16((0xff & (value >> 8)) | ((value << 8) & 0xff00)));
			}
			else
			{
				Write(value);
			}
		}
		public void WriteUInt32BigEndian(uint value)
		{
			if (BitConverter.IsLittleEndian)
			{
				Write(Convert.ToUInt32(((value << 24) & 0xFF000000) | ((value << 8) & 0x00FF0000) | ((value >> 8) & 0x0000FF00) | ((value >> 24) & 0x000000FF)));
			}
			else
			{
				Write(value);
			}
		}
	}
}
