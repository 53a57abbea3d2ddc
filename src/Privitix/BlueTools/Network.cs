using System ;
using System.Runtime.InteropServices ;
using BlueToolsInterop ;
using BlueToolsEvents ;

namespace Privitix.BlueTools
{
	/// <summary>
	/// Class that represents the <see cref="Network"/>-object. A network is for example LAN
	/// network or bluetooth network. A system may have more then one network.
	/// This is obtainable in the <see cref="Manager.Networks"/>-array
	/// </summary>
	public class Network
	{
		/// <summary>
		/// This event is fired when device discovery is started. This event is "duplicated" by the <see cref="Network.DeviceDiscoveryCompleted"/>-event.
		/// even in a manual (<see cref="Network.CancelDeviceDiscovery()"/>) stop of the discovery process
		/// </summary>
		public event BlueToolsEventHandler DeviceDiscoveryStarted;

		/// <summary>
		/// This event occur when a new device has been found
		/// </summary>
		public event BlueToolsEventHandler DeviceDiscovered;

		/// <summary>
		/// When the device discovery process has ended. <see cref="DiscoveryEventArgs.Devices" /> are the
		/// devices that has been discovered. This event only occurs when the device discovery process
		/// has been started with asynchronous method 
		/// <see cref="Network.DiscoverDevicesAsync()" />. This event occurs only once for
		/// each discovery procedure.
		/// </summary>
		public event BlueToolsEventHandler DeviceDiscoveryCompleted;

		/// <summary>
		/// This event occur a discovery of a device fails. This happens if a remote device has been discovered
		/// but the device is lost because it is out of range or has lost power.
		/// </summary>
		public event BlueToolsEventHandler DeviceLost;

		/// <summary>
		/// Affiches un message lorsqu’une erreur se produit.
		/// </summary>
		public event BlueToolsEventHandler Error;

		internal Network(IntPtr nativeNetwork)
		{
			mNativeNetwork = nativeNetwork;
			// Manager.GetInstance() must already be non-null, so networks can only be built after
			// GetManager. The handler is never removed, so the dispatcher keeps a reference to
			// every Network created.
			Manager.GetInstance().GetEventDispatcher().OnEvent += new EventCallback(ui_OnEvent);
		}

		~Network()
		{
			// The native network is released only when the garbage collector finalizes this
			// object, since no Dispose is offered.
			Network_Destroy(mNativeNetwork);
		}

		/// <summary>
		/// Connect to a remote device without the need for performing a service discovery on such device. Since 3.6 of BlueTools.
		/// </summary>
		/// <param name="deviceAddress">The <see cref="Address"/>-struct to connect to.</param>
		/// <param name="deviceName">A pretty (can be empty or null) name that can be displayed in See the <see cref="RemoteDevice.Name"/>-property.</param>
		/// <returns>A <see cref="RemoteDevice"/> if the connect succeeded, <c>null</c> otherwise</returns>
		public RemoteDevice ConnectDevice(Address deviceAddress, string deviceName)
		{
			// deviceName goes to the stack as a Unicode string. A null name is passed through as
			// given.
			IntPtr native = Network_ConnectDevice(mNativeNetwork, deviceAddress.GetNativeHandle(), deviceName);
			// Errors are checked before the handle. A failed connect with no error state returns
			// null rather than throwing.
			BlueToolsNative.ThrowIfError(mNativeNetwork);
			if (native != IntPtr.Zero)
			{
				return new RemoteDevice(native);
			}
			return null;
		}

		/// <summary>
		/// Perform a device discovery, the <see cref="DeviceDiscovered"/>-event is fired as new devices
		/// are discovered
		/// </summary>
		public  void DiscoverDevicesAsync()
		{
			// Passes 0 as the class argument instead of a DeviceClass value.
			Network_DiscoverDevicesAsync(mNativeNetwork, 0);
			BlueToolsNative.ThrowIfError(mNativeNetwork);
		}

		/// <summary>
		/// Performs a device discovery for a specific device type.
		/// </summary>
		/// <param name="deviceClass">What kind of device type to find.</param>
		public  void DiscoverDevicesAsync(DeviceClass deviceClass)
		{
			Network_DiscoverDevicesAsync(mNativeNetwork, (int)deviceClass);
			BlueToolsNative.ThrowIfError(mNativeNetwork);
		}
		
