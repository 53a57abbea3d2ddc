using System;
using System.Collections;
using App.Sessions;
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

		private h.CommandRunner runner = null;

		private System.IO.Stream stream = null;

		public RequestScheduler(Privitix.Protocols.Obex.FTPClient.FileBrowser filebrowser)
		{
			queue = new Queue();
			runner = new h.CommandRunner(filebrowser, stream, this, new uYXvDEHkctQ1vO0gWn.CompletionCallback(FileBrowserThreadFinished));
		}

		internal bool GetPaused()
		{
			lock (pausedLock)
			{
				return paused;
			}
		}

		internal void SetPaused(bool aVal)
		{
			lock (queue.SyncRoot)
			{
				lock (pausedLock)
				{
					paused = aVal;
				}
				if (!aVal && !GetBusy())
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

		public void Submit(MessageType pCommand, object[] args, bool push)
		{
			SessionState state = new SessionState();
			state.Settings = pCommand;
			state.Extras = args;
			state.IsEnabled = push;
			lock (queue.SyncRoot)
			{
				if (!state.IsEnabled)
				{
					if (!GetBusy())
					{
						lock (busyLock)
						{
							busy = true;
						}
						runner.T5X4N0hTY(state);
						return;
					}
					queue.Enqueue(state);
					return;
				}
				if (GetBusy())
				{
					throw new ObexException(ErrorCode.OperationsPending, StringDecoder.Decode(""));
				}
				try
				{
					runner.T5X4N0hTY(state);
				}
				catch (ObjectDisposedException)
				{
					throw;
				}
				catch (ObexTimeoutException)
				{
					throw;
				}
				catch (ObexException)
				{
					throw;
				}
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
			SessionState state = null;
			lock (queue.SyncRoot)
			{
				if (queue.Count > 0)
				{
					lock (busyLock)
					{
						busy = true;
					}
					state = (SessionState)queue.Dequeue();
				}
			}
			if (state != null)
			{
				runner.T5X4N0hTY(state);
			}
		}
	}
}
