using System;

namespace Privitix.BlueTools
{
	/// <summary>
	/// Handler of the stack's events; the arguments are a <see cref="DiscoveryEventArgs"/>,
	/// an <see cref="ErrorEventArgs"/> or a <see cref="SessionEventArgs"/>.
	/// </summary>
	public delegate void BlueToolsEventHandler(object sender, EventArgs e);

	/// <summary>
	/// Arguments of the discovery events: the device found or lost, or all the devices found.
	/// </summary>
	public class DiscoveryEventArgs : EventArgs
	{
		private EventType eventType;
		private RemoteDevice device;
		private Device[] devices;

		public DiscoveryEventArgs(EventType eventType, RemoteDevice device)
		{
			this.eventType = eventType;
			this.device = device;
		}

		public DiscoveryEventArgs(EventType eventType, Device[] devices)
		{
			this.eventType = eventType;
			this.devices = devices;
		}

		public EventType EventType
		{
			get { return eventType; }
		}

		public RemoteDevice Device
		{
			get { return device; }
		}

		/// <summary>
		/// The devices found by a completed discovery.
		/// </summary>
		public Device[] Devices
		{
			get { return devices; }
		}
	}

	/// <summary>
	/// Arguments of the <see cref="Network.Error"/> event.
	/// </summary>
	public class ErrorEventArgs : EventArgs
	{
		private ErrorCode errorCode;
		private string message;

		public ErrorEventArgs(ErrorCode errorCode, string message)
		{
			this.errorCode = errorCode;
			this.message = message;
		}

		public ErrorCode ErrorCode
		{
			get { return errorCode; }
		}

		public string Message
		{
			get { return message; }
		}
	}

	/// <summary>
	/// Arguments of the <see cref="LocalService.SessionConnected"/> event.
	/// </summary>
	public class SessionEventArgs : EventArgs
	{
		private Session session;

		public SessionEventArgs(Session session)
		{
			this.session = session;
		}

		public Session Session
		{
			get { return session; }
		}
	}
}
