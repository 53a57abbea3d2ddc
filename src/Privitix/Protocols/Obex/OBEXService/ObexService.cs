using System;
using ObexBluetooth;
using Privitix.BlueTools;

namespace Privitix.Protocols.Obex.OBEXService
{
	/// <summary>
	/// An OBEX server: advertises a service of its type on the local <see cref="Server"/> and
	/// serves each client that connects to it with the application's handlers, which do the
	/// file work. Sessions reach it through the <see cref="Manager"/>'s events, so the
	/// Manager's Parent must be set.
	/// </summary>
	public class ObexService
	{
		/// <summary>
		/// The largest OBEX packet the server takes or sends.
		/// </summary>
		public static ushort MaxBufferSize = 0x2000;

		/// <summary>
		/// The folder clients start in, and return to with an empty set path.
		/// </summary>
		public static ObexFolder RootFolder;

		public event ObexErrorHandler ErrorOccurred;
		public event ObexRequestHandler Connecting;
		public event ObexRequestHandler Disconnecting;
		public event ObexRequestHandler Authorizing;
		public event ObexTransferHandler PutRequested;
		public event ObexTransferHandler GetRequested;
		public event ObexFolderHandler SetPathRequested;
		public event ObexItemHandler ItemRequested;
		public event ObexFolderHandler CreateFolderRequested;
		public event ObexListingHandler ListRequested;

		private ObexServiceType serviceType;
		private LocalService service;
		private Server server;

		public ObexService(ObexFolder rootFolder, ObexServiceType serviceType)
		{
			RootFolder = rootFolder;
			this.serviceType = serviceType;
			Guid serviceClass = new Guid(serviceType == ObexServiceType.ObexFTP ? 0x1106 : 0x1105, 0, 0x1000, (byte)0x80, (byte)0, (byte)0, (byte)0x80, (byte)95, (byte)0x9b, (byte)0x34, (byte)0xfb);
			service = new LocalService(new ServiceType(serviceClass), serviceType == ObexServiceType.ObexFTP ? "OBEX File Transfer" : "OBEX Object Push");
			service.SessionConnected += new BlueToolsEventHandler(OnSessionConnected);
		}

		/// <summary>
		/// Advertises the service on the server at the given channel.
		/// </summary>
		public void Start(Server server, int channel)
		{
			server.Advertise(service, channel);
			this.server = server;
		}

		/// <summary>
		/// Withdraws the service; sessions already open go on.
		/// </summary>
		public void Stop()
		{
			server.Deadvertise(service);
		}

		private void OnSessionConnected(object sender, EventArgs e)
		{
			ObexSessionHandler handler = new ObexSessionHandler(((SessionEventArgs)e).Session, RootFolder, serviceType);
			handler.ErrorOccurred += ErrorOccurred;
			handler.Connecting += Connecting;
			handler.Disconnecting += Disconnecting;
			handler.Authorizing += Authorizing;
			handler.PutRequested += PutRequested;
			handler.GetRequested += GetRequested;
			handler.SetPathRequested += SetPathRequested;
			handler.ItemRequested += ItemRequested;
			handler.CreateFolderRequested += CreateFolderRequested;
			handler.ListRequested += ListRequested;
			handler.StartWorker();
		}
	}
}
