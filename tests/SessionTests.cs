/*
 * Tests that a TCP connection to a port where the shared test Server advertises a LocalService
 * raises SessionConnected with a Session whose Stream carries bytes both ways. Each test
 * advertises on its own offset from TestStack.PortBase, waits for the session event, and
 * deadvertises in finally so the service does not stay advertised after the test.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Privitix.BlueTools;
using Xunit;

namespace Privitix.Tests
{
	public class SessionTests
	{
		static void ReadFully(Stream stream, byte[] buffer)
		{
			// Loops because one Read may return fewer bytes than asked, so four bytes can arrive
			// as one and then three.
			for (int done = 0; done < buffer.Length; )
			{
				done += stream.Read(buffer, done, buffer.Length - done);
			}
		}

		[Fact]
		public void AConnectionToAnAdvertisedServiceIsASession()
		{
			Server server = TestStack.Network.Server;
			LocalService echo = new LocalService(new ServiceType(ServiceTests.Uuid16(0x1101)), "Echo");
			Session session = null;
			echo.SessionConnected += delegate (object s, EventArgs e) { session = ((SessionEventArgs)e).Session; };
			server.Advertise(echo, 7);
			try
			{
				using (TcpClient client = new TcpClient("127.0.0.1", TestStack.PortBase + 7))
				{
					// The session is set from the event handler, so the test polls for up to ten
					// seconds before touching it.
					Assert.True(TestStack.WaitFor(() => session != null));
					client.ReceiveTimeout = 10000;
					NetworkStream peer = client.GetStream();
					byte[] buffer = new byte[4];
					peer.Write(Encoding.ASCII.GetBytes("ping"), 0, 4);
					ReadFully(session.Stream, buffer);
					Assert.Equal("ping", Encoding.ASCII.GetString(buffer));

					peer.Write(Encoding.ASCII.GetBytes("pong"), 0, 4);
					Stream stream = session.Stream;
					// The state object given to BeginRead must come back as AsyncState on the
					// returned result.
					IAsyncResult read = stream.BeginRead(buffer, 0, 4, null, "state");
					Assert.Equal(4, stream.EndRead(read));
					Assert.Equal("state", read.AsyncState);
					Assert.Equal("pong", Encoding.ASCII.GetString(buffer));

					ManualResetEvent called = new ManualResetEvent(false);
					stream.EndWrite(stream.BeginWrite(Encoding.ASCII.GetBytes("back"), 0, 4, delegate { called.Set(); }, null));
					// The callback is awaited separately after EndWrite returns, allowing up to
					// five seconds for it to be signalled.
					Assert.True(called.WaitOne(5000));
					ReadFully(peer, buffer);
					Assert.Equal("back", Encoding.ASCII.GetString(buffer));

					// The session names its remote device after the client's address and its local
					// port as the server sees them.
					string peerName = "127.0.0.1:" + ((System.Net.IPEndPoint)client.Client.LocalEndPoint).Port;
					Assert.Equal(echo, session.LocalService);
					Assert.Equal(server, session.LocalHost);
					Assert.Equal(peerName, session.RemoteDevice.Name);
					Assert.Equal("Echo" + "OgA=" + peerName, session.ToString());
				}
				// Once the client is disposed, both reading the stream and fetching the Stream
				// property are expected to throw.
				Assert.Throws<ObjectDisposedException>(() => session.Stream.Read(new byte[1], 0, 1));
				Assert.Throws<ObjectDisposedException>(() => session.Stream);
			}
			finally
			{
				server.Deadvertise(echo);
			}
		}

		[Fact]
		public void CloseEndsTheConnectionForThePeer()
		{
			Server server = TestStack.Network.Server;
			LocalService service = new LocalService(new ServiceType(ServiceTests.Uuid16(0x1101)), "Closing");
			Session first = null, second = null;
			server.Advertise(service, 8);
			// The service as the Server hands it back hears its sessions too.
			((LocalService)Array.Find(server.Services, s => s.Equals(service))).SessionConnected += delegate (object s, EventArgs e)
			{
				// The first connection's session goes to first and any later one to second.
				if (first == null) first = ((SessionEventArgs)e).Session; else second = ((SessionEventArgs)e).Session;
			};
			try
			{
				using (TcpClient a = new TcpClient("127.0.0.1", TestStack.PortBase + 8))
				using (TcpClient b = new TcpClient("127.0.0.1", TestStack.PortBase + 8))
				{
					a.ReceiveTimeout = b.ReceiveTimeout = 10000;
					Assert.True(TestStack.WaitFor(() => second != null));
					Assert.False(first.Equals(second));
					first.Close();
					// A zero-byte read shows client a saw its connection end after first.Close().
					Assert.Equal(0, a.GetStream().Read(new byte[1], 0, 1));
					// Closing one session must leave the other session on the same service able to
					// send.
					second.Stream.Write(new byte[] { 42 }, 0, 1);
					Assert.Equal(42, b.GetStream().ReadByte());
				}
			}
			finally
			{
				server.Deadvertise(service);
			}
		}
	}
}
