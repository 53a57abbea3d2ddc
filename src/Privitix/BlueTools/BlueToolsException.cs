using System;

namespace Privitix.BlueTools
{
	/// <summary>
	/// An error reported by the BlueTools stack.
	/// </summary>
	public class BlueToolsException : Exception
	{
		private ErrorCode errorCode;

		public BlueToolsException(ErrorCode errorCode, string message) : base(message)
		{
			this.errorCode = errorCode;
		}

		/// <summary>
		/// The stack's number for the error.
		/// </summary>
		public ErrorCode ErrorCode
		{
			get { return errorCode; }
		}
	}
}
