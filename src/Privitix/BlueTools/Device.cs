/*
 * Wraps the stack's native device objects: CreateDevice picks a RemoteDevice or a Server for a
 * native handle by asking the stack whether it is remote, and Services turns the device's native
 * services into wrappers by count and index. Each property checks the stack's error on the device
 * after each native call, so a failed call throws instead of returning its result.
 */
using System;
using System.Runtime.InteropServices;
using BlueToolsInterop;

namespace Privitix.BlueTools
{
	/// <summary>
	/// A Bluetooth device: a <see cref="RemoteDevice"/> in the neighbourhood, or the local
	/// <see cref="Server"/>.
	/// </summary>
	public abstract class Device : Entity
	{
		[DllImport("BlueTools.dll")]
		private static extern int Device_GetServiceCount(IntPtr device);

		[DllImport("BlueTools.dll")]
		private static extern IntPtr Device_GetService(IntPtr device, int index);

		internal Device(IntPtr nativeDevice) : base(nativeDevice)
		{
		}

		internal static Device CreateDevice(IntPtr nativeDevice)
		{
			if (Entity_IsRemote(nativeDevice))
			{
				return new RemoteDevice(nativeDevice);
			}
			return new Server(nativeDevice);
		}

		/// <summary>
		/// The services of this device.
		/// </summary>
		public virtual Service[] Services
		{
			get
			{
				IntPtr native = GetNativeHandle();
				int count = Device_GetServiceCount(native);
				// Checked before the array is sized, so a failed count call throws the stack's
				// error rather than sizing the array from its result.
				BlueToolsNative.ThrowIfError(native);
				Service[] services = new Service[count];
				for (int i = 0; i < count; i++)
				{
					IntPtr service = Device_GetService(native, i);
					BlueToolsNative.ThrowIfError(native);
					services[i] = Service.FromNativeHandle(service);
				}
				return services;
			}
		}
	}

	/// <summary>
	/// A device in the neighbourhood of the local radio.
	/// </summary>
	public class RemoteDevice : Device
	{
		[DllImport("BlueTools.dll")]
		private static extern IntPtr RemoteDevice_GetName(IntPtr device);

		[DllImport("BlueTools.dll")]
		private static extern IntPtr RemoteDevice_GetAddress(IntPtr device);

		internal RemoteDevice(IntPtr nativeDevice) : base(nativeDevice)
		{
		}

		public string Name
		{
			get
			{
				// The name string is read and freed first, then the error is checked.
				string name = BlueToolsNative.ReadAndFreeString(RemoteDevice_GetName(GetNativeHandle()));
				BlueToolsNative.ThrowIfError(GetNativeHandle());
				return name;
			}
		}

		public Address Address
		{
			get
			{
				IntPtr address = RemoteDevice_GetAddress(GetNativeHandle());
				BlueToolsNative.ThrowIfError(GetNativeHandle());
				return new Address(address);
			}
		}
	}
}
