using System;
using System.IO;

namespace Privitix.Protocols.Obex
{
	public delegate void ObexEventHandler(object sender, ObexEventArgs e);

	/// <summary>
	/// Arguments of the <see cref="FTPClient.FileBrowser"/> events: which operation began or ended.
	/// </summary>
	public class ObexEventArgs : EventArgs
	{
		private EventType eventType;

		public ObexEventArgs(EventType eventType)
		{
			this.eventType = eventType;
		}

		protected ObexEventArgs()
		{
		}

		public EventType EventType
		{
			get { return eventType; }
		}
	}

	/// <summary>
	/// Arguments of the file transfer events: how far the transfer is, and its stream.
	/// </summary>
	public class ObexCopyEventArgs : ObexEventArgs
	{
		private long position;
		private long length;
		private Stream stream;

		public ObexCopyEventArgs(EventType eventType, long position, long length, Stream stream) : base(eventType)
		{
			this.position = position;
			this.length = length;
			this.stream = stream;
		}

		public long Position
		{
			get { return position; }
		}

		/// <summary>
		/// The length of the whole transfer, or -1 where it is not known.
		/// </summary>
		public long Length
		{
			get { return length; }
		}

		public Stream Stream
		{
			get { return stream; }
		}
	}

	/// <summary>
	/// Arguments of the <see cref="FTPClient.FileBrowser.Error"/> event.
	/// </summary>
	public class ObexErrorEventArgs : ObexEventArgs
	{
		private ErrorCode errorCode;
		private string message;
		private Exception exception;

		public ObexErrorEventArgs(ErrorCode errorCode, string message, Exception exception)
		{
			this.errorCode = errorCode;
			this.message = message;
			this.exception = exception;
		}

		public ErrorCode ErrorCode
		{
			get { return errorCode; }
		}

		public string Message
		{
			get { return message; }
		}

		/// <summary>
		/// The exception behind the error, or null.
		/// </summary>
		public Exception Exception
		{
			get { return exception; }
		}
	}
}