		/// <summary>
		/// Perform a synchronous device discovery, the process usually take a 10 to 30 seconds to complete and the calling process will be blocked until this is completed.
		/// Since 3.6 of BlueTools.
		/// </summary>
		/// <returns>A list of discovered devices.</returns>
		public Device[] DiscoverDevices()
		{
			// Blocks until the native discovery returns. The native list is wrapped and copied to
			// an array before the error check.
			Device[] devices = new DeviceList(Network_DiscoverDevices(mNativeNetwork, 0)).ToArray();
			BlueToolsNative.ThrowIfError(mNativeNetwork);
			return devices;
		}

		/// <summary>
		/// Perform a synchronous device discovery, the process usually take a 10 to 30 seconds to complete and the calling process will be blocked until this is completed.
		/// Since 3.6 of BlueTools.
		/// </summary>
		/// <param name="deviceClass">What kind of device type to find</param>
		/// <returns>A list of discovered devices.</returns>
		public Device[] DiscoverDevices(DeviceClass deviceClass)
		{
			Device[] devices = new DeviceList(Network_DiscoverDevices(mNativeNetwork, (int)deviceClass)).ToArray();
			BlueToolsNative.ThrowIfError(mNativeNetwork);
			return devices;
		}

		/// <summary>
		/// Get or set the new radio status, see <see cref="Privitix.BlueTools.RadioStatus"/> for more info.
		/// </summary>
		/// <see cref="Privitix.BlueTools.RadioStatus"/>
		public RadioStatus RadioStatus
		{
			get
			{
				RadioStatus result = Network_GetRadioStatus(mNativeNetwork);
				BlueToolsNative.ThrowIfError(mNativeNetwork);
				return result;
			}
			set
			{
				Network_SetRadioStatus(mNativeNetwork, (int)value);
				BlueToolsNative.ThrowIfError(mNativeNetwork);
			}
		}


		/// <summary>
		/// Performs a search for connected GPS-devices, every Device discovery made with <see cref="Network.DiscoverDevicesAsync()"/>
		/// involves a new search for connected devices.
		/// Although a "cached" list can be obtained with <see cref="Network.FindGpsReceivers()"/> . Since 3.6 of BlueTools.
		/// </summary>
		/// <returns>A list of discovered devices.</returns>
		public Device[] FindGpsReceivers()
		{
			Device[] devices = new DeviceList(Network_FindGpsReceivers(mNativeNetwork)).ToArray();
			BlueToolsNative.ThrowIfError(mNativeNetwork);
			return devices;
		}

		/// <summary>
		/// A chached list of neighbour devices of this stack.
		/// </summary>
		public RemoteDevice[] Devices
		{
			get
			{
				// Each entry is cast to RemoteDevice, so a Device of any other type in the list
				// throws InvalidCastException.
				Device[] devices = new DeviceList(Network_GetDevices(mNativeNetwork)).ToArray();
				BlueToolsNative.ThrowIfError(mNativeNetwork);
				RemoteDevice[] remoteDevices = new RemoteDevice[devices.Length];
				for (int i = 0; i < devices.Length; i++)
				{
					remoteDevices[i] = (RemoteDevice) devices[i];
				}
				return remoteDevices;
			}
		}

		/// <summary>
		/// The associated server for this stack.
		/// </summary>
		public Server Server
		{
			get
			{
				// A new Server wrapper is created on every read, so two reads give two separate
				// objects.
				IntPtr server = Network_GetServer(mNativeNetwork);
				BlueToolsNative.ThrowIfError(mNativeNetwork);
				return new Server(server);
			}
		}
		
		/// <summary>
		/// Sets/Gets whether the network will automatically discover and maintain a list of surrounding devices or not (manully triggered by <see cref="Network.DiscoverDevicesAsync()"/>).
		/// </summary>
		public bool AutoDiscovery
		{
			get
			{
				// Unlike the setter, the getter does not check the error state.
				return Network_GetAutoDiscover(mNativeNetwork) != 0;
			}
			set
			{
				// The bool is passed as a bool here, while the getter reads back an int that is
				// compared with zero.
				Network_SetAutoDiscover(mNativeNetwork, value);
				BlueToolsNative.ThrowIfError(mNativeNetwork);
			}
		}

		/// <summary>
		/// Stops an ongoing service discovery (or if <see cref="Network.AutoRefreshInterval"/> has been activated),
		/// which results in <see cref="Network.DeviceDiscoveryCompleted"/> event
		/// </summary>
		public void CancelDeviceDiscovery()
		{
			Network_CancelDeviceDiscovery(mNativeNetwork);
			BlueToolsNative.ThrowIfError(mNativeNetwork);
		}

