// The library's example: the host's part, and no more. Takes the Manager with a WinForms Parent,
// lists the network and the devices a discovery finds, serves a folder with an ObexService, and
// puts a file to it and gets it back with a FileBrowser. Runs over the stand-ins of stubs/; the
// README gives the command and its settings.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Privitix.BlueTools;
using Privitix.Protocols.Obex.FTPClient;
using Privitix.Protocols.Obex.OBEXService;

static class Program
{
	const int Channel = 10;

	static void Main(string[] args)
	{
		string folder = Path.Combine(Path.GetTempPath(), "privitix-example");
		Directory.CreateDirectory(folder);

		Manager manager = Manager.GetManager();
		manager.Parent = StartParent();
		Network network = manager.Networks[0];
		Console.WriteLine("Network {0}: stack {1}, radio {2}", network.Name, network.StackVersion, network.RadioStatus);
		foreach (Device device in network.DiscoverDevices())
		{
			RemoteDevice remote = (RemoteDevice)device;
			Console.WriteLine("Found {0} {1}", remote.Address, remote.Name);
			foreach (Service service in remote.Services)
			{
				Console.WriteLine("  service {0}", service.Comment);
			}
		}

		ManualResetEvent stored = new ManualResetEvent(false);
		ObexService server = new ObexService(new ObexFolder("", folder), ObexServiceType.ObexFTP);
		server.Connecting += delegate { return Response.SUCCESS; };
		server.Disconnecting += delegate { return Response.SUCCESS; };
		server.PutRequested += delegate (ObexSession session, ObexFile file, ObexStream data)
		{
			using (FileStream output = File.Create(Path.Combine(folder, file.Name)))
			{
				byte[] buffer = new byte[4096];
				for (int read; (read = data.Read(buffer, 0, buffer.Length)) > 0; )
				{
					output.Write(buffer, 0, read);
				}
			}
			Console.WriteLine("Server stored \"{0}\" in {1}", file.Name, folder);
			stored.Set();
			return Response.SUCCESS;
		};
		server.GetRequested += delegate (ObexSession session, ObexFile file, ObexStream data)
		{
			string path = Path.Combine(folder, file.Name);
			if (!File.Exists(path))
			{
				return Response.NOT_FOUND;
			}
			byte[] content = File.ReadAllBytes(path);
			data.Write(content, 0, content.Length);
			data.CloseStream();
			return Response.SUCCESS;
		};
		server.Start(network.Server, Channel);
		int port = int.Parse(Environment.GetEnvironmentVariable("BLUETOOLS_PORT")) + Channel;
		Console.WriteLine("Advertised OBEX File Transfer on channel {0} (127.0.0.1:{1})", Channel, port);

		FileBrowser browser = new FileBrowser();
		browser.Connect(new TcpClient("127.0.0.1", port).GetStream());
		Console.WriteLine("FileBrowser connected: {0}", browser.Connected);
		browser.PutFile(new MemoryStream(Encoding.UTF8.GetBytes("Hello over OBEX.")), "hello.txt");
		stored.WaitOne(10000);
		MemoryStream back = new MemoryStream();
		browser.GetFile(back, "hello.txt");
		Console.WriteLine("Got back: {0}", Encoding.UTF8.GetString(back.ToArray()));
		browser.Disconnect();
		server.Stop();
		manager.Dispose();
	}

	/// <summary>
	/// A form whose message loop runs on a thread of its own, for the Manager's notifications.
	/// </summary>
	static Form StartParent()
	{
		Form parent = null;
		ManualResetEvent ready = new ManualResetEvent(false);
		Thread ui = new Thread(delegate ()
		{
			parent = new Form();
			IntPtr handle = parent.Handle;
			ready.Set();
			Application.Run();
		});
		ui.IsBackground = true;
		ui.Start();
		ready.WaitOne();
		return parent;
	}
}
