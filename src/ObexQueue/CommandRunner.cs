using System.IO;
using System.Threading;
using ObexTransfers;
using Privitix.Protocols.Obex.FTPClient;

namespace ObexQueue
{
	/// <summary>
	/// Runs the <see cref="FileBrowser"/> operation of a command: on the caller's thread when the
	/// caller blocks, else on a worker that calls back when done. Keeps the OBEX stream that
	/// Connect handed in for the commands after it.
	/// </summary>
	internal class CommandRunner
	{
		private FileBrowser browser;
		private Stream stream;
		private CompletionCallback finished;

		internal CommandRunner(FileBrowser browser, Stream stream, RequestScheduler scheduler, CompletionCallback finished)
		{
			this.browser = browser;
			this.stream = stream;
			this.finished = finished;
		}

		internal void Start(QueuedCommand command)
		{
			if (command.Blocking)
			{
				Run(command);
				return;
			}
			ThreadPool.QueueUserWorkItem(delegate
			{
				try
				{
					Run(command);
				}
				finally
				{
					finished();
				}
			});
		}

		private void Run(QueuedCommand command)
		{
			bool blockCalling = command.Blocking;
			object[] args = command.Args;
			switch (command.Type)
			{
				case MessageType.Connect:
					stream = (Stream)args[0];
					browser.ConnectInternal(stream, blockCalling);
					break;
				case MessageType.Disconnect:
					browser.DisconnectInternal(blockCalling, stream);
					break;
				case MessageType.PutFinal:
					browser.DeleteInternal((string)args[0], blockCalling, stream);
					break;
				case MessageType.SetPath:
					browser.SetPathInternal((string)args[0], blockCalling, stream);
					break;
				case MessageType.CreateDirectory:
					browser.CreateDirectoryInternal((string)args[0], blockCalling, stream);
					break;
				case MessageType.GetFinal:
					browser.GetPathInternal(blockCalling, stream);
					break;
				case MessageType.Put:
					browser.PutFileInternal((Stream)args[0], (string)args[1], blockCalling, stream);
					break;
				case MessageType.GetFile:
					browser.GetFileInternal((Stream)args[0], (string)args[1], blockCalling, stream);
					break;
			}
		}
	}
}
