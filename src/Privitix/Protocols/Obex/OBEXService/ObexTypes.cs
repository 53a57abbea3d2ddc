using Privitix.Protocols.Obex;

namespace Privitix.Protocols.Obex.OBEXService
{
	/// <summary>
	/// The OBEX services an <see cref="ObexService"/> can offer.
	/// </summary>
	public enum ObexServiceType
	{
		/// <summary>Folder browsing, Bluetooth service class 0x1106.</summary>
		ObexFTP,
		/// <summary>Object push, Bluetooth service class 0x1105.</summary>
		ObexObjectPush,
	}

	/// <summary>
	/// A handler's answer to a request; the server sends the matching OBEX response.
	/// </summary>
	public enum Response
	{
		SUCCESS,
		ACCEPTED,
		DENIED,
		BAD_REQUEST,
		NOT_FOUND,
		REQUEST_TIME_OUT,
		INTERNAL_SERVER_ERROR,
	}

	public delegate Response ObexErrorHandler(ObexSession session, object sender, ObexException exception);

	public delegate Response ObexRequestHandler(ObexSession session);

	/// <summary>
	/// A file to receive (put) or send (get): the handler reads the data of a put from the
	/// stream, or writes the data of a get into it and closes it.
	/// </summary>
	public delegate Response ObexTransferHandler(ObexSession session, ObexFile file, ObexStream stream);

	public delegate Response ObexFolderHandler(ObexSession session, ObexFolder folder);

	public delegate Response ObexItemHandler(ObexSession session, ObexFolderItem item);

	public delegate Response ObexListingHandler(ObexSession session, ObexFolderContent content);
}
