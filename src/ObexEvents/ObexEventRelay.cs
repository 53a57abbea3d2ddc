/*
 * Binds an OBEX event handler to preset arguments and forwards them when Raise is called.
 */
using System;
using Privitix.Protocols.Obex;
namespace ObexEvents
{
	internal class ObexEventRelay
	{
		private ObexEventArgs eventArgs = null;

		private ObexEventHandler handler = null;

		public ObexEventRelay(ObexEventHandler obexEvent, ObexEventArgs obexEventArgs)
		{
			eventArgs = obexEventArgs;
			handler = obexEvent;
		}

		/// <summary>
		/// Forwards the stored arguments rather than e. A null handler makes this a no-op.
		/// </summary>
		internal void Raise(object sender, EventArgs e)
		{
			if (handler != null)
			{
				handler(sender, eventArgs);
			}
		}
	}
}
