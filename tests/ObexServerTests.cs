/*
 * Exercises the OBEX server from the client side over a FolderServer, writing raw packets and
 * reading the answers one at a time. The connect request sets a maximum packet size of 0x0400 =
 * 1024 bytes, and Get checks every answer against that limit. Get gathers bodies that span several
 * packets by sending GetFinal for as long as the server answers Continue. Each test uses its own
 * channel, so each FolderServer gets its own port and folder. The FolderServer's noted requests
 * show what the handlers saw, including the errors raised when a connection breaks.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using ObexPacketCodec;
using ObexStreams;
using ObexTransfers;
using Privitix.Protocols.Obex.OBEXService;
using Xunit;
using ObexHeaderId = ObexHeaders.ObexHeaderId;

namespace Privitix.Tests
{
	/// <summary>
	/// The OBEX server's side of a session, driven packet by packet as a client with 1 KiB packets.
	/// </summary>
	public class ObexServerTests
	{
		/// <summary>
		/// A Type header value with its length prefix: 25 = 3 + 22 bytes of the null-terminated
		/// media type.
		/// </summary>
		static readonly byte[] Listing = new byte[] { 0, 25 }.Concat(Encoding.ASCII.GetBytes("x-obex/folder-listing\0")).ToArray();

		static void Send(Stream stream, ObexPacketBuilder request)
		{
			byte[] wire = request.Build();
			stream.Write(wire, 0, wire.Length);
		}

		/// <summary>
		/// Sends GETs until the final answer and returns the bodies, checking each answer's size.
		/// </summary>
		static string Get(Stream stream, ObexPacketBuilder first)
		{
			MemoryStream received = new MemoryStream();
			ObexPacketBuilder answer;
			// The first request goes out once; each Continue answer is followed by a bare GetFinal
			// that asks for the next part.
			for (Send(stream, first); ; Send(stream, new ObexPacketBuilder(MessageType.GetFinal)))
			{
				byte[] packet = ReadPacket(stream);
				Assert.True(packet.Length <= 1024);
				answer = new ObexPacketBuilder(new MemoryStream(packet), -1);
				byte[] body = answer.GetHeaderBytes(ObexHeaderId.Body);
				// An answer without a Body header adds nothing.
				received.Write(body ?? new byte[0], 0, body == null ? 0 : body.Length);
				if (answer.Opcode() != MessageType.Continue)
				{
					break;
				}
			}
			// The last answer must be Success, not just any code other than Continue.
			Assert.Equal(MessageType.Success, answer.Opcode());
			return Encoding.UTF8.GetString(received.ToArray());
		}

		static ObexPacketBuilder Put(MessageType opcode, string name, string body)
		{
			ObexPacketBuilder put = new ObexPacketBuilder(opcode);
			if (name != null)
			{
				// Names go out as null-terminated big-endian UTF-16, the encoding OBEX uses for
				// Name headers.
				put.SetHeaderBytes(ObexHeaderId.Name, Encoding.BigEndianUnicode.GetBytes(name + "\0"));
			}
			if (body != null)
			{
				// A final put carries its data as EndOfBody, and any other put carries it as Body.
				put.SetHeaderBytes(opcode == MessageType.PutFinal ? ObexHeaderId.EndOfBody : ObexHeaderId.Body, Encoding.ASCII.GetBytes(body));
			}
			return put;
		}

		static byte[] ReadPacket(Stream stream)
		{
			ObexPacketReader reader = new ObexPacketReader(stream, 5);
			byte opcode = reader.ReadByte();
			ushort length = reader.ReadUInt16();
			// Rebuilds the whole packet: the opcode, the 16-bit length with its high byte first,
			// then length - 3 remaining bytes, so a length of 30 reads 27 more bytes.
			return new byte[] { opcode, (byte)(length >> 8), (byte)length }.Concat(reader.ReadBytes(length - 3)).ToArray();
		}

		[Fact]
		public void ServerAnswersWithinTheClientsPacketSizeAndReportsALostClient()
		{
			using (FolderServer server = new FolderServer(21))
			{
				// 3000 bytes cannot fit in one 1024-byte answer, so the GET below must span
				// several Continue packets.
				string text = new string('x', 3000);
				File.WriteAllText(Path.Combine(server.Root, "big.txt"), text);
				Directory.CreateDirectory(Path.Combine(server.Root, "sub"));
				Stream stream = server.Connect();

				ObexPacketBuilder connect = new ObexPacketBuilder(MessageType.Connect);
				connect.SetHeaderBytes(ObexHeaderId.Version, new byte[] { 0x10 });
				connect.SetHeaderBytes(ObexHeaderId.Flags, new byte[] { 0 });
				connect.SetHeaderBytes(ObexHeaderId.MaxPacketSize, new byte[] { 0x04, 0x00 });
				connect.SetHeaderBytes(ObexHeaderId.Target, new byte[] { 0, 19, 0xF9, 0xEC, 0x7B, 0xC4, 0x95, 0x3C, 0x11, 0xD2, 0x98, 0x4E, 0x52, 0x54, 0x00, 0xDC, 0x9E, 0x09 });
				Send(stream, connect);
				Assert.Equal((byte)MessageType.Success, ReadPacket(stream)[0]);
				Assert.True(server.Saw("connect"));

				ObexPacketBuilder list = new ObexPacketBuilder(MessageType.GetFinal);
				list.SetHeaderBytes(ObexHeaderId.Type, Listing);
				// The listing is built from FolderServer.List, with the folder before the file.
				Assert.Equal("<?xml version=\"1.0\"?><folder-listing version=\"1.0\"><folder name=\"sub\" /><file name=\"big.txt\" size=\"3000\" /></folder-listing>", Get(stream, list));

				ObexPacketBuilder get = new ObexPacketBuilder(MessageType.GetFinal);
				get.SetHeaderBytes(ObexHeaderId.Name, Encoding.BigEndianUnicode.GetBytes("big.txt\0"));
				Assert.Equal(text, Get(stream, get));
				Assert.True(server.Saw("get big.txt"));

				// An opcode the server does not handle gets NotImplemented, and the session stays
				// usable.
				Send(stream, new ObexPacketBuilder(MessageType.Session));
				Assert.Equal((byte)MessageType.NotImplemented, ReadPacket(stream)[0]);

				// Closing the client breaks the session, and the server reports this through
				// ErrorOccurred.
				stream.Close();
				Assert.True(server.Saw("error StreamError"));
			}
		}

		[Fact]
		public void ARefusedPutIsAnsweredWithTheRefusalAndTheNextRequestWithItsOwn()
		{
			using (FolderServer server = new FolderServer(22))
			{
				// Set before the put, since Put returns PutAnswer after it has stored the data.
				server.PutAnswer = Response.DENIED;
				Stream stream = server.Connect();
				ObexPacketBuilder put = new ObexPacketBuilder(MessageType.PutFinal);
				put.SetHeaderBytes(ObexHeaderId.Name, Encoding.BigEndianUnicode.GetBytes("no.txt\0"));
				put.SetHeaderBytes(ObexHeaderId.EndOfBody, new byte[] { 1, 2, 3 });
				Send(stream, put);
				// With PutAnswer set to DENIED the client reads BadRequest, and the Session
				// request that follows still gets its own NotImplemented answer.
				Assert.Equal((byte)MessageType.BadRequest, ReadPacket(stream)[0]);
				Send(stream, new ObexPacketBuilder(MessageType.Session));
				Assert.Equal((byte)MessageType.NotImplemented, ReadPacket(stream)[0]);
			}
		}

		[Fact]
		public void APutStartedWithNameAndLengthAloneIsAnUpload()
		{
			using (FolderServer server = new FolderServer(23))
			{
				Stream stream = server.Connect();
				ObexPacketBuilder start = Put(MessageType.Put, "up.txt", null);
				// Length is four bytes, big-endian: 0, 0, 0, 3 announces the 3 bytes sent later.
				start.SetHeaderBytes(ObexHeaderId.Length, new byte[] { 0, 0, 0, 3 });
				Send(stream, start);
				// A start with no body still gets Continue, and the data arrives in the final
				// packet.
				Assert.Equal((byte)MessageType.Continue, ReadPacket(stream)[0]);
				Send(stream, Put(MessageType.PutFinal, null, "abc"));
				Assert.Equal((byte)MessageType.Success, ReadPacket(stream)[0]);
				Assert.Equal("abc", File.ReadAllText(Path.Combine(server.Root, "up.txt")));
			}
		}

		[Fact]
		public void AFailedReadEndsTheSessionAndItsUploadAndRepeatsNoRequest()
		{
			using (FolderServer server = new FolderServer(24))
			{
				Stream stream = server.Connect();
				Send(stream, Put(MessageType.Put, "r.txt", "abc"));
				// Answers are read and dropped to keep requests and answers in step.
				ReadPacket(stream);
				Send(stream, Put(MessageType.PutFinal, null, "def"));
				ReadPacket(stream);
				// A packet shorter than its own opcode and length.
				stream.Write(new byte[] { 2, 0, 2 }, 0, 3);
				Assert.True(server.Saw("error StreamError"));
				// Both parts arrived before the bad packet, so the upload finished and its file
				// stays.
				Assert.Equal("abcdef", File.ReadAllText(Path.Combine(server.Root, "r.txt")));

				// A second connection starts a put that never gets its final packet; closing the
				// client makes the handler see Abort and delete the file.
				stream = server.Connect();
				Send(stream, Put(MessageType.Put, "s.txt", "ghi"));
				ReadPacket(stream);
				stream.Close();
				Assert.True(server.Saw("dropped s.txt"));
			}
		}

		[Fact]
		public void AConnectOrGetWithoutItsHandlerIsAnsweredWithAServerError()
		{
			Privitix.BlueTools.Server host = TestStack.Network.Server;
			// A service with none of the FolderServer handlers attached, on channel 26.
			ObexService bare = new ObexService(new ObexFolder("", Path.GetTempPath()), ObexServiceType.ObexFTP);
			bare.Start(host, 26);
			using (TcpClient client = new TcpClient("127.0.0.1", TestStack.PortBase + 26))
			{
				ObexPacketBuilder connect = new ObexPacketBuilder(MessageType.Connect);
				connect.SetHeaderBytes(ObexHeaderId.Version, new byte[] { 0x10 });
				connect.SetHeaderBytes(ObexHeaderId.Flags, new byte[] { 0 });
				connect.SetHeaderBytes(ObexHeaderId.MaxPacketSize, new byte[] { 0x04, 0x00 });
				Send(client.GetStream(), connect);
				// Delete is the value of Internal Server Error.
				Assert.Equal((byte)MessageType.InternalServerError, ReadPacket(client.GetStream())[0]);
				ObexPacketBuilder get = new ObexPacketBuilder(MessageType.GetFinal);
				get.SetHeaderBytes(ObexHeaderId.Name, Encoding.BigEndianUnicode.GetBytes("a.txt\0"));
				Send(client.GetStream(), get);
				Assert.Equal((byte)MessageType.InternalServerError, ReadPacket(client.GetStream())[0]);
			}
			bare.Stop();
		}
	}
}
