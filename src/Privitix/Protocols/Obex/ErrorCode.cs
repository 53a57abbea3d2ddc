namespace Privitix.Protocols.Obex
{
	/// <summary>
	/// What went wrong in an OBEX operation.
	/// </summary>
	public enum ErrorCode
	{
		NoError,
		SystemError,
		ServiceUnavailable,
		Forbidden,
		UnableToConnect,
		StreamError,
		WrongService,
		NoConnection,
		Timeout,
		BadRequest,
		SourceLost,
		Aborted,
		SecurityAbort,
		NotAcceptable,
		UnknownObexError,
		CreateFolderDenied,
		AlreadyConnected,
		AlreadyCopying,
		DeleteDirectoryFailed,
		DisconnectFailed,
		InternalServerError,
		SendDenied,
		NotFound,
		NotImplemented,
		DatabaseFull,
		UnsupportedMediaType,
		Conflict,
		OperationsPending,
	}

	/// <summary>
	/// The operations whose start and end <see cref="FTPClient.FileBrowser"/> reports.
	/// </summary>
	public enum EventType
	{
		ConnectBegin,
		ConnectEnd,
		DisconnectBegin,
		DisconnectEnd,
		SetPathBegin,
		SetPathEnd,
		GetPathBegin,
		GetPathEnd,
		CreateDirectoryStart,
		CreateDirectoryEnd,
		DeleteBegin,
		DeleteEnd,
		PutFileBegin,
		PutFileEnd,
		PutFileProgress,
		GetFileBegin,
		GetFileEnd,
		GetFileProgress,
	}
}
