using System;

namespace Privitix.Protocols.Obex
{
	/// <summary>
	/// An OBEX operation that failed, with the reason as an <see cref="ErrorCode"/>.
	/// </summary>
	public class ObexException : Exception
	{
		private ErrorCode errorCode;

		public ObexException(ErrorCode errorCode, string message) : base(message)
		{
			this.errorCode = errorCode;
		}

		public ObexException(ErrorCode errorCode, string message, Exception innerException) : base(message, innerException)
		{
			this.errorCode = errorCode;
		}

		public ErrorCode ErrorCode
		{
			get { return errorCode; }
		}
	}

	/// <summary>
	/// The peer did not answer within the timeout.
	/// </summary>
	public class ObexTimeoutException : ObexException
	{
		public ObexTimeoutException(string message) : base(ErrorCode.Timeout, message)
		{
		}
	}
}
