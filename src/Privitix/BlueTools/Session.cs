/*
 * Wraps a native session handle from BlueTools.dll and exposes its local service, local host,
 * remote device and data stream as managed objects. Each native call is followed by an error check
 * on the handle, which throws on failure. The local service and host wrappers are created once and
 * cached, while the remote device and stream wrappers are rebuilt on every access. The finalizer
 * destroys the native session.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using BlueToolsInterop;
namespace Privitix.BlueTools
{
	public class Session
	{
		private LocalService localService;

		private Server localHost;

		private IntPtr handle = default(IntPtr);

		[DllImport("BlueTools.dll")]
		private extern static void Session_Destroy(IntPtr session);

		[DllImport("BlueTools.dll")]
		private extern static IntPtr Session_GetLocalService(IntPtr session);

		[DllImport("BlueTools.dll")]
		private extern static IntPtr Session_GetLocalHost(IntPtr session);

		[DllImport("BlueTools.dll")]
		private extern static IntPtr Session_GetRemoteDevice(IntPtr session);

		[DllImport("BlueTools.dll")]
		private extern static IntPtr Session_GetProvider(IntPtr session);

		[DllImport("BlueTools.dll")]
		private extern static void Session_Close(IntPtr session);

		[DllImport("BlueTools.dll")]
		private extern static bool Session_Equals(IntPtr session, IntPtr other);

		internal Session(IntPtr nativeSession)
		{
			// The handle is checked before it is stored, so a failed native creation throws
			// instead of producing a Session.
			BlueToolsNative.ThrowIfError(nativeSession);
			handle = nativeSession;
		}

		~Session()
		{
			// Runs even after Close, so destroying the session is kept separate from closing it.
			Session_Destroy(handle);
		}

		public void Close()
		{
			Session_Close(handle);
			BlueToolsNative.ThrowIfError(handle);
		}

		public LocalService LocalService
		{
			get
			{
				if (localService == null)
				{
					// Double-checked locking means only the first caller queries the native side;
					// later reads skip the lock.
					lock (this)
					{
						if (localService == null)
						{
							LocalService service = new LocalService(Session_GetLocalService(handle));
							BlueToolsNative.ThrowIfError(handle);
							localService = service;
						}
					}
				}
				return localService;
			}
		}

		public Server LocalHost
		{
			get
			{
				if (localHost == null)
				{
					lock (this)
					{
						if (localHost == null)
						{
							Server host = new Server(Session_GetLocalHost(handle));
							BlueToolsNative.ThrowIfError(handle);
							localHost = host;
						}
					}
				}
				return localHost;
			}
		}

		public RemoteDevice RemoteDevice
		{
			get
			{
				// Not cached, so each read calls into the native library and returns a new
				// wrapper.
				RemoteDevice result = new RemoteDevice(Session_GetRemoteDevice(handle));
				BlueToolsNative.ThrowIfError(handle);
				return result;
			}
		}

		public Stream Stream
		{
			get
			{
				ServiceStream result = new ServiceStream(Session_GetProvider(handle));
				BlueToolsNative.ThrowIfError(handle);
				return result;
			}
		}

		public override bool Equals(object obj)
		{
			// The types must match exactly, so a subclass instance never equals a base Session.
			if (obj != null && obj.GetType() == GetType())
			{
				return Session_Equals(handle, ((Session)obj).NativeHandle());
			}
			return false;
		}

		public override int GetHashCode()
		{
			// Reading RemoteDevice here makes a native call on every hash.
			return RemoteDevice.Address.GetHashCode() ^ LocalService.GetHashCode();
		}

		public override string ToString()
		{
			// Joins the local service name and the remote device name with a decoded separator.
			return LocalService.Name + StringDecoder.Decode("OgA=") + RemoteDevice.Name;
		}

		internal IntPtr NativeHandle()
		{
			return handle;
		}
	}
}
