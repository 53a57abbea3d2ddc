/*
 * Wraps a native device-list handle so callers can read the device count and fetch devices by
 * index or as an array. The handle passed to the constructor is owned from then on and destroyed
 * by the finalizer.
 */
using System;
using System.Runtime.InteropServices;
using Privitix.BlueTools;
namespace BlueToolsInterop
{
	internal class DeviceList
	{
		private nint nativeList;

		[DllImport("BlueTools.dll")]
		private static extern void DeviceList_Destroy(nint list);

		[DllImport("BlueTools.dll")]
		private static extern int DeviceList_GetDeviceCount(nint list);

		[DllImport("BlueTools.dll", EntryPoint = "DeviceList_GetDevice")]
		private static extern nint DevList_GetDevice(nint list, int index);

		public DeviceList(nint nativeDeviceList)
		{
			nativeList = nativeDeviceList;
		}

		/// <summary>
		/// There is no Dispose, so the native list stays alive until this object is finalized.
		/// </summary>
		~DeviceList()
		{
			DeviceList_Destroy(nativeList);
		}

		public int GetCount()
		{
			return DeviceList_GetDeviceCount(nativeList);
		}

		public Device this[int index]
		{
			get
			{
				// The index is checked against the live native count, so an out-of-range index
				// throws before the native call is made.
				if (index < 0 || index >= GetCount())
				{
					throw new IndexOutOfRangeException();
				}
				return Device.CreateDevice(DevList_GetDevice(nativeList, index));
			}
		}

		public Device[] ToArray()
		{
			Device[] array = new Device[GetCount()];
			for (int i = 0; i < GetCount(); i++)
			{
				array[i] = this[i];
			}
			return array;
		}
	}
}
