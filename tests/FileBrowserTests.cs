/*
 * Tests FileBrowser against FolderServer and against hand-built peers over loopback TCP. Each test
 * gets a fresh server and browser, because xUnit builds the class once per test and calls Dispose
 * afterwards. Every browser event is recorded by name, or as "Error" with its code. Events() hands
 * back what was recorded since its last call and clears it, so each exact-sequence assertion
 * covers only the steps since the one before. Blocking calls that fail raise Begin only, while
 * async calls report the failure as an Error event and then End.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using ObexPacketCodec;
using ObexTransfers;
using Privitix.Protocols.Obex;
using Privitix.Protocols.Obex.FTPClient;
using Xunit;
using ObexHeaderId = ObexHeaders.ObexHeaderId;

namespace Privitix.Tests
{
	/// <summary>
	/// The OBEX client against the library's own server, over TCP to the stand-in's port.
	/// </summary>
	public class FileBrowserTests : IDisposable
	{
		/// <summary>
		/// Each test gets its own server, and Dispose closes it.
		/// </summary>
		readonly FolderServer server = new FolderServer(20);
		readonly FileBrowser browser = new FileBrowser();
		readonly List<string> events = new List<string>();
		/// <summary>
		/// 20000 bytes of i*7 cut to a byte, for example 40*7=280 gives 24, so a transfer spans
		/// several packets and is compared byte for byte.
		/// </summary>
		static readonly byte[] Content = Enumerable.Range(0, 20000).Select(i => (byte)(i * 7)).ToArray();

		public FileBrowserTests()
		{
			// The timeout test lowers this to 1.
			browser.Timeout = 10;
			ObexEventHandler note = delegate (object sender, ObexEventArgs e)
			{
				ObexErrorEventArgs error = e as ObexErrorEventArgs;
				// Error events are keyed by their code, so "Error NotFound" can be told apart from
				// the operation's Begin and End.
				Note(error != null ? "Error " + error.ErrorCode : e.EventType.ToString());
			};
			browser.ConnectBegin += note; browser.ConnectEnd += note;
			browser.DisconnectBegin += note; browser.DisconnectEnd += note;
			browser.SetPathBegin += note; browser.SetPathEnd += note;
			browser.GetPathBegin += note; browser.GetPathEnd += note;
			browser.CreateDirectoryStart += note; browser.CreateDirectoryEnd += note;
			browser.DeleteBegin += note; browser.DeleteEnd += note;
			browser.PutFileBegin += note; browser.PutFileEnd += note; browser.PutFileProgress += note;
			browser.GetFileBegin += note; browser.GetFileEnd += note; browser.GetFileProgress += note;
			browser.Error += note;
		}

		public void Dispose()
		{
			server.Dispose();
		}

		void Note(string e)
		{
			lock (events)
			{
				events.Add(e);
			}
		}

		string[] Events()
		{
			lock (events)
			{
				// Progress events are dropped because their count depends on how the data is split
				// into packets.
				string[] seen = events.Where(e => !e.EndsWith("Progress")).ToArray();
				events.Clear();
				return seen;
			}
		}

		bool Seen(string e)
		{
			// Waits through TestStack.WaitFor and tells whether the event turned up in time.
			return TestStack.WaitFor(delegate { lock (events) { return events.Contains(e); } });
		}

		string Served(string name)
		{
			return Path.Combine(server.Root, name);
		}

		/// <summary>
		/// A peer that reads each request and answers it with the next of the given packets.
		/// </summary>
		static Stream Peer(params byte[][] answers)
		{
			// Port 0 lets the system pick a free port, which is read back for the client.
			TcpListener peer = new TcpListener(IPAddress.Loopback, 0);
			peer.Start();
			peer.BeginAcceptTcpClient(delegate (IAsyncResult accepted)
			{
				try
				{
					NetworkStream stream = peer.EndAcceptTcpClient(accepted).GetStream();
					foreach (byte[] answer in answers)
					{
						// An answer goes out only after a request has been taken off the stream,
						// so the answers pair with the requests in order.
						new ObexPacketBuilder(stream, 5);
						stream.Write(answer, 0, answer.Length);
					}
				}
				catch (Exception) { }
				// Exceptions from a client that closes early are swallowed, so the listener is
				// always stopped.
				peer.Stop();
			}, null);
			return new TcpClient("127.0.0.1", ((IPEndPoint)peer.LocalEndpoint).Port).GetStream();
		}

		[Fact]
		public void ConnectAndDisconnectBlockingAndAsync()
		{
			browser.Connect(server.Connect());
			Assert.True(browser.Connected);
			browser.Disconnect();
			Assert.False(browser.Connected);
			Assert.Equal(new[] { "ConnectBegin", "ConnectEnd", "DisconnectBegin", "DisconnectEnd" }, Events());

			browser.ConnectAsync(server.Connect());
			Assert.True(Seen("ConnectEnd"));
			browser.DisconnectAsync();
			Assert.True(Seen("DisconnectEnd"));
			Assert.Equal(new[] { "ConnectBegin", "ConnectEnd", "DisconnectBegin", "DisconnectEnd" }, Events());
			Assert.True(server.Saw("disconnect"));
		}

		[Fact]
		public void ANullStreamARefusalAndAnotherServiceAreReported()
		{
			// The blocking call throws and also raises Error SystemError; the async call reports
			// NoConnection between Begin and End.
			Assert.Throws<ArgumentNullException>(() => browser.Connect(null));
			browser.ConnectAsync(null);
			Assert.True(Seen("ConnectEnd"));
			Assert.Equal(new[] { "Error SystemError", "ConnectBegin", "Error NoConnection", "ConnectEnd" }, Events());

			server.ConnectAnswer = Privitix.Protocols.Obex.OBEXService.Response.DENIED;
			// A DENIED answer from the server comes back to the client as Forbidden.
			Assert.Equal(ErrorCode.Forbidden, Assert.Throws<ObexException>(() => browser.Connect(server.Connect())).ErrorCode);

			TcpListener peer = new TcpListener(IPAddress.Loopback, 0);
			peer.Start();
			try
			{
				peer.BeginAcceptTcpClient(delegate (IAsyncResult accepted)
				{
					NetworkStream stream = peer.EndAcceptTcpClient(accepted).GetStream();
					new ObexPacketBuilder(stream, 5);
					ObexPacketBuilder answer = new ObexPacketBuilder(MessageType.Success);
					answer.SetHeaderBytes(ObexHeaderId.Version, new byte[] { 0x10 });
					answer.SetHeaderBytes(ObexHeaderId.Flags, new byte[] { 0 });
					answer.SetHeaderBytes(ObexHeaderId.MaxPacketSize, new byte[] { 0x20, 0 });
					// A success reply that names the object push service (0x1105) rather than
					// folder browsing must be refused as WrongService; the max packet size bytes
					// 0x20 0x00 give 8192.
					answer.SetHeaderBytes(ObexHeaderId.Who, ServiceTests.Uuid16(0x1105).ToByteArray());
					byte[] wire = answer.Build();
					stream.Write(wire, 0, wire.Length);
				}, null);
				Stream other = new TcpClient("127.0.0.1", ((IPEndPoint)peer.LocalEndpoint).Port).GetStream();
				Assert.Equal(ErrorCode.WrongService, Assert.Throws<ObexException>(() => browser.Connect(other)).ErrorCode);
			}
			finally
			{
				peer.Stop();
			}
		}

		[Fact]
		public void AConnectReplyWithOtherHeadersIsReadToItsEnd()
		{
			// Description and application parameters before the connection id.
			browser.Connect(Peer(new byte[] { 0xA0, 0, 22, 0x10, 0, 0xFF, 0xFF, 0x05, 0, 5, 0, 0x61, 0x4C, 0, 5, 1, 2, 0xCB, 0, 0, 0, 1 },
				new byte[] { 0xA0, 0, 3 }));
			// The delete succeeds only if the client parsed past the extra headers and kept its
			// connection.
			browser.Delete("a.txt");
			Assert.True(browser.Connected);
		}

		[Fact]
		public void APeerThatDoesNotAnswerTimesOut()
		{
			TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
			silent.Start();
			try
			{
				// The listener accepts no reads, so the TCP connect succeeds but no OBEX answer
				// ever comes.
				browser.Timeout = 1;
				Stream stream = new TcpClient("127.0.0.1", ((IPEndPoint)silent.LocalEndpoint).Port).GetStream();
				Assert.Equal(ErrorCode.Timeout, Assert.Throws<ObexTimeoutException>(() => browser.Connect(stream)).ErrorCode);
			}
			finally
			{
				silent.Stop();
			}
		}

		[Fact]
		public void PutFileSendsTheFileInPacketsAndReportsProgress()
		{
			browser.Connect(server.Connect());
			int progress = 0;
			browser.PutFileProgress += delegate { progress++; };
			browser.PutFile(new MemoryStream(Content), "a.txt");
			// A 20000-byte put is expected to report progress at least three times.
			Assert.True(progress >= 3);
			Assert.Equal(new[] { "ConnectBegin", "ConnectEnd", "PutFileBegin", "PutFileEnd" }, Events());
			// The name carries the hidden terminator that StringDecoder hands back.
			Assert.True(server.Saw("stored a.txtAAA"));
			Assert.Equal(Content, File.ReadAllBytes(Served("a.txtAAA")));

			// The first 100 bytes only, so the stored file must be 100 bytes long.
			browser.PutFileAsync(new MemoryStream(Content, 0, 100), "b.txt");
			Assert.True(Seen("PutFileEnd"));
			Assert.True(server.Saw("stored b.txtAAA"));
			Assert.Equal(100, new FileInfo(Served("b.txtAAA")).Length);
		}

		[Fact]
		public void AbortStopsAPutAndTheServerDropsThePart()
		{
			browser.Connect(server.Connect());
			// Aborting from the first progress report makes the put fail with Aborted and the
			// server discard the partial file.
			browser.PutFileProgress += delegate { browser.Abort(); };
			Assert.Equal(ErrorCode.Aborted, Assert.Throws<ObexException>(() => browser.PutFile(new MemoryStream(Content), "a.txt")).ErrorCode);
			Assert.True(server.Saw("abort"));
			Assert.True(server.Saw("dropped a.txtAAA"));
			Assert.False(File.Exists(Served("a.txtAAA")));
		}

		[Fact]
		public void GetFileReceivesTheFileWithProgressAndCanBeAborted()
		{
			// Stored under the name the server looks up for "b.txt", as the put test shows.
			File.WriteAllBytes(Served("b.txtAAA"), Content);
			browser.Connect(server.Connect());
			MemoryStream received = new MemoryStream();
			browser.GetFile(received, "b.txt");
			Assert.Equal(Content, received.ToArray());
			Assert.Equal(new[] { "ConnectBegin", "ConnectEnd", "GetFileBegin", "GetFileEnd" }, Events());

			received = new MemoryStream();
			browser.GetFileAsync(received, "b.txt");
			Assert.True(Seen("GetFileEnd"));
			Assert.Equal(Content, received.ToArray());

			// Subscribed only after the two complete gets, so they are not aborted.
			browser.GetFileProgress += delegate { browser.Abort(); };
			Assert.Equal(ErrorCode.Aborted, Assert.Throws<ObexException>(() => browser.GetFile(new MemoryStream(), "b.txt")).ErrorCode);
			Assert.True(server.Saw("abort"));
		}

		[Fact]
		public void AMissingFileIsNotFound()
		{
			browser.Connect(server.Connect());
			Assert.Equal(ErrorCode.NotFound, Assert.Throws<ObexException>(() => browser.GetFile(new MemoryStream(), "none")).ErrorCode);
			Assert.Equal(ErrorCode.NotFound, Assert.Throws<ObexException>(() => browser.Delete("none")).ErrorCode);
		}

		[Fact]
		public void FoldersAreMadeEnteredAndEmptied()
		{
			browser.Connect(server.Connect());
			browser.CreateDirectory("docs");
			Assert.True(Directory.Exists(Served("docsAAA")));
			browser.SetPath("docs");
			browser.PutFile(new MemoryStream(Content, 0, 10), "c.txt");
			Assert.True(server.Saw("stored c.txtAAA"));
			Assert.True(File.Exists(Path.Combine(Served("docsAAA"), "c.txtAAA")));
			browser.Delete("c.txt");
			Assert.False(File.Exists(Path.Combine(Served("docsAAA"), "c.txtAAA")));
			// SetPath("..") is not taken as the parent folder: it goes out as a folder name that isn't there.
			Assert.Equal(ErrorCode.NotFound, Assert.Throws<ObexException>(() => browser.SetPath("..")).ErrorCode);
			// The failed SetPath("..") adds SetPathBegin alone, with no Error or End.
			Assert.Equal(new[] { "ConnectBegin", "ConnectEnd", "CreateDirectoryStart", "CreateDirectoryEnd", "SetPathBegin", "SetPathEnd",
				"PutFileBegin", "PutFileEnd", "DeleteBegin", "DeleteEnd", "SetPathBegin" }, Events());

			// Three queued calls run in order, so the folder is made and entered before the
			// delete, which fails and still ends with DeleteEnd.
			browser.CreateDirectoryAsync("sub");
			browser.SetPathAsync("sub");
			browser.DeleteAsync("nothing");
			Assert.True(Seen("DeleteEnd"));
			Assert.True(Directory.Exists(Path.Combine(Served("docsAAA"), "subAAA")));
			Assert.Equal(new[] { "CreateDirectoryStart", "CreateDirectoryEnd", "SetPathBegin", "SetPathEnd", "DeleteBegin", "Error NotFound", "DeleteEnd" }, Events());
		}

		[Fact]
		public void GetPathAsksForTheListingWhichTheHiddenMarkerCuts()
		{
			File.WriteAllBytes(Served("a.txt"), Content);
			browser.Connect(server.Connect());
			// The blocking listing throws XmlException and leaves Items empty; the async one
			// reports the same failure as SystemError before GetPathEnd.
			Assert.Throws<XmlException>(() => browser.GetPath());
			Assert.True(server.Saw("list"));
			Assert.Empty(browser.Items);

			browser.GetPathAsync();
			Assert.True(Seen("GetPathEnd"));
			Assert.Equal(new[] { "ConnectBegin", "ConnectEnd", "GetPathBegin", "GetPathBegin", "Error SystemError", "GetPathEnd" }, Events());
		}

		[Fact]
		public void AListingWhoseLastReplyHasNoBodyReachesTheParse()
		{
			// A Continue reply of length 66 with one body header of 63, that is 3 header bytes and
			// 60 'x' bytes; the final success carries no body at all.
			byte[] part = new byte[] { 0x90, 0, 66, 0x48, 0, 63 }.Concat(Enumerable.Repeat((byte)'x', 60)).ToArray();
			browser.Connect(Peer(new byte[] { 0xA0, 0, 7, 0x10, 0, 0xFF, 0xFF }, part, new byte[] { 0xA0, 0, 3 }));
			// The 60 bytes are not XML, so the parse throws, yet the connection stays up.
			Assert.Throws<XmlException>(() => browser.GetPath());
			Assert.True(browser.Connected);
		}

		[Fact]
		public void QueuedCallsRunInOrderAndABlockingCallWhileBusyFails()
		{
			browser.ConnectAsync(server.Connect());
			browser.PutFileAsync(new MemoryStream(Content), "a.txt");
			browser.PutFileAsync(new MemoryStream(Content, 0, 10), "b.txt");
			browser.CreateDirectoryAsync("q");
			Assert.True(browser.Busy);
			// A blocking call while the queue is busy throws OperationsPending at once and raises
			// no events.
			Assert.Equal(ErrorCode.OperationsPending, Assert.Throws<ObexException>(() => browser.Delete("a.txt")).ErrorCode);
			Assert.True(Seen("CreateDirectoryEnd"));
			Assert.True(TestStack.WaitFor(() => !browser.Busy));
			Assert.Equal(new[] { "ConnectBegin", "ConnectEnd", "PutFileBegin", "PutFileEnd", "PutFileBegin", "PutFileEnd", "CreateDirectoryStart", "CreateDirectoryEnd" }, Events());
			Assert.True(server.Saw("stored b.txtAAA"));
		}

		[Fact]
		public void ACallQueuedAsACommandEndsRunsAfterTheQueuedOnes()
		{
			browser.Connect(server.Connect());
			// Clears the connect events, so that each round compares only its own eight.
			Events();
			for (int i = 0; i < 200; i++)
			{
				browser.SetPathAsync("none");
				browser.DeleteAsync("none");
				// Spins, so that the next call comes the moment the set path hands over to the queue.
				for (int spin = 0; browser.Busy && spin < 100000000; spin++) { }
				// The expected order shows this late call never overtakes the delete already
				// queued.
				browser.CreateDirectoryAsync("d");
				Assert.True(Seen("CreateDirectoryEnd"));
				Assert.Equal(new[] { "SetPathBegin", "Error NotFound", "SetPathEnd", "DeleteBegin", "Error NotFound", "DeleteEnd", "CreateDirectoryStart", "CreateDirectoryEnd" }, Events());
			}
		}

		[Fact]
		public void WithAParentTheEventsArriveOnItsThread()
		{
			// With a Parent set, the events are marshalled to its thread; any handler called off
			// that thread clears onParent.
			browser.Parent = TestStack.Parent;
			bool onParent = true;
			browser.ConnectEnd += delegate { onParent &= !TestStack.Parent.InvokeRequired; };
			browser.PutFileEnd += delegate { onParent &= !TestStack.Parent.InvokeRequired; };
			browser.ConnectAsync(server.Connect());
			browser.PutFileAsync(new MemoryStream(Content, 0, 10), "a.txt");
			Assert.True(Seen("PutFileEnd"));
			Assert.True(onParent);
			Assert.Equal(new[] { "ConnectBegin", "ConnectEnd", "PutFileBegin", "PutFileEnd" }, Events());
		}
	}
}
