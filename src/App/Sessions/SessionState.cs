using ObexTransfers;

namespace App.Sessions
{
	/// <summary>
	/// One command for the <see cref="ObexQueue.RequestScheduler"/>: which operation, its
	/// arguments, and whether the caller blocks until it is done.
	/// </summary>
	internal class SessionState
	{
		internal MessageType Settings;
		internal object[] Extras;
		internal bool IsEnabled;
	}
}
