using ObexTransfers;

namespace ObexQueue
{
	/// <summary>
	/// One command for the <see cref="ObexQueue.RequestScheduler"/>: which operation, its
	/// arguments, and whether the caller blocks until it is done.
	/// </summary>
	internal class QueuedCommand
	{
		internal MessageType Type;
		internal object[] Args;
		internal bool Blocking;
	}
}
