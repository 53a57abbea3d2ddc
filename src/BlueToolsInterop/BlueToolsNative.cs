/*
 * Wraps BlueTools.dll entry points and turns native error state into managed exceptions.
 * ThrowIfError asks a native object handle for its error number. When that number is nonzero, it
 * fetches the message as a BSTR, copies and frees it through oleaut32, then throws what
 * CreateException builds. CreateException maps most known codes to BlueToolsException, and a few
 * numeric codes to argument, index or disposed exceptions.
 */
using System;
using System.Runtime.InteropServices;
using Privitix.BlueTools;

namespace BlueToolsInterop
{
	internal class BlueToolsNative
	{
		[DllImport("BlueTools.dll")]
		internal static extern int Object_GetErrorNumber(IntPtr handle);
		[DllImport("BlueTools.dll")]
		internal static extern IntPtr Object_GetErrorMessage(IntPtr handle);
		[DllImport("BlueTools.dll")]
		internal static extern int UseUnicodeStrings();
		[DllImport("oleaut32.dll")]
		private static extern int SysFreeString(IntPtr bstr);
		internal static String ReadAndFreeString(IntPtr bstr)
		{
			// The text is copied into a managed string before SysFreeString runs, because the
			// pointer is invalid afterwards; a zero pointer yields null and nothing is freed.
			String text = (bstr != IntPtr.Zero) ? Marshal.PtrToStringUni(bstr) : null;
			if (bstr != IntPtr.Zero)
			{
				SysFreeString(bstr);
			}
			return text;
		}
		internal static void ThrowIfError(IntPtr handle)
		{
			int errorNumber = 0;
			// A zero handle is treated as having no error, so nothing is thrown.
			if (handle != IntPtr.Zero)
			{
				errorNumber = Object_GetErrorNumber(handle);
				if (errorNumber != 0)
				{
					IntPtr messagePtr = Object_GetErrorMessage(handle);
					String message = ReadAndFreeString(messagePtr);
					throw CreateException(errorNumber, message);
				}
			}
		}
		internal static Exception CreateException(int errorNumber, String message)
		{
			switch ((ErrorCode)errorNumber)
			{
				case ErrorCode.AlreadyAcquired:
				case ErrorCode.AlreadyOpened:
				case ErrorCode.ConnectionFailed:
				case ErrorCode.ConnectionRejected:
				case ErrorCode.LineError:
				case ErrorCode.LookupPending:
				case ErrorCode.LookupTimedOut:
				case ErrorCode.NotAuthorized:
				case ErrorCode.NotDiscovered:
				case ErrorCode.NotOpened:
				case ErrorCode.PeerTimeout:
				case ErrorCode.StackException:
				case ErrorCode.AddressFormatException:
				case ErrorCode.DeviceError:
				case ErrorCode.InvalidSdpType:
				case ErrorCode.SdpRecordLocked:
				case ErrorCode.ServiceNotAdvertised:
					return new BlueToolsException((ErrorCode)errorNumber, message);
			}
			// Codes not listed above reach this numeric switch, and unmatched numbers still become
			// BlueToolsException through the default case.
			switch ((int)errorNumber)
			{
				case 10001:
					return new BlueToolsException((ErrorCode)errorNumber, message);
				case 10003:
					return new ArgumentException(message);
				case 10006:
					return new ArgumentException(message);
				case 10004:
					return new IndexOutOfRangeException(message);
				case 10005:
					return new BlueToolsException((ErrorCode)errorNumber, message);
				case 10027:
					return new ObjectDisposedException(StringDecoder.Decode("UwBlAHIAdgBpAGMAZQBTAHQAcgBlAGEAbQA="), message);
				default:
					return new BlueToolsException((ErrorCode)errorNumber, message);
			}
		}
		/// <summary>
		/// Forwards to the int overload so that typed and numeric codes share one mapping.
		/// </summary>
		internal static Exception CreateException(ErrorCode errorCode, String message)
		{
			return CreateException((int)errorCode, message);
		}
	}
}
