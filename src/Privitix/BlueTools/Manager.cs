using System ;
using System.Threading ;
using System.Windows.Forms ;
using System.Runtime.InteropServices ;
using BlueToolsEvents ;
using BlueToolsInterop ;

namespace Privitix.BlueTools
{
	/// <summary>
	/// Class that represents the <see cref="Manager"/> and is the "main class" for managing BlueTools.
	/// It handles the API-lifecycle and provide access to the <see cref="Network"/>-class.<br/>
	/// This is obatinable through a singleton <see cref="Manager.GetManager()"/>, mustn't be obtained before the Parent propert is set.
	/// The <see cref="Manager.Dispose()"/> method must be called, or the networks/devices monitoring won't work again until application has been restarted.
	/// Also make sure to <see cref="Network.CancelDeviceDiscovery"/> before disposing
	/// </summary>
	public class Manager : IDisposable
	{
		/// <summary>
		/// Grabs one instance of a <see cref="Manager" /> instance as a singleton from the BlueTools API. Can't be called after <see cref="Manager.Dispose()"/>.
		/// </summary>
		/// <returns>The singleton instance of the <see cref="Manager"/> object.</returns>
		public static Manager GetManager()
		{
			// Unlocked fast path. Once the instance exists, later calls return it without taking
			// the lock.
			if (mManager == null)
			{
				// The lock is on the Manager type object, so concurrent first calls create only
				// one native manager.
				lock (typeof (Manager))
				{
					// Checked again under the lock, because another thread may have created the
					// instance while this one waited.
					if (mManager == null)
					{
						IntPtr managerPtr= IntPtr.Zero;
						// Any exception from the native create call is replaced by one fixed
						// message, so its original type and text are not passed on.
						try
						{
							managerPtr = Manager_Create();
						}
						catch(Exception)
						{
							throw new Exception(StringDecoder.Decode("QgBsAHUAZQBUAG8AbwBsAHMALgBkAGwAbAAgAG4AbwB0ACAAaQBuAHMAdABhAGwAbABlAGQALgAgAFAAbABlAGEAcwBlACAAdgBpAHMAaQB0ACAAZgByAGEAbgBzAG8AbgAuAGMAbwBtAC8AYgBsAHUAZQB0AG8AbwBsAHMAIABmAG8AcgAgAG0AbwByAGUAIABpAG4AZgBvAA=="));
						}
						// A zero handle means the native stack did not load. Its own error text is
						// read and thrown instead.
						if (managerPtr == IntPtr.Zero)
						{
							IntPtr errPtr = Manager_GetLoadErrorMessage();
							// When the stack offers no error text, a fixed message is thrown
							// instead.
							if(errPtr==IntPtr.Zero)
							{
								throw new ApplicationException(StringDecoder.Decode("RgBhAGkAbABlAGQAIAB0AG8AIABsAG8AYQBkACAAYgBsAHUAZQB0AG8AbwB0AGgAIABkAHIAaQB2AGUAcgAhAA=="));
							}
							// ReadAndFreeString takes ownership of the native string, so errPtr
							// must not be used after this line.
							string errString=BlueToolsNative.ReadAndFreeString(errPtr);
							throw new ApplicationException(errString);
						}
						// A non-zero handle can still carry an error state, so it is checked
						// before it is wrapped.
						BlueToolsNative.ThrowIfError(managerPtr);
						mManager = new Manager(managerPtr);
					}
				}
			}
			return mManager;
		}

		/// <summary>
		/// A list of <see cref="Network"/> on the system (may consist of only one network element on most systems).
		/// </summary>
		public Network[] Networks
		{
			get
			{
				AssertNotDisposed();
				// Every read builds new Network wrappers, and each one adds its own handler to the
				// shared event dispatcher.
				IntPtr networkListPtr = Manager_GetNetworks(mNativeManager);
				BlueToolsNative.ThrowIfError(mNativeManager);

				int networkCount = NetworkList_GetCount(networkListPtr);
				Network[] networks = new Network[networkCount];

				for (int i = 0; i < networks.Length; i++)
				{
					networks[i] = new Network(NetworkList_Get(networkListPtr,i));
				}

				// Only the list container is destroyed. The network handles taken from it stay in
				// the returned wrappers, which release them in their finalizers.
				NetworkList_Destroy(networkListPtr);

				return networks;
			}
		}

		/// <summary>
		/// Cleans up properly
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
		}

		/// <summary>
		/// Disposes the Manager safely, invalidates all dependent objects (<see cref="Network"/>-instances and its children)
		/// </summary>
		/// <param name="disposing"></param>
		protected virtual void Dispose(bool disposing)
		{
			// The flag is set before the teardown thread starts, so a second Dispose call starts
			// no second thread.
			if (!mIsDisposed)
			{
				mIsDisposed = true;
				// Native teardown runs on its own thread, so Dispose returns before the stack is
				// released. mManager is not cleared, so GetManager keeps returning this instance,
				// and its guarded members then throw.
				Thread thr = new Thread(new ThreadStart(DisposeThread));
				thr.Start();
			}
		}

		private void DisposeThread()
		{
			// The event dispatcher is disposed before the native manager is destroyed.
			mEventDispatcher.Dispose();
			Manager_Destroy(mNativeManager);
		}

		private void AssertNotDisposed()
		{
			if (mIsDisposed)
			{
				throw new Exception(StringDecoder.Decode("TQBhAG4AYQBnAGUAcgAgAGQAaQBzAHAAbwBzAGUAZAAhACAAQwBhAG4AbgBvAHQAIABiAGUAIABjAGEAbABsAGUAZAAgAGEAZgB0AGUAcgAgAE0AYQBuAGEAZwBlAHIALgBEAGkAcwBwAG8AcwBlACgAKQAgAGgAYQBzACAAYgBlAGUAbgAgAGMAYQBsAGwAZQBkAC4A"));
			}
		}

