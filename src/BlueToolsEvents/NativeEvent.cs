using System;
using System.Runtime.InteropServices;
using NativeObjectHandle;
using Privitix.BlueTools;

namespace BlueToolsEvents
{
	internal delegate void EventCallback(NativeEvent e);

	/// <summary>
	/// One event of the native stack: what sent it, its kind, and its argument (a device, a
	/// device list or a session, as the kind says).
	/// </summary>
	internal class NativeEvent
	{
		[DllImport("BlueTools.dll")]
		private static extern IntPtr Event_GetSource(IntPtr nativeEvent);

		[DllImport("BlueTools.dll")]
		private static extern int Event_GetType(IntPtr nativeEvent);

		[DllImport("BlueTools.dll")]
		private static extern IntPtr Event_GetArgument(IntPtr nativeEvent);

		private NativeObjectWrapper nativeEvent;

		internal NativeEvent(IntPtr nativeEvent)
		{
			this.nativeEvent = new NativeObjectWrapper(nativeEvent);
		}

		internal Entity GetSource()
		{
			return new Entity(Event_GetSource(nativeEvent.Handle));
		}

		internal EventType GetEventType()
		{
			return (EventType)Event_GetType(nativeEvent.Handle);
		}

		/// <summary>
		/// A new reference to the argument, for the wrapper that the caller makes of it.
		/// </summary>
		internal IntPtr GetNativeArgument()
		{
			return Event_GetArgument(nativeEvent.Handle);
		}
	}
}
