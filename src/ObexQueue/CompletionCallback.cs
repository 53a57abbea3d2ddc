namespace ObexQueue
{
	/// <summary>
	/// Called when a command that ran on a worker has finished.
	/// </summary>
	internal delegate void CompletionCallback();
}
