/*
 * Runs OBEX commands for one file browser one at a time. Submit either starts a command on the
 * runner or queues it. The runner's completion callback clears the busy flag and, unless paused,
 * starts the next queued command. Where locks nest, the queue lock is taken first and the busy or
 * paused lock second.
 */
using System.Collections;
using Privitix.Protocols.Obex;
using ObexTransfers;
namespace ObexQueue
{
	internal class RequestScheduler
	{
		private bool busy = false;

		private object busyLock = new object();

		private object pausedLock = new object();

		private Queue queue = null;

		private bool paused = false;

		private CommandRunner runner = null;

		private System.IO.Stream stream = null;

		public RequestScheduler(Privitix.Protocols.Obex.FTPClient.FileBrowser filebrowser)
		{
			queue = new Queue();
			runner = new CommandRunner(filebrowser, stream, this, new CompletionCallback(FileBrowserThreadFinished));
		}

		internal bool GetPaused()
		{
			lock (pausedLock)
			{
				return paused;
			}
		}

		internal void SetPaused(bool value)
		{
			lock (queue.SyncRoot)
			{
				lock (pausedLock)
				{
					paused = value;
				}
				// Resuming while idle starts the queue here, because no completion callback is
				// pending that would start the waiting commands.
				if (!value && !GetBusy())
				{
					RunNextAction();
				}
			}
		}

		public bool GetBusy()
		{
			lock (busyLock)
			{
				return busy;
			}
		}

		public void Submit(MessageType type, object[] args, bool blockCalling)
		{
			QueuedCommand command = new QueuedCommand();
			command.Type = type;
			command.Args = args;
			command.Blocking = blockCalling;
			lock (queue.SyncRoot)
			{
				// A non-blocking command starts at once when idle, with busy set first. Otherwise
				// it waits in the queue for the completion callback.
				if (!command.Blocking)
				{
					if (!GetBusy())
					{
						lock (busyLock)
						{
							busy = true;
						}
						runner.Start(command);
						return;
					}
					queue.Enqueue(command);
					return;
				}
				// A blocking command is never queued. It fails with OperationsPending while other
				// work runs; otherwise it starts directly without setting busy.
				if (GetBusy())
				{
					throw new ObexException(ErrorCode.OperationsPending, StringDecoder.Decode(""));
				}
				runner.Start(command);
			}
		}

		private void FileBrowserThreadFinished()
		{
			lock (queue.SyncRoot)
			{
				lock (busyLock)
				{
					busy = false;
				}
				if (!GetPaused())
				{
					RunNextAction();
				}
			}
		}

		private void RunNextAction()
		{
			QueuedCommand command = null;
			lock (queue.SyncRoot)
			{
				if (queue.Count > 0)
				{
					lock (busyLock)
					{
						busy = true;
					}
					command = (QueuedCommand)queue.Dequeue();
				}
			}
			if (command != null)
			{
				runner.Start(command);
			}
		}
	}
}
