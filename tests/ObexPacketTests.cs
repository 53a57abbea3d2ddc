/*
 * Round-trips OBEX packets through ObexPacketBuilder: a builder serialises itself with Build, and
 * the constructor that takes a stream parses one packet back. The tests check the byte layout of a
 * connect request and how headers are looked up after parsing. They also check that truncated
 * input raises IOException.
 */
using System;
using System.IO;
using ObexPacketCodec;
using ObexTransfers;
using Xunit;
using ObexHeaderId = ObexHeaders.ObexHeaderId;

namespace Privitix.Tests
{
	public class ObexPacketTests
	{
		static readonly byte[] FolderBrowsing = { 0xF9, 0xEC, 0x7B, 0xC4, 0x95, 0x3C, 0x11, 0xD2, 0x98, 0x4E, 0x52, 0x54, 0x00, 0xDC, 0x9E, 0x09 };

		static ObexPacketBuilder RoundTrip(ObexPacketBuilder packet)
		{
			// The parsing builder reads exactly the bytes that Build produced, with -1 passed as
			// given.
			return new ObexPacketBuilder(new MemoryStream(packet.Build()), -1);
		}

		[Fact]
		public void ConnectAsTheClientBuildsItReadsBackAsTheServerReadsIt()
		{
			ObexPacketBuilder connect = new ObexPacketBuilder(MessageType.Connect);
			connect.SetHeaderBytes(ObexHeaderId.Version, new byte[] { 0x10 });
			connect.SetHeaderBytes(ObexHeaderId.Flags, new byte[] { 0x00 });
			connect.SetHeaderBytes(ObexHeaderId.MaxPacketSize, new byte[] { 0x20, 0x00 });
			// The Target value is given with its own two-byte length first: 0x13 = 19 = 3 header
			// bytes + 16 value bytes, so 18 bytes in all.
			byte[] target = new byte[18];
			target[1] = 0x13;
			FolderBrowsing.CopyTo(target, 2);
			connect.SetHeaderBytes(ObexHeaderId.Target, target);

			byte[] wire = connect.Build();
			// 26 = 3 (opcode and length) + 1 version + 1 flags + 2 max packet size + 1 header id +
			// 18 target bytes.
			Assert.Equal(26, wire.Length);
			Assert.Equal(new byte[] { 0x80, 0x00, 26, 0x10, 0x00, 0x20, 0x00, 0x46, 0x00, 0x13 }, new ArraySegment<byte>(wire, 0, 10));

			ObexPacketBuilder read = RoundTrip(connect);
			Assert.Equal(MessageType.Connect, read.Opcode());
			// The two max packet size bytes are read back under header id 50, and Target comes
			// back without its length prefix.
			Assert.Equal(new byte[] { 0x20, 0x00 }, read.GetHeaderBytes((ObexHeaderId)50));
			Assert.Equal(FolderBrowsing, read.GetHeaderBytes(ObexHeaderId.Target));
		}

		[Fact]
		public void ABodyIsFoundUnderBodyOrEndOfBodyAndTheFirstValueOfAHeaderWins()
		{
			ObexPacketBuilder put = new ObexPacketBuilder(MessageType.PutFinal);
			put.SetHeaderBytes(ObexHeaderId.Name, new byte[] { 0, 0x61, 0, 0 });
			put.SetHeaderBytes(ObexHeaderId.Name, new byte[] { 0, 0x62, 0, 0 });
			// Only EndOfBody is set, yet the parsed packet answers to Body for it.
			put.SetHeaderBytes(ObexHeaderId.EndOfBody, new byte[] { 1, 2, 3 });

			ObexPacketBuilder read = RoundTrip(put);
			Assert.True(read.HasHeader(ObexHeaderId.Body));
			Assert.Equal(new byte[] { 1, 2, 3 }, read.GetHeaderBytes(ObexHeaderId.Body));
			Assert.Equal(new byte[] { 0, 0x61, 0, 0 }, read.GetHeaderBytes(ObexHeaderId.Name));

			// ObexHeaderId.All removes every header at once.
			read.RemoveHeader(ObexHeaderId.All);
			Assert.False(read.HasHeader(ObexHeaderId.Name));
		}

		[Fact]
		public void AHeaderThatRunsPastThePacketOrAStreamThatEndsIsRefused()
		{
			// A GET whose Name header claims 20 bytes in a packet of 8.
			byte[] overrun = { 0x83, 0x00, 0x08, 0x01, 0x00, 0x14, 0x00, 0x61 };
			Assert.Throws<IOException>(() => new ObexPacketBuilder(new MemoryStream(overrun), -1));
			// Here the packet claims 8 bytes, but the stream ends after 5.
			byte[] cut = { 0x83, 0x00, 0x08, 0x01, 0x00 };
			Assert.Throws<IOException>(() => new ObexPacketBuilder(new MemoryStream(cut), -1));
		}
	}
}
