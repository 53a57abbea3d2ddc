/*
 * Runs an ObexService over its own temporary folder on one channel of the test stack and lets
 * tests reach it through a local TCP port. The constructor attaches a handler to each service
 * event; each handler records a short text entry in a shared list, then acts on the folder with
 * ordinary file and directory calls resolved against the session's current folder. Tests drive the
 * server through Connect and check what it did with Saw. Setting ConnectAnswer or PutAnswer
 * changes what later connect or put requests get back. Dispose closes every connection that
 * Connect handed out before it stops the service and deletes the folder tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using Privitix.Protocols.Obex;
using Privitix.Protocols.Obex.OBEXService;

namespace Privitix.Tests
{
	/// <summary>
	/// An ObexService on a channel of the test stack, whose handlers serve a folder of its own as
	/// an application's do, and note each request.
	/// </summary>
	sealed class FolderServer : IDisposable
	{
		/// <summary>
		/// A new GUID in its 32-digit form gives each instance its own folder, so servers on
		/// different channels do not share files.
		/// </summary>
		internal readonly string Root = Path.Combine(Path.GetTempPath(), "privitix-obex-" + Guid.NewGuid().ToString("N"));
		internal readonly ObexService Service;
		internal readonly int Port;
		/// <summary>
		/// Connecting hands this value back, so a test sets it before its client connects.
		/// </summary>
		internal Response ConnectAnswer = Response.SUCCESS;
		internal Response PutAnswer = Response.SUCCESS;
		/// <summary>
		/// Entries such as "put a.txt 3" or "error StreamError", in the order the handlers noted
		/// them.
		/// </summary>
		readonly List<string> requests = new List<string>();
		/// <summary>
		/// Kept only so that Dispose can close them.
		/// </summary>
		readonly List<TcpClient> clients = new List<TcpClient>();

		internal FolderServer(int channel)
		{
			Directory.CreateDirectory(Root);
			Privitix.BlueTools.Server host = TestStack.Network.Server;
			// The service's root is an ObexFolder with an empty name over Root.
			Service = new ObexService(new ObexFolder("", Root), ObexServiceType.ObexFTP);
			Service.Connecting += delegate { Note("connect"); return ConnectAnswer; };
			Service.Disconnecting += delegate { Note("disconnect"); return Response.SUCCESS; };
			Service.Authorizing += delegate { Note("abort"); return Response.SUCCESS; };
			Service.ErrorOccurred += delegate (ObexSession s, object sender, ObexException e) { Note("error " + e.ErrorCode); return Response.SUCCESS; };
			Service.PutRequested += Put;
			Service.GetRequested += Get;
			Service.SetPathRequested += SetPath;
			Service.CreateFolderRequested += CreateFolder;
			Service.ItemRequested += Delete;
			Service.ListRequested += List;
			Service.Start(host, channel);
			Port = TestStack.PortBase + channel;
		}

		internal NetworkStream Connect()
		{
			TcpClient client = new TcpClient("127.0.0.1", Port);
			clients.Add(client);
			return client.GetStream();
		}

		public void Dispose()
		{
			// Connections are closed before Stop, and the folder is deleted last and recursively,
			// together with whatever the tests left in it.
			clients.ForEach(c => c.Close());
			Service.Stop();
			Directory.Delete(Root, true);
		}

		internal void Note(string request)
		{
			// Handlers add to this list and Saw reads it, possibly from different threads, so both
			// take the same lock.
			lock (requests)
			{
				requests.Add(request);
			}
		}

		internal bool Saw(string request)
		{
			// Polls through TestStack.WaitFor instead of checking once, because a handler may run
			// after the client already has its answer or after a connection drops.
			return TestStack.WaitFor(delegate { lock (requests) { return requests.Contains(request); } });
		}

		static string Here(ObexSession session, string name)
		{
			// Names go straight onto the current folder's path, so "a.txt" in folder sub becomes
			// Root/sub/a.txt.
			return Path.Combine(session.CurrentFolder.Path, name);
		}

		/// <summary>
		/// Copies the incoming stream into a new file in 4 KiB reads until Read returns 0, then
		/// checks data.Abort. An aborted upload loses its partial file and is noted as dropped; a
		/// finished one is noted as stored. Either way the return value is PutAnswer.
		/// </summary>
		Response Put(ObexSession session, ObexFile file, ObexStream data)
		{
			Note("put " + file.Name + " " + file.Size);
			using (FileStream output = File.Create(Here(session, file.Name)))
			{
				byte[] buffer = new byte[4096];
				for (int read; (read = data.Read(buffer, 0, buffer.Length)) > 0; )
				{
					output.Write(buffer, 0, read);
				}
			}
			if (data.Abort)
			{
				File.Delete(Here(session, file.Name));
			}
			Note((data.Abort ? "dropped " : "stored ") + file.Name);
			return PutAnswer;
		}

		/// <summary>
		/// Answers NOT_FOUND for a name missing from the current folder. Otherwise it sets
		/// file.Size to the byte count, writes the whole file and closes the stream.
		/// </summary>
		Response Get(ObexSession session, ObexFile file, ObexStream data)
		{
			Note("get " + file.Name);
			if (!File.Exists(Here(session, file.Name)))
			{
				return Response.NOT_FOUND;
			}
			byte[] content = File.ReadAllBytes(Here(session, file.Name));
			file.Size = content.Length;
			data.Write(content, 0, content.Length);
			data.CloseStream();
			return Response.SUCCESS;
		}

		Response SetPath(ObexSession session, ObexFolder folder)
		{
			Note("cd " + folder.Name);
			// The root, a folder with an empty path, or the parent recorded in the current folder
			// is taken as it is, and an empty path maps to ObexService.RootFolder. For example,
			// after cd sub, a request for sub's ParrentFolder goes back to the folder that sub was
			// entered from.
			if (folder == ObexService.RootFolder || folder.Path == "" || folder == session.CurrentFolder.ParrentFolder)
			{
				session.CurrentFolder = folder.Path == "" ? ObexService.RootFolder : folder;
				return Response.SUCCESS;
			}
			// Any other name must be an existing subdirectory of the current folder.
			if (!Directory.Exists(Here(session, folder.Name)))
			{
				return Response.NOT_FOUND;
			}
			ObexFolder current = new ObexFolder(folder.Name, Here(session, folder.Name));
			// Linking the parent is what lets the ParrentFolder check above recognise a later move
			// back up.
			current.ParrentFolder = session.CurrentFolder;
			session.CurrentFolder = current;
			return Response.SUCCESS;
		}

		/// <summary>
		/// Creates the directory, which raises no error if it already exists, and also makes it the
		/// session's current folder, linked to its parent as SetPath does.
		/// </summary>
		Response CreateFolder(ObexSession session, ObexFolder folder)
		{
			Note("mkdir " + folder.Name);
			Directory.CreateDirectory(Here(session, folder.Name));
			ObexFolder created = new ObexFolder(folder.Name, Here(session, folder.Name));
			created.ParrentFolder = session.CurrentFolder;
			session.CurrentFolder = created;
			return Response.SUCCESS;
		}

		/// <summary>
		/// A file is removed outright, and a directory only when it is empty, otherwise the answer
		/// is DENIED. A name that is neither a file nor a directory answers NOT_FOUND.
		/// </summary>
		Response Delete(ObexSession session, ObexFolderItem item)
		{
			Note("delete " + item.Name);
			string path = Here(session, item.Name);
			if (File.Exists(path))
			{
				File.Delete(path);
			}
			else if (!Directory.Exists(path))
			{
				return Response.NOT_FOUND;
			}
			else if (Directory.GetFileSystemEntries(path).Length > 0)
			{
				return Response.DENIED;
			}
			else
			{
				Directory.Delete(path);
			}
			return Response.SUCCESS;
		}

		/// <summary>
		/// Adds subfolders before files, each named by the last part of its path, with file sizes
		/// taken from FileInfo; this matches the order in the folder listing that the server test
		/// expects.
		/// </summary>
		Response List(ObexSession session, ObexFolderContent content)
		{
			Note("list");
			foreach (string folder in Directory.GetDirectories(session.CurrentFolder.Path))
			{
				content.Add(new ObexFolder(Path.GetFileName(folder), folder));
			}
			foreach (string path in Directory.GetFiles(session.CurrentFolder.Path))
			{
				ObexFile file = new ObexFile(Path.GetFileName(path), path);
				file.Size = new FileInfo(path).Length;
				content.Add(file);
			}
			return Response.SUCCESS;
		}
	}
}