		/// <summary>
		/// <c>true</c> if a device discovery has started and <see cref="Network.DeviceDiscoveryCompleted"/> 
		/// event is outstanding.
		/// </summary>
		public bool DiscoveryPending
		{
			get
			{
				return Network_IsDiscoveryPending(mNativeNetwork) != 0;
			}
		}

		/// <summary>
		/// Set the interval, in number of seconds, that the manager should use to refresh the list of
		/// available device. If the interval is 0, automatic discovery is disabled. <br/> if the automatic
		/// update is enabled, a event is fired when the manager wants to update the neighbourhood.
		/// </summary>
		public int AutoRefreshInterval
		{
			get
			{
				return Network_GetAutoRefreshInterval(mNativeNetwork);
			}
			set
			{
				// The value is passed on unchecked. Per the summary, 0 disables automatic refresh.
				// Neither accessor checks the error state.
				Network_SetAutoRefreshInterval(mNativeNetwork, value);
			}
		}

		/// <summary>
		/// A incremental system version number of BlueTools stack.
		/// </summary>
		public Version StackVersion
		{
			get
			{
				int major=0, minor=0, build=0, revision=0;
				// The native call fills all four parts. Errors are not checked here.
				Network_GetStackVersion(mNativeNetwork, out major, out minor, out build, out revision);
				return new Version(major, minor, build, revision);
			}
		}

		/// <summary>
		/// <c>true</c> if there is bluetooth hardware available (i e a bluetooth device is connected and powered) to fully leverage this <c>Network</c>.
		/// This property is only relevant on systems that can lack this bluetooth hardware, as for example PCMCIA-cards to PocketPC or hot-pluggable USB 1.1 bluetooth hardware.<br/>
		/// BlueTools.lib will still auto-detect this fact later on diring runtime, however correct information will be returned by <see cref="Network.RadioStatus"/> immediatly.
		/// Information about radio status is APPROXIMATE at most times, as the BlueTools.NET API does an internalisation of the real radio status value, please use <see cref="Network.DiscoverDevicesAsync"/>-method, when a more definitive result is needed
		/// Since 3.6 of BlueTools.
		/// </summary>
		public bool IsHardwareAvailable
		{
			get
			{
				// The native call returns a bool directly, unlike the other flags, which come back
				// as int.
				return Network_HardwareAvailable(mNativeNetwork);
			}
		}


		/// <summary>
		/// The device search characteristics need to be reset if quick device discovery is disabled.
		/// </summary>
		public bool DiscoverAll 
		{
			get
			{
				return Network_GetDiscoverAll(mNativeNetwork)!=0;
			}
			set
			{
				// No error check follows this setter.
				Network_SetDiscoverAll(mNativeNetwork, value);
			}
		}

		void ui_OnEvent(NativeEvent e)
		{
			// The dispatcher is shared by every network, so events whose source is another network
			// are ignored here.
			if (e.GetSource().GetNativeHandle() != mNativeNetwork) return;
			switch (e.GetEventType())
			{
				// These two event types are received here but raise no event on Network. Any type
				// not listed is also dropped.
				case EventType.ServiceDiscovered:
				case EventType.ConnectionFailed:
					break;
				case EventType.DeviceDiscovered:
					OnDeviceDiscovered(new RemoteDevice(e.GetNativeArgument()));
					break;
				case EventType.DeviceDiscoveryCompleted:
					// The completed-event argument is a native device list, copied into an array
					// for the handlers.
					OnDeviceDiscoveryCompleted(new DeviceList(e.GetNativeArgument()).ToArray());
					break;
				case EventType.DeviceLost:
					OnDeviceLost(new RemoteDevice(e.GetNativeArgument()));
					break;
				case EventType.DeviceDiscoveryStarted:
					OnDeviceDiscoveryStarted();
					break;
				case EventType.Error:
					// The error details are read from this network object, not from the event.
					// ReadAndFreeString frees the native message buffer.
					IntPtr messagePtr = BlueToolsNative.Object_GetErrorMessage(mNativeNetwork);
					string message = BlueToolsNative.ReadAndFreeString(messagePtr);
					OnError(new ErrorEventArgs((ErrorCode)BlueToolsNative.Object_GetErrorNumber(mNativeNetwork), message));
					break;
			}
		}

