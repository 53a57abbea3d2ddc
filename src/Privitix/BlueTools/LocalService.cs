using System;
using System.Runtime.InteropServices;
using BlueToolsEvents;
using BlueToolsInterop;
using Privitix.BlueTools.SDP;

namespace Privitix.BlueTools
{
	/// <summary>
	/// A service of the local host, which <see cref="Server.Advertise(Service)"/> offers to remote devices.
	/// </summary>
	public class LocalService : Service
	{
		/// <summary>
		/// This event occurs when a remote device connects to this advertised service; the
		/// <see cref="SessionEventArgs.Session"/> is the connection.
		/// </summary>
		public event BlueToolsEventHandler SessionConnected;

		[DllImport("BlueTools.dll", CharSet = CharSet.Unicode)]
		private static extern IntPtr LocalService_Create(IntPtr serviceClassID, string name);

		[DllImport("BlueTools.dll")]
		private static extern IntPtr LocalService_GetServiceClassIDList(IntPtr service);

		internal LocalService(IntPtr nativeService) : base(nativeService)
		{
			Manager.GetInstance().GetEventDispatcher().OnEvent += new EventCallback(ui_OnEvent);
		}

		/// <summary>
		/// Makes a service of the given type and name, to be advertised by the local <see cref="Server"/>.
		/// Needs the <see cref="Manager"/>, like <see cref="Network"/>.
		/// </summary>
		public LocalService(ServiceType serviceType, string name) : this(LocalService_Create(serviceType.NativeDataElement, name))
		{
			BlueToolsNative.ThrowIfError(GetNativeHandle());
		}

		/// <summary>
		/// The service name of the record, in the neutral language.
		/// </summary>
		public string Name
		{
			get
			{
				return (string)ServiceRecord[LanguageBase.Neutral.AttributeBase];
			}
		}

		/// <summary>
		/// The service classes this service belongs to; changes are made in the service record.
		/// </summary>
		public ServiceClassIDList ServiceClassIDList
		{
			get
			{
				IntPtr list = LocalService_GetServiceClassIDList(GetNativeHandle());
				BlueToolsNative.ThrowIfError(GetNativeHandle());
				return new ServiceClassIDList(new DataElementList(list));
			}
		}

		void ui_OnEvent(NativeEvent e)
		{
			if (e.GetSource().GetNativeHandle() != GetNativeHandle()) return;
			if (e.GetEventType() == EventType.SessionConnected)
			{
				OnSessionConnected(new Session(e.GetNativeArgument()));
			}
		}

		private void OnSessionConnected(Session session)
		{
			if (SessionConnected != null)
			{
				SessionConnected(this, new SessionEventArgs(session));
			}
		}
	}

	/// <summary>
	/// A service of a remote device.
	/// </summary>
	public class RemoteService : Service
	{
		internal RemoteService(IntPtr nativeService) : base(nativeService)
		{
		}
	}
}
