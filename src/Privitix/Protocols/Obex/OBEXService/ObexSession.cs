using System.Threading;
using Privitix.BlueTools;

namespace Privitix.Protocols.Obex.OBEXService
{
	/// <summary>
	/// A client's OBEX connection to an <see cref="ObexService"/>: who it is, and where it is.
	/// </summary>
	public class ObexSession
	{
		private static int lastConnectionID;

		private int connectionID;
		private RemoteDevice remoteDevice;
		private ushort clientBufferSize;
		private ObexFolder currentFolder;

		public ObexSession(ObexFolder root, RemoteDevice remoteDevice)
		{
			this.connectionID = Interlocked.Increment(ref lastConnectionID);
			this.currentFolder = root;
			this.remoteDevice = remoteDevice;
		}

		public int ConnectionID
		{
			get { return connectionID; }
		}

		public RemoteDevice RemoteDevice
		{
			get { return remoteDevice; }
		}

		/// <summary>
		/// The packet size both sides agreed on at connect.
		/// </summary>
		public ushort ClientBufferSize
		{
			get { return clientBufferSize; }
			set { clientBufferSize = value; }
		}

		/// <summary>
		/// The client's folder, which starts at the root; a set path handler that accepts moves it.
		/// </summary>
		public ObexFolder CurrentFolder
		{
			get { return currentFolder; }
			set { currentFolder = value; }
		}
	}
}
