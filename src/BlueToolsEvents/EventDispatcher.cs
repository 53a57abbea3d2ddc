using System;
using System.Threading;
using System.Windows.Forms;
using BlueToolsEventSink;

namespace BlueToolsEvents
{
	/// <summary>
	/// Takes the stack's events from the native event sink on a thread of its own and hands each
	/// one to <see cref="OnEvent"/> on the <see cref="Parent"/>'s thread. Without a Parent the
	/// sink takes no events, so none reach the application.
	/// </summary>
	internal class EventDispatcher : IDisposable
	{
		internal event EventCallback OnEvent;

		private NativeEventSink sink;
		private Control parent;
		private volatile bool running = true;

		internal EventDispatcher(IntPtr nativeEventSink)
		{
			sink = new NativeEventSink(nativeEventSink);
			Thread thread = new Thread(new ThreadStart(Run));
			thread.IsBackground = true;
			thread.Start();
		}

		internal Control Parent
		{
			get { return parent; }
			set
			{
				parent = value;
				sink.IsConsumeable = value != null;
			}
		}

		private void Run()
		{
			while (running && sink.WaitForEvent())
			{
				NativeEvent e = sink.ConsumeEvent();
				Control target = parent;
				if (e != null && target != null && OnEvent != null)
				{
					try
					{
						target.Invoke(OnEvent, new object[] { e });
					}
					catch (InvalidOperationException)
					{
						// The Parent has no window handle yet, or is gone: the event is dropped.
					}
				}
			}
		}

		/// <summary>
		/// Stops the thread; the sink is released when collected.
		/// </summary>
		public void Dispose()
		{
			running = false;
			sink.ReleaseEvent();
		}
	}
}
