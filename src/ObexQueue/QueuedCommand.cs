using ObexTransfers;

namespace ObexQueue
{
	/// <summary>
	/// One command for the <see cref="RequestScheduler"/>: which operation, its arguments, and
	/// whether the caller blocks until it is done. The operation is named by the opcode that
	/// starts it (PutFinal for a delete, GetFinal for a listing), or by a queue-only command.
	/// </summary>
	internal class QueuedCommand
	{
		internal MessageType Type;
		internal object[] Args;
		internal bool Blocking;
	}
}
