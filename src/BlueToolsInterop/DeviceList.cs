using System;
using System.Runtime.InteropServices;
using Privitix.BlueTools;
namespace BlueToolsInterop
{
	internal class DeviceList
	{
		private nint sizeOfTxDevice;

		[DllImport("BlueTools.dll")]
		private static extern void DeviceList_Destroy(nint p0);

		[DllImport("BlueTools.dll")]
		private static extern int DeviceList_GetDeviceCount(nint p0);

		[DllImport("BlueTools.dll", EntryPoint = "DeviceList_GetDevice")]
		private static extern nint DevList_GetDevice(nint p0, int p1);

		public DeviceList(nint nativeDeviceList)
		{
			sizeOfTxDevice = nativeDeviceList;
		}

		~DeviceList()
		{
			DeviceList_Destroy(sizeOfTxDevice);
		}

		public int GetCount()
		{
			return DeviceList_GetDeviceCount(sizeOfTxDevice);
		}

		public Device this[int index]
		{
			get
			{
				if (index < 0 || index >= GetCount())
				{
					throw new IndexOutOfRangeException();
				}
				return Device.CreateDevice(DevList_GetDevice(sizeOfTxDevice, index));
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