		/// <summary>
		/// Gets whether the manager has been disposed
		/// </summary>
		internal static bool GetIsDisposed()
		{
			// The flag is static, so it reports the state of the single shared instance.
			return mIsDisposed;
		}

		/// <summary>
		/// Sets/Gets the parent property, needs to be called in order for notifications to be sent. Mustn't be called before the <see cref="Form.ctor()"/>
		/// </summary>
		public Control Parent
		{
			get { return mParent; }
			set 
			{
				mParent = value;
				// The dispatcher uses this control to deliver notifications. Until it is set, no
				// notifications reach the application.
				mEventDispatcher.Parent = mParent;
			}
		}

		/// <summary>
		/// A enhanced security policy used for incoming connection for client layer applications. Represented by <see cref="SecurityPolicy"/>. Default is disabled.
		/// </summary>
		public SecurityPolicy SecurityPolicy
		{
			get 
			{
				AssertNotDisposed();
				// The native integer is cast straight to the enum, so an unknown value passes
				// through without a check.
				return (SecurityPolicy)Manager_GetSecurityPolicy(mNativeManager);
			}
			set 
			{
				AssertNotDisposed();
				Manager_SetSecurityPolicy(mNativeManager,(int)value);
			}
		}

		/// <summary>
		/// Enables the use of alternative stack IDs in the manager <see cref="StackID"/> default is normal.
		/// Setting this property may power off all radios. The value is global and is remembered across restart.
		/// </summary>
		public static StackID StackID
		{
			get 
			{
				// StackID is static and works before any Manager exists. The disposal check only
				// applies once an instance has been created.
				if (mManager != null)
				{
					mManager.AssertNotDisposed();
				}
				return (StackID)Manager_GetStackID();
			}
			set 
			{
				if (mManager != null)
				{
					mManager.AssertNotDisposed();
				}
				Manager_SetStackID((int)value);
			} 
		}

		/// <summary>
		/// The version number of BlueTools .NET API
		/// </summary>
		public static Version BlueToolsVersion
		{
			get
			{
				int major=0, minor=0, build=0, revision=0;
				// The native call fills all four parts. The zero initial values only satisfy the
				// compiler.
				Manager_GetBlueToolsVersion(out major, out minor, out build, out revision);
				return new Version(major, minor, build, revision);
			}
		}

		/// <summary>
		/// Enables the ability to power on all radios present in the hardware if they not already are powered on.
		/// </summary>
		public bool AutoPowerOn
		{
			get
			{
				AssertNotDisposed();
				return Manager_GetAutoPowerOn(mNativeManager) != 0;
			}
			set
			{
				AssertNotDisposed();
				// The native side takes an int, so the bool is passed as 1 or 0.
				Manager_SetAutoPowerOn(mNativeManager, value?1:0);
				BlueToolsNative.ThrowIfError(mNativeManager);
			}
		}

		internal EventDispatcher GetEventDispatcher()
		{
			return mEventDispatcher;
		}

		internal static Manager GetInstance()
		{
			return mManager;
		}

		#region Private variables
		private static Manager mManager = null;
		private IntPtr mNativeManager;
		private EventDispatcher mEventDispatcher;
		private Control mParent;
		private static bool mIsDisposed = false;
		#endregion

		private Manager(IntPtr handle)
		{
			// Checked again here, because the constructor can be reached only through GetManager.
			BlueToolsNative.ThrowIfError(handle);
			mNativeManager = handle;
			// All Network instances share this one dispatcher, and each filters events by its own
			// handle.
			mEventDispatcher = new EventDispatcher(Manager_GetEventDispatcher(mNativeManager));
		}

		#region Private static method declarations
		[DllImport("BlueTools.dll")]
		private static extern IntPtr Manager_Create();

		[DllImport("BlueTools.dll")]
		private static extern void Manager_Destroy(IntPtr manager);

		[DllImport("BlueTools.dll")]
		private static extern IntPtr Manager_GetNetworks(IntPtr manager);

		[DllImport("BlueTools.dll")]
		private static extern IntPtr Manager_GetLoadErrorMessage();

		[DllImport("BlueTools.dll")]
		private static extern void NetworkList_Destroy(IntPtr native);

		[DllImport("BlueTools.dll")]
		private static extern int NetworkList_GetCount(IntPtr native);

		[DllImport("BlueTools.dll")]
		private static extern IntPtr NetworkList_Get(IntPtr networkList, int index);

		[DllImport("BlueTools.dll")]
		private static extern IntPtr Manager_GetEventDispatcher(IntPtr manager);

		[DllImport("BlueTools.dll")]
		private static extern void Manager_Dispose(IntPtr manager);

		[DllImport("BlueTools.dll")]
		private static extern int Manager_GetSecurityPolicy(IntPtr manager);

		[DllImport("BlueTools.dll")]
		private static extern void Manager_SetSecurityPolicy(IntPtr manager, int policy);

		[DllImport("BlueTools.dll")]
		private static extern void Manager_SetStackID(int stackID);

		[DllImport("BlueTools.dll")]
		private static extern int Manager_GetStackID();

		[DllImport("BlueTools.dll")]
		private static extern void Manager_GetBlueToolsVersion(out int major, out int minor, out int build, out int revision);

		[DllImport("BlueTools.dll")]
		private static extern int Manager_GetAutoPowerOn(IntPtr manager);

		[DllImport("BlueTools.dll")]
		private static extern void Manager_SetAutoPowerOn(IntPtr manager, int newValue);
		#endregion
	}
}