		private void OnDeviceDiscovered(RemoteDevice device)
		{
			// Raised only when at least one handler is attached. Otherwise the wrapper is built
			// and then discarded.
			if (DeviceDiscovered != null)
			{
				DeviceDiscovered(this, new DiscoveryEventArgs(EventType.DeviceDiscovered, device));
			}
		}

		private void OnDeviceDiscoveryCompleted(Device[] devices)
		{
			if (DeviceDiscoveryCompleted != null)
			{
				DeviceDiscoveryCompleted(this, new DiscoveryEventArgs(EventType.DeviceDiscoveryCompleted, devices));
			}
		}

		private void OnDeviceLost(RemoteDevice device)
		{
			if (DeviceLost != null)
			{
				DeviceLost(this, new DiscoveryEventArgs(EventType.DeviceLost, device));
			}
		}

		private void OnDeviceDiscoveryStarted()
		{
			if (DeviceDiscoveryStarted != null)
			{
				// There is no device for the start event, so the args carry null.
				DeviceDiscoveryStarted(this, new DiscoveryEventArgs(EventType.DeviceDiscoveryStarted, (RemoteDevice)null));
			}
		}

		private void OnError(ErrorEventArgs args)
		{
			if (Error != null)
			{
				Error(this, args);
			}
		}

		/// <summary>
		/// The Name property of the network
		/// </summary>
		public string Name
		{
			get
			{
				IntPtr namePtr = Network_GetName(mNativeNetwork);
				// The string is read and freed before the error check, so the buffer is released
				// even when the check throws.
				string name = BlueToolsNative.ReadAndFreeString(namePtr);
				BlueToolsNative.ThrowIfError(mNativeNetwork);
				return name;
			}
		}

		#region Private variables
		private IntPtr mNativeNetwork;
		#endregion
		#region Private static method declarations
		[DllImport("BlueTools.dll")]
		private static extern void Network_Destroy(IntPtr native);

		[DllImport("BlueTools.dll")]
		private static extern void Network_DiscoverDevicesAsync(IntPtr native, int deviceClass);

		[DllImport("BlueTools.dll")]
		private static extern IntPtr Network_DiscoverDevices(IntPtr native, int deviceClass);

		[DllImport("BlueTools.dll")]
		private static extern IntPtr Network_FindGpsReceivers(IntPtr native);

		[DllImport("BlueTools.dll")]
		private static extern IntPtr Network_GetServer(IntPtr native);

		[DllImport("BlueTools.dll")]
		private static extern void Network_SetAutoDiscover(IntPtr native, bool newValue);

		[DllImport("BlueTools.dll")]
		private static extern int Network_GetAutoDiscover(IntPtr native);

		[DllImport("BlueTools.dll")]
		private static extern IntPtr Network_GetDevices(IntPtr native);

		[DllImport("BlueTools.dll")]
		private static extern void Network_CancelDeviceDiscovery(IntPtr native);

		[DllImport("BlueTools.dll")]
		private static extern int Network_IsDiscoveryPending(IntPtr native);

		[DllImport("BlueTools.dll")]
		private static extern void Network_SetAutoRefreshInterval(IntPtr native, int newValue);

		[DllImport("BlueTools.dll")]
		private static extern int Network_GetAutoRefreshInterval(IntPtr native);

		[DllImport("BlueTools.dll", CharSet = CharSet.Unicode)]
		private static extern IntPtr Network_ConnectDevice(IntPtr native, IntPtr address, string name);

		[DllImport("BlueTools.dll")]
		private static extern void Network_GetStackVersion(IntPtr native, out int major, out int minor, out int build, out int revision);

		[DllImport("BlueTools.dll")]
		private static extern bool Network_HardwareAvailable(IntPtr native);

		[DllImport("BlueTools.dll")]
		private static extern int Network_GetDiscoverAll(IntPtr native);

		[DllImport("BlueTools.dll")]
		private static extern void Network_SetDiscoverAll(IntPtr native, bool newValue);

		[DllImport("BlueTools.dll")]
		private static extern void Network_SetRadioStatus(IntPtr native, int newValue);

		[DllImport("BlueTools.dll")]
		private static extern RadioStatus Network_GetRadioStatus(IntPtr native);

		[DllImport("BlueTools.dll")]
		private static extern IntPtr Network_GetName(IntPtr native);
		#endregion
	}
}
