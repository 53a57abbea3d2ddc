using System;
using System.Runtime.InteropServices;
using BlueToolsInterop;
using NativeObjectHandle;

namespace Privitix.BlueTools
{
	/// <summary>
	/// The address of a Bluetooth device, written as six hex bytes: "00:11:22:33:44:55".
	/// </summary>
	public struct Address
	{
		[DllImport("BlueTools.dll", CharSet = CharSet.Unicode)]
		private static extern IntPtr Address_Create(string address);

		[DllImport("BlueTools.dll")]
		private static extern IntPtr Address_ToString(IntPtr address);

		private NativeObjectWrapper nativeAddress;

		/// <summary>
		/// Makes an address from its text. A malformed text is reported by the stack when the address
		/// is used, as <see cref="ErrorCode.AddressFormatException"/>.
		/// </summary>
		public Address(string address)
		{
			nativeAddress = new NativeObjectWrapper(Address_Create(address));
		}

		internal Address(IntPtr nativeAddress)
		{
			this.nativeAddress = new NativeObjectWrapper(nativeAddress);
		}

		internal IntPtr GetNativeHandle()
		{
			return nativeAddress.Handle;
		}

		public override string ToString()
		{
			return BlueToolsNative.ReadAndFreeString(Address_ToString(GetNativeHandle()));
		}

		public override bool Equals(object obj)
		{
			return obj is Address && obj.ToString() == ToString();
		}

		public override int GetHashCode()
		{
			return ToString().GetHashCode();
		}
	}
}
