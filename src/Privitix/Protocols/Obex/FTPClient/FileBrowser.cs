using System;
using System.Text;
using System.IO;
using System.Xml;
using Privitix.Protocols.Obex;
using ObexQueue;
using ObexPacketCodec;
using ObexEvents;
using ObexTransfers;
using ObexHeaderId = ObexHeaders.ObexHeaderId;
using ObexPacketReader = ObexStreams.ObexPacketReader;
using BigEndianBinaryWriter = BigEndianIO.BigEndianBinaryWriter;

namespace Privitix.Protocols.Obex.FTPClient {
	public class FileBrowser {
		private FileFolderList items = new FileFolderList();
		private System.Windows.Forms.Control parent = null;
		private ushort maxPacketLength = 255;
		private int timeout = -1;
		private bool connected = false;
		private byte[] connectionId = null;
		private ErrorCode lastErrorCode = ErrorCode.NoError;
		private bool interrupt = false;

		private object threadlock = new object();
		private object mlenlock = new object();
		private object conlock = new object();
		private object intloc = new object();
		private object parentlock = new object();
		private object timeoutlock = new object();
		private object errlock = new object();
		internal RequestScheduler scheduler = null;

		public FileBrowser() {
			scheduler = new RequestScheduler(this);
		}

		#region --------- PUBLIC EVENTS ---------

		/// <summary>
		/// Event raised when connect operation is starting. 
		/// </summary>
		public event ObexEventHandler ConnectBegin;

		/// <summary>
		/// Event raised when connect operation is finished.
		/// </summary>
		public event ObexEventHandler ConnectEnd;

		/// <summary>
		/// Event raised when disconnecting operation is starting.
		/// </summary>
		public event ObexEventHandler DisconnectBegin;

		/// <summary>
		/// Event raised when disconnect operation is finished.
		/// </summary>
		public event ObexEventHandler DisconnectEnd;


		/// <summary>
		/// Event raised when the peer device is to change directory.
		/// </summary>
		public event ObexEventHandler SetPathBegin;

		/// <summary>
		/// Event raised when the change directory operation is finished.
		/// </summary>
		public event ObexEventHandler SetPathEnd;

		/// <summary>
		/// Event raised when the peer device is retrieving information about the current directory.
		/// </summary>
		public event ObexEventHandler GetPathBegin;
		
		/// <summary>
		/// Event raised when the get current path operation is finished.
		/// </summary>
		public event ObexEventHandler GetPathEnd;

		/// <summary>
		/// Event raised when the peer device is to create a new directory.
		/// </summary>
		public event ObexEventHandler CreateDirectoryStart;

		/// <summary>
		/// Event raised when we have begun to create a folder on the peer device.
		/// </summary>
		/// <remarks>
		/// Even though the creation of a folder was denied this event is raised</remarks>
		public event ObexEventHandler CreateDirectoryEnd;


		/// <summary>
		/// Event raised when we deleting a file/folder from the peer device.
		/// </summary>
		public event ObexEventHandler DeleteBegin;

		/// <summary>
		/// Event raised when we delete a file/folder on the peer device. Even though this may not be the case, due to that the
		/// appl. specific data in the confirmation was wrong, it is raised.
		/// </summary>
		public event ObexEventHandler DeleteEnd; 

		/// <summary>
		/// Event raised when we are starting to send a file to the peer device.
		/// </summary>
		public event ObexEventHandler PutFileBegin;

		/// <summary>
		/// Event raised when the send file operation is finished. Sending a file is considered finished when all data has been sent.
		/// It is also finished when it is cancelled by either this side or the other side of the connection.
		/// </summary>
		public event ObexEventHandler PutFileEnd;
		
		/// <summary>
		/// Event raised when the sending of a file has progressed.
		/// </summary>
		public event ObexEventHandler PutFileProgress;
		
		/// <summary>
		/// Event raised when the peer device is going to send parts of a file.
		/// </summary>
		public event ObexEventHandler GetFileBegin;

		/// <summary>
		/// Event raised when the file has been sent. Or when it is canceled.
		/// </summary>
		public event ObexEventHandler GetFileEnd; 

		/// <summary>
		/// Event raised when progress has been made when getting a file.
		/// </summary>
		public event ObexEventHandler GetFileProgress;

		/// <summary>
		/// Event raised when an error has occurred.
		/// </summary>
		public event ObexEventHandler Error;

		#endregion

		#region --------- PUBLIC PROPERTIES ---------

		/// <summary>
		/// Get/Sets the control to use when cross threading.
		/// </summary>
		public System.Windows.Forms.Control Parent {
			get { lock(parentlock) { return parent; } }
			set { lock(parentlock) { parent = value; } }
		}

		/// <summary>
		/// Gets/Sets the timeout of the connection.
		/// </summary>
		public int Timeout {
			get { lock(timeoutlock) { return timeout; } } 
			set { lock(timeoutlock) { timeout = value; } }
		}		

		/// <summary>
		/// Gets a value indicatiang if the FileBrowser is doing any operation.
		/// </summary>
		public bool Busy {
			get { lock(this.scheduler) { return scheduler.GetBusy(); } }
		}

		/// <summary>
		/// Gets a value indicating if the FileBrowser is connected to the remote OBEX server.
		/// </summary>
		public bool Connected {
			get { lock(conlock) {return connected; } }
			private set { lock(conlock) { connected = value; } }
		}

		/// <summary>
		/// Gets the files / folders.
		/// </summary>
		public FileFolderList Items {
			get { return items; }
		}

		/// <summary>
		/// Gets/Sets the obex error code that occured prior to when the last event was raised.
		/// </summary>
		private ErrorCode LastErrorCode {
			get { lock(errlock) { return lastErrorCode; } }
			set { lock(errlock) { lastErrorCode = value; } }
		}

		/// <summary>
		/// Gets/Sets the flag indicating whether to interrupt the current file transfer.
		/// </summary>
		private bool Interrupt {
			get { lock(intloc) { return interrupt; } }
			set { lock(intloc) { interrupt = value; } }
		}

		/// <summary>
		/// Gets the maximum allowed size of an OBEX packet.
		/// </summary>
		internal ushort GetMaxPacketLength() {
			return maxPacketLength;
		}

		/// <summary>
		/// Sets the maximum allowed size of an OBEX packet.
		/// </summary>
		internal void SetMaxPacketLength(ushort value) {
			maxPacketLength = value;
		}

		#endregion

		#region --------- CONNECTION METHODS ---------

		/// <summary>
		/// Connects to the remote OBEX server.
		/// </summary>
		/// <param name="obexStream">Stream which is connected to the obex server.</param>
		public void Connect(System.IO.Stream obexStream) {
			this.scheduler.Submit(MessageType.Connect, new object[] {obexStream}, true);			
		}
       
		/// <summary>
		/// Disconnects from the remote OBEX server.
		/// </summary>
		public void Disconnect() {			
			this.scheduler.Submit(MessageType.Disconnect, new object[] {}, true);			
		}

		#endregion

		#region --------- BROWSE METHODS -------

		/// <summary>
		/// Delete the specified file/folder from the remote OBEX device.
		/// </summary>
		/// <exception cref="Privitix.Protocols.Obex.ObexException">If there has been an OBEX error and the obex operation
		/// could not complete successfully or if a operation is already in progress.</exception>
		/// <param name="filename">Name of the file/directory to be deleted on the remote OBEX device.</param>		
		public void Delete(string filename) {
			this.scheduler.Submit(MessageType.PutFinal, new object[] {filename}, true);			
		}

		/// <summary>
		/// Changes the directory on the peer device.
		/// </summary>		
		/// <remarks>The path ".." changes to the parent directory.
		/// <p>If this method does not throw an exception then this method was complete
		/// successfully.</p></remarks>
		/// <param name="path">The directoryname to set to current directory.</param>
		/// <exception cref="Privitix.Protocols.Obex.ObexException">If there has been an OBEX error and the obex operation
		/// could not complete successfully or if a operation is already in progress.</exception>
		public void SetPath(string path) {
			this.scheduler.Submit(MessageType.SetPath, new object[] {path}, true);		
		}

		/// <summary>
		/// Creates a new directory.
		/// </summary>		
		/// <remarks>When this method returns, no exception is throwned, the obex operation
		/// was complete successfully and a new directory is created.</remarks>
		/// <param name="path">Name of the directory to create</param>
		/// <exception cref="Privitix.Protocols.Obex.ObexException">If there has been an OBEX error and the obex operation
		/// could not complete successfully or if a operation is already in progress.</exception>
		public void CreateDirectory(string path) {
			this.scheduler.Submit(MessageType.CreateDirectory, new object[] {path}, true);	
		}

		/// <summary>
		/// Retrives file/folder information about the current directory. Use this method
		/// to retrieve a list of the files/folders in the current directory.			
		/// </summary>
		/// <remarks>
		/// When this method returns, no exception is throwned, the obex operation was
		/// complete successfully and the list of FileFolders is retrieved.</remarks>
		/// <exception cref="Privitix.Protocols.Obex.ObexException">If there has been an OBEX error and the obex operation
		/// could not complete successfully or if a operation is already in progress.</exception>
		public void GetPath() {
			this.scheduler.Submit(MessageType.GetFinal, new object[] {}, true);	
		}

		#endregion

		#region -------- COPY METHODS --------
		
		/// <summary>
		/// Copies a file to the remote OBEX server.
		/// </summary>
		/// <remarks>When this method returns, no exception is throwned, the obex operation
		/// was complete successfully and the file has been copied to the remote OBEX device.</remarks>
		/// <param name="input">The file to send</param>
		/// <param name="remotename">The name the file will have when it is stored on the
		/// remote OBEX device.</param>
		/// <exception cref="System.ArgumentNullException">If the input stream is null.</exception>
		/// <exception cref="Privitix.Protocols.Obex.ObexException">If there has been an OBEX error and the obex operation
		/// could not complete successfully or if a operation is already in progress.</exception>
		public void PutFile(System.IO.Stream input, string remotename) {			
			this.scheduler.Submit(MessageType.Put, new object[] {input, remotename}, true);		
		}

		/// <summary>
		/// Gets the specified file from the remote OBEX device.
		/// </summary>
		/// <remarks>When this method returns, no exception is throwned, the obex operation
		/// was complete successfully and the file has been copied from remote OBEX device.</remarks>
		/// <param name="output">The stream to copy the remote OBEX file to</param>
		/// <param name="remotename">The handle of the file to retrieve from the remote device</param>
		/// <exception cref="System.ArgumentNullException">If the output stream is null.</exception>
		/// <exception cref="Privitix.Protocols.Obex.ObexException">If there has been an OBEX error and the obex operation
		/// could not complete successfully or if a operation is already in progress.</exception>
		public void GetFile(System.IO.Stream output, string remotename) {			
			this.scheduler.Submit(MessageType.GetFile, new object[] { output, remotename }, true);		
		}

		/// <summary>
		/// Aborts a get or put operation.
		/// </summary>		
		public void Abort() {
			Interrupt = true;
		}
		#endregion // COPY METHODS

		#region -------- ASYNCHRONOUS METHODS -------

		/// <summary>
		/// Connects to an OBEX server asynchronously.
		/// </summary>
		/// <param name="obexstream">Stream which is connected to the obex server.</param>
		public void ConnectAsync(System.IO.Stream obexstream) {
			this.scheduler.Submit(MessageType.Connect, new object[] {obexstream}, false);						
		}

		/// <summary>
		/// Disconnects from a remote OBEX server asynchronously.
		/// </summary>
		public void DisconnectAsync() {			
			this.scheduler.Submit(MessageType.Disconnect, new object[] {}, false);			
		}

		/// <summary>
		/// Deletes the specified file/folder from the remote OBEX server asynchronously.
		/// </summary>
		/// <param name="filename">The name of the file/foldername to be deleted on the remote OBEX server</param>
		public void DeleteAsync(string filename) {
			this.scheduler.Submit(MessageType.PutFinal, new object[] {filename}, false);
		}

		/// <summary>
		/// Sets the current path on the remote OBEX server, asynchronously.
		/// </summary>
		/// <param name="path">The path to set the current directory to on the remote OBEX server</param>
		public void SetPathAsync(string path) {
			this.scheduler.Submit(MessageType.SetPath, new object[] {path}, false);
		}


		/// <summary>
		/// Retrieves the list of files in the current path, asynchronously.
		/// </summary>
		public void GetPathAsync() {
			this.scheduler.Submit(MessageType.GetFinal, new object[] {}, false);
		}

		/// <summary>
		/// Creates a directory at the current path, asynchronously.
		/// </summary>
		/// <param name="path">The name of the directory</param>
		public void CreateDirectoryAsync(string path) {
			this.scheduler.Submit(MessageType.CreateDirectory, new object[] {path}, false);
		}
		
		/// <summary>
		/// Copies a file to the remote OBEX server.
		/// </summary>
		/// <param name="input">The file to send</param>
		/// <param name="remotename">The name the file will have when it is stored on the
		/// remote OBEX device.</param>
		public void PutFileAsync(System.IO.Stream input, string remotename) {			
			this.scheduler.Submit(MessageType.Put, new object[] {input, remotename}, false);
		}

		/// <summary>
		/// Gets the specified file from the remote OBEX device.
		/// </summary>
		/// <param name="output">The stream to copy the remote OBEX file to</param>
		/// <param name="remotename">The handle of the file to retrieve from the remote device</param>
		public void GetFileAsync(System.IO.Stream output, string remotename) {			
			this.scheduler.Submit(MessageType.GetFile, new object[] {output, remotename}, false);
		}		

		#endregion

		#region ---------- EVENT HANDLERS ---------

		private void Invoke(ObexEventRelay relay) {
			try {
				if(Parent != null) {
					Parent.Invoke(new EventHandler(relay.Raise));
				}
			} catch(Exception) {}
		}

		/// <summary>
		/// Raises the ConnectBegin event.
		/// </summary>
		protected virtual void OnConnectBegin() {			
			if(ConnectBegin != null && Parent != null) {
				ObexEventRelay tmp = new ObexEventRelay(ConnectBegin, new ObexEventArgs(EventType.ConnectBegin));
				Invoke(tmp);
			} else if(ConnectBegin != null) {
				ConnectBegin(this, new ObexEventArgs(EventType.ConnectBegin));			
			}
		}

		/// <summary>
		/// Raises the ConnectEnd event.
		/// </summary>
		protected virtual void OnConnectEnd() {
			if(ConnectEnd != null && Parent != null) {
				ObexEventRelay tmp = new ObexEventRelay(ConnectEnd, new ObexEventArgs(EventType.ConnectEnd));
				Invoke(tmp);
			} else if(ConnectEnd != null) {
				ConnectEnd(this, new ObexEventArgs(EventType.ConnectEnd));			
			}
		}

		/// <summary>
		/// Raises the DisconnectBegin event.
		/// </summary>
		protected virtual void OnDisconnectBegin() {
			if(DisconnectBegin != null && Parent != null) {
				ObexEventRelay tmp = new ObexEventRelay(DisconnectBegin, new ObexEventArgs(EventType.DisconnectBegin));
				Invoke(tmp);
			} else if(DisconnectBegin != null) {
				DisconnectBegin(this, new ObexEventArgs(EventType.DisconnectBegin));			
			}
		}

		/// <summary>
		/// Raises the DisconnectEnd event.
		/// </summary>
		protected virtual void OnDisconnectEnd() {
			if(DisconnectEnd != null && Parent != null) {
				ObexEventRelay tmp = new ObexEventRelay(DisconnectEnd, new ObexEventArgs(EventType.DisconnectEnd));
				Invoke(tmp);
			} else if(DisconnectEnd != null) {
				DisconnectEnd(this, new ObexEventArgs(EventType.DisconnectEnd));			
			}
		}

		/// <summary>
		/// Raises the PutFileBegin event.
		/// </summary>
		/// <param name="position">Portion of file already sent</param>
		/// <param name="length">The length of the whole input stream</param>
		/// <param name="input">The input stream which is getting sent</param>
		protected virtual void OnPutFileBegin(long position, long length, System.IO.Stream input) {
			if(PutFileBegin != null && Parent != null) {
				ObexEventRelay tmp = new ObexEventRelay(PutFileBegin, new ObexCopyEventArgs(EventType.PutFileBegin, position, length, input));
				Invoke(tmp);				
			} else if(PutFileBegin != null) {
				PutFileBegin(this, new ObexCopyEventArgs(EventType.PutFileBegin, position, length, input));						
			}
		}

		/// <summary>
		/// Raises the PutFileEnd event.
		/// </summary>
		/// <param name="position">Portion of file already sent</param>
		/// <param name="length">The length of the whole input stream</param>
		/// <param name="input">The input stream which is getting sent</param>
		protected virtual void OnPutFileEnd(long position, long length, System.IO.Stream input) {
			if(PutFileEnd != null && Parent != null) {
				ObexEventRelay tmp = new ObexEventRelay(PutFileEnd, new ObexCopyEventArgs(EventType.PutFileEnd, position, length, input));
				Invoke(tmp);				
			} else if(PutFileEnd != null) {
				PutFileEnd(this, new ObexCopyEventArgs(EventType.PutFileEnd, position, length, input));						
			}			
		}

		/// <summary>
		/// Raises the GetFileBegin event.
		/// </summary>
		/// <param name="position">Portion of file already sent</param>
		/// <param name="length">The length of the whole output stream</param>
		/// <param name="output">The output stream which is getting recieved</param>
		protected virtual void OnGetFileBegin(long position, long length, System.IO.Stream output) {
			if(GetFileBegin != null && Parent != null) {
				ObexEventRelay tmp = new ObexEventRelay(GetFileBegin, new ObexCopyEventArgs(EventType.GetFileBegin, position, length, output));
				Invoke(tmp);				
			} else if(GetFileBegin != null) {
				GetFileBegin(this, new ObexCopyEventArgs(EventType.GetFileBegin, position, length, output));						
			}
		}

		/// <summary>
		/// Raises the GetFileEnd event.
		/// </summary>
		/// <param name="position">Portion of file already sent</param>
		/// <param name="length">The length of the whole output stream</param>
		/// <param name="output">The output stream which is getting recieved</param>
		protected virtual void OnGetFileEnd(long position, long length, System.IO.Stream output) {			
			if(GetFileEnd != null && Parent != null) {
				ObexEventRelay tmp = new ObexEventRelay(GetFileEnd, new ObexCopyEventArgs(EventType.GetFileEnd, position, length, output));
				Invoke(tmp);				
			} else if(GetFileEnd != null) {
				GetFileEnd(this, new ObexCopyEventArgs(EventType.GetFileEnd, position, length, output));						
			}			
		}

		/// <summary>
		/// Raises the DeleteBegin event.
		/// </summary>
		protected virtual void OnDeleteBegin() {
			if(DeleteBegin != null && Parent != null) {
				ObexEventRelay tmp = new ObexEventRelay(DeleteBegin, new ObexEventArgs(EventType.DeleteBegin));
				Invoke(tmp);
			} else if(DeleteBegin != null) {
				DeleteBegin(this, new ObexEventArgs(EventType.DeleteBegin));
			}
		}

		/// <summary>
		/// Raises the DeleteEnd event.
		/// </summary>
		protected virtual void OnDeleteEnd() {
			if(DeleteEnd != null && Parent != null) {
				ObexEventRelay tmp = new ObexEventRelay(DeleteEnd, new ObexEventArgs(EventType.DeleteEnd));
				Invoke(tmp);
			} else if(DeleteEnd != null) {
				DeleteEnd(this, new ObexEventArgs(EventType.DeleteEnd));
			}
		}

		/// <summary>
		/// Raises the PutFileProgress event.
		/// </summary>
		/// <param name="position">Portion of the file which has been sent so far.</param>
		/// <param name="length">Length of the whole input stream.</param>
		/// <param name="input">The input stream which is getting sent.</param>
		protected virtual void OnPutFileProgress(long position, long length, System.IO.Stream input) {
			if(PutFileProgress != null && Parent != null) {
				ObexEventRelay tmp = new ObexEventRelay(PutFileProgress, new ObexCopyEventArgs(EventType.PutFileProgress, position, length, input));
				Invoke(tmp);
			} else if(PutFileProgress != null) {
				PutFileProgress(this, new ObexCopyEventArgs(EventType.PutFileProgress, position, length, input));				
			}
		}

		/// <summary>
		/// Raises the GetFileProgress event.
		/// </summary>
		/// <param name="position">Portion of the file which has been retrieved so far.</param>
		/// <param name="length">Length of the whole input stream.</param>
		/// <param name="output">The output stream which is getting recieved.</param>
		protected virtual void OnGetFileProgress(long position, long length, System.IO.Stream output) {
			if(GetFileProgress != null && Parent != null) {
				ObexEventRelay tmp = new ObexEventRelay(GetFileProgress, new ObexCopyEventArgs(EventType.GetFileProgress, position, length, output));
				Invoke(tmp);
			} else if(GetFileProgress != null) {
				GetFileProgress(this, new ObexCopyEventArgs(EventType.GetFileProgress, position, length, output));				
			}
		}

		/// <summary>
		/// Raises the SetPathBegin event.
		/// </summary>
		protected virtual void OnSetPathBegin() {
			if(SetPathBegin != null && Parent != null) {
				ObexEventRelay tmp = new ObexEventRelay(SetPathBegin, new ObexEventArgs(EventType.SetPathBegin));
				Invoke(tmp);
			} else if(SetPathBegin != null ) {
				SetPathBegin(this, new ObexEventArgs(EventType.SetPathBegin));			
			}
		}

		/// <summary>
		/// Raises the SetPathEnd event.
		/// </summary>
		protected virtual void OnSetPathEnd() {
			if(SetPathEnd != null && Parent != null) {
				ObexEventRelay tmp = new ObexEventRelay(SetPathEnd, new ObexEventArgs(EventType.SetPathEnd));
				Invoke(tmp);
			} else if(SetPathEnd != null ) {
				SetPathEnd(this, new ObexEventArgs(EventType.SetPathEnd));			
			}
		}

		/// <summary>
		/// Raises the CreateDirectoryStart event.
		/// </summary>
		protected virtual void OnCreateDirectoryStart() {
			if(CreateDirectoryStart != null && Parent != null) {
				ObexEventRelay tmp = new ObexEventRelay(CreateDirectoryStart, new ObexEventArgs(EventType.CreateDirectoryStart));
				Invoke(tmp);
			} else if(CreateDirectoryStart != null ) {
				CreateDirectoryStart(this, new ObexEventArgs(EventType.CreateDirectoryStart));			
			}
		}

		/// <summary>
		/// Raises the CreateDirectoryEnd event.
		/// </summary>
		protected virtual void OnCreateDirectoryEnd() {
			if(CreateDirectoryEnd != null && Parent != null) {
				ObexEventRelay tmp = new ObexEventRelay(CreateDirectoryEnd, new ObexEventArgs(EventType.CreateDirectoryEnd));
				Invoke(tmp);
			} else if(CreateDirectoryEnd != null ) {
				CreateDirectoryEnd(this, new ObexEventArgs(EventType.CreateDirectoryEnd));			
			}
		}

		/// <summary>
		/// Raises the GetPathBegin event.
		/// </summary>
		protected virtual void OnGetPathBegin() {
			if(GetPathBegin != null && Parent != null) {
				ObexEventRelay tmp = new ObexEventRelay(GetPathBegin, new ObexEventArgs(EventType.GetPathBegin));
				Invoke(tmp);
			} else if(GetPathBegin != null) {
				GetPathBegin(this, new ObexEventArgs(EventType.GetPathBegin));
			}
		}

		/// <summary>
		/// Raises the GetPathEnd event.
		/// </summary>
		protected virtual void OnGetPathEnd() {
			if(GetPathEnd != null && Parent != null) {
				ObexEventRelay tmp = new ObexEventRelay(GetPathEnd, new ObexEventArgs(EventType.GetPathEnd));
				Invoke(tmp);
			} else if(GetPathEnd != null) {
				GetPathEnd(this, new ObexEventArgs(EventType.GetPathEnd));
			}
		}

		/// <summary>
		/// Raises the Error event.
		/// </summary>
		/// <param name="errorCode">Code identifying the error</param>
		/// <param name="errorMessage">Message describing the error</param>
		/// <param name="exc">The underlying exception of the error or null if none</param>
		protected virtual void OnError(ErrorCode errorCode, string errorMessage, Exception exc) {
			if(Error != null && Parent != null) {
				ObexEventRelay tmp = new ObexEventRelay(Error, new ObexErrorEventArgs(errorCode, errorMessage, exc));
				Invoke(tmp);
			} else if(Error != null) {
				Error(this, new ObexErrorEventArgs(errorCode, errorMessage, exc));
			}
		}
		#endregion

		#region --------- INTERNAL METHODS ---------

		internal void RunOperation(MessageType op, object[] parameters, bool sync) {
			scheduler.Submit(op, parameters, sync);
		}

		internal void ConnectInternal(System.IO.Stream obexstream, bool blockCalling) {
			LastErrorCode = ErrorCode.NoError;
			if(obexstream == null) {
				if(!blockCalling) {
					System.ArgumentNullException e = new System.ArgumentNullException();	
					CallError(ErrorCode.SystemError, e);
				} else {
					throw new System.ArgumentNullException();
				}
			}
			OnConnectBegin();
			if(LastErrorCode == ErrorCode.NoError) { 
				// Sends the OBEX request
				ObexPacketBuilder he = new ObexPacketBuilder(MessageType.Connect);
				he.SetHeaderBytes(ObexHeaderId.Version, new byte[] {0x10});
				he.SetHeaderBytes(ObexHeaderId.Flags, new byte[] {0x00});
				he.SetHeaderBytes(ObexHeaderId.MaxPacketSize, new byte[] {0xFF, 0xFF}); 
				he.SetHeaderBytes(ObexHeaderId.Target, new byte[] {0x0, 0x13, 0xF9, 0xEC, 0x7B, 0xC4, 0x95, 0x3C, 0x11, 0xD2, 0x98, 0x4E, 0x52, 0x54, 0x00, 0xDC, 0x9E, 0x09});
				
				bool noFiletransfer = false;
					
				try {
					this.WriteAll(obexstream, he.Build());	
					
					// Reads the response from the remote OBEX device
					ObexPacketReader rdr = null;
					rdr = new ObexPacketReader(obexstream, Timeout);
					
					switch((MessageType)rdr.ReadByte()) {
						case MessageType.Success:
							ushort length = 1;						
							ushort finalPos = rdr.ReadUInt16();
							length += 2;
							rdr.ReadVersionAndFlags();
							length += 2;
							// Gets the maximum size of the OBEX packets.
							SetMaxPacketLength(rdr.ReadUInt16());
							length +=2;
							while(length < finalPos) {
								// Parses the optional headers
								ObexHeaderId hi;
								hi = (ObexHeaderId)rdr.ReadByte();
								length++;
								switch(hi) {
									case ObexHeaderId.ConnectionId:
										connectionId = rdr.ReadBytes(4);
										length += 4;
										break;
									case ObexHeaderId.Who:
										ushort whoLength = rdr.ReadUInt16();
										length += 2;
										int whoDataLength = whoLength < 3 ? 0 : whoLength - 3;
										byte[] tmp = rdr.ReadBytes(whoDataLength);
										length += (ushort)whoDataLength;
										byte[] ftomt = new byte[] {249, 236, 123, 196, 149, 60, 17, 210, 152, 78, 82, 84, 0, 220, 158, 9};
										// FTOMT
										if(tmp == null || tmp.Length < ftomt.Length) {
											noFiletransfer = true;
										} else {
											for(int i = 0; i < ftomt.Length; i++) {
												if(tmp[i] != ftomt[i]) {
													noFiletransfer = true;
												}
											}
										}
										break;
									default:
										ushort len1 = rdr.ReadUInt16();
										rdr.ReadBytes(len1 < 3 ? 0 : len1 - 3);
										length += (ushort)(len1 < 3 ? 2 : len1 - 1);
										break;
								}
							}
							break;
						case MessageType.ServiceUnavailable:
							ushort nlen = rdr.ReadUInt16();
							rdr.ReadBytes(nlen - 3);
							
							if(!blockCalling) {
								CallError(ErrorCode.ServiceUnavailable, null);
							} else {
								throw new ObexException(
									ErrorCode.ServiceUnavailable, 
									StringDecoder.Decode("UwBlAHIAdgBpAGMAZQAgAHcAYQBzACAAbgBvAHQAIABhAHYAYQBpAGwAYQBiAGwAZQAgAG8AbgAgAHIAZQBtAG8AdABlACAAZABlAHYAaQBjAGUALgA="));
							}
							break;
						case MessageType.Forbidden:
							ushort slen = rdr.ReadUInt16();
							rdr.ReadBytes(slen - 3);
							if(!blockCalling) {
								CallError(ErrorCode.Forbidden, null);
							} else {
								throw new ObexException(ErrorCode.Forbidden, StringDecoder.Decode("VABoAGUAIABPAGIAZQB4ACAAYwBvAG4AbgBlAGMAdABpAG8AbgAgAHcAYQBzACAAZABlAG4AaQBlAGQAIABiAHkAIAB0AGgAZQAgAHIAZQBtAG8AdABlACAATwBiAGUAeAAgAHMAZQByAHYAaQBjAGUALgA="));
							}
							break;
						default :
							ushort tlen = rdr.ReadUInt16();
							rdr.ReadBytes(tlen -3);
							if(!blockCalling) {
								CallError(ErrorCode.UnableToConnect, null);
							} else {
								throw new ObexException(ErrorCode.UnableToConnect, StringDecoder.Decode("VQBuAGEAYgBsAGUAIAB0AG8AIABjAG8AbgBuAGUAYwB0ACAAdABvACAAcgBlAG0AbwB0AGUAIABPAGIAZQB4ACAAcwBlAHIAdgBpAGMAZQAuAA=="));
							}
							break;
					}			
				} catch(ObexException e) {
					if(!blockCalling) {
						CallError(e.ErrorCode, null);
					} else {
						throw;
					}
				} catch(Exception e) {
					Connected = false;
					if(!blockCalling) {
						CallError(ErrorCode.StreamError, e);
					} else {
						throw;
					}
				}
				
				if(LastErrorCode == ErrorCode.NoError) {
					lock(conlock) {						
						connected = true;
					}
					if(noFiletransfer) {
						if(!blockCalling) {
							CallError(ErrorCode.WrongService, null);
						} else {
							throw new ObexException(ErrorCode.WrongService, StringDecoder.Decode("UgBlAG0AbwB0AGUAIABPAGIAZQB4ACAAcwBlAHIAdgBpAGMAZQAgAHIAZQBzAHAAbwBuAGQAZQBkACAAdABoAGEAdAAgAHcAZQAgAGEAcgBlACAAYwBvAG4AbgBlAGMAdABlAGQAIAB0AG8AIABhAG4AbwB0AGgAZQByACAAcwBlAHIAdgBpAGMAZQAgAHQAaABhAG4AIABmAGkAbABlAC0AYgByAG8AdwBzAGUALgA="));
						}
					}
				}				
			} else {
				if(!blockCalling) {
					CallError(ErrorCode.NoConnection, null);
				} else {
					throw new ObexException(ErrorCode.NoConnection, StringDecoder.Decode("TgBvACAAYwBvAG4AbgBlAGMAdABpAG8AbgAgAGUAcwB0AGEAYgBsAGkAcwBoAGUAZAAgAHQAbwAgAHIAZQBtAG8AdABlACAATwBiAGUAeAAgAHMAZQByAHYAaQBjAGUALgA="));
				}
			}			
			OnConnectEnd();
		}

		internal void ConnectAndPutFile(System.IO.Stream obexstream, System.IO.Stream source, string remotename, bool blockCalling) {
			LastErrorCode = ErrorCode.NoError;
			if(obexstream == null) {
				if(!blockCalling) {
					System.ArgumentNullException e = new System.ArgumentNullException();
					CallError(ErrorCode.SystemError, e);
				} else {
					throw new System.ArgumentNullException();
				}
			}
			if(LastErrorCode == ErrorCode.NoError) {
				// Sends the OBEX request
				ObexPacketBuilder he = new ObexPacketBuilder(MessageType.Connect);
				he.SetHeaderBytes(ObexHeaderId.Version, new byte[] {0x10});
				he.SetHeaderBytes(ObexHeaderId.Flags, new byte[] {0x00});
				he.SetHeaderBytes(ObexHeaderId.MaxPacketSize, new byte[] {0xFF, 0xFF});
				try {
					this.WriteAll(obexstream, he.Build());

					// Reads the response from the remote OBEX device
					ObexPacketReader rdr = null;
					rdr = new ObexPacketReader(obexstream, Timeout);
					MessageType status = (MessageType)rdr.ReadByte();
					ushort packetLength = rdr.ReadUInt16();
					rdr.ReadUInt16();
					ushort maxLength = rdr.ReadUInt16();
					rdr.ReadBytes(packetLength - 7);
					SetMaxPacketLength(maxLength);
					CheckOpcode(status);
					lock(conlock) {
						connected = true;
					}
				} catch(ObexTimeoutException) {
					if(!blockCalling) {
						CallError(ErrorCode.Timeout, null);
					} else {
						throw;
					}
				} catch(ObexException e) {
					if(!blockCalling) {
						CallError(e.ErrorCode, null);
					} else {
						throw;
					}
				} catch(Exception e) {
					Connected = false;
					if(!blockCalling) {
						CallError(ErrorCode.StreamError, e);
					} else {
						throw;
					}
				}
			} else {
				if(!blockCalling) {
					CallError(ErrorCode.NoConnection, null);
				} else {
					throw new ObexException(ErrorCode.NoConnection, StringDecoder.Decode("TgBvACAAYwBvAG4AbgBlAGMAdABpAG8AbgAgAGUAcwB0AGEAYgBsAGkAcwBoAGUAZAAgAHQAbwAgAGEAIAByAGUAbQBvAHQAZQAgAE8AYgBlAHgAIABzAGUAcgB2AGkAYwBlAC4A"));
				}
			}

			if(LastErrorCode == ErrorCode.NoError) {
				PutFileInternal(source, remotename, blockCalling, obexstream);
			}
			if(LastErrorCode != ErrorCode.StreamError && LastErrorCode != ErrorCode.Timeout) {
				DisconnectInternal(blockCalling, obexstream);
			}
		}

		internal void DisconnectInternal(bool blockCalling, System.IO.Stream obexstream) {
			lastErrorCode = ErrorCode.NoError;
			OnDisconnectBegin();

			if(Connected) {
				lock(conlock) {
					connected = false;
				}
				if(blockCalling && scheduler.GetBusy()) {
					throw new ObexException(ErrorCode.BadRequest, StringDecoder.Decode("VABoAGUAcgBlACAAYQByAGUAIABvAHAAZQByAGEAdABpAG8AbgBzACAAaQBuACAAcQB1AGUAdQBlAC4A"));
				}
				ObexPacketBuilder he = new ObexPacketBuilder(MessageType.Disconnect);
				try {
					WriteAll(obexstream, he.Build());
					ObexPacketReader rdr = null;
					ObexPacketBuilder response = null;
					rdr = new ObexPacketReader(obexstream, Timeout);
					response = new ObexPacketBuilder(obexstream, Timeout);
				} catch(ObexTimeoutException) {
					if(blockCalling) {
						throw;
					} else {
						CallError(ErrorCode.Timeout, null);
					}
				} catch(Exception e) {
					Connected = false;
					if(blockCalling) {
						throw;
					} else {
						CallError(ErrorCode.StreamError, e);
					}
				}
			} else {
				if(blockCalling) {
					throw new ObexException(ErrorCode.NoConnection, StringDecoder.Decode("TgBvAHQAIABjAG8AbgBuAGUAYwB0AGUAZAAgAHQAbwAgAE8AYgBlAHgAIABzAGUAcgB2AGkAYwBlAC4A"));
				} else {
					CallError(ErrorCode.NoConnection, null);
				}
			}
			OnDisconnectEnd();
		}

		internal void PutFileInternal(System.IO.Stream source, string remotename, bool blockCalling, System.IO.Stream obexstream) {
			LastErrorCode = ErrorCode.NoError;
			Interrupt = false;
			
			if(source == null) {
				if(!blockCalling) {
					System.ArgumentNullException e = new System.ArgumentNullException();						
					CallError(ErrorCode.SystemError, e);
				} else {
					throw new System.ArgumentNullException();
				}
			}
			
			long length = -1, position = 0;
			if(LastErrorCode == ErrorCode.NoError) {
				try {
					length = source.Length;
					position = source.Position;
				} catch(System.ObjectDisposedException e) {
					LastErrorCode = ErrorCode.SourceLost;
					position = 0;
					length = -1;
					if(blockCalling) {
						throw;
					} else {
						CallError(ErrorCode.SourceLost, e);
					}
				} catch(System.NotSupportedException ) {
					position = 0;
					length = -1;
				} catch(Exception e) {
					position = 0;
					length = -1;
					if(blockCalling) {
						throw;
					} else {
						CallError(ErrorCode.SystemError, e);
					}
				}
			}
			
			if(Connected) {
				OnPutFileBegin(0, length - position, source);				
								
				if(LastErrorCode == ErrorCode.NoError) {
					int counter = 0;
					
					byte[] fileName = Encoding.BigEndianUnicode.GetBytes(remotename + StringDecoder.Decode("AAA="));
					ObexPacketBuilder he = null;
					ObexPacketBuilder rdr = null;
					
					he = new ObexPacketBuilder(MessageType.Put);
					
					// Adds the connection id (if it exist)
					if(connectionId != null)
						he.SetHeaderBytes(ObexHeaderId.ConnectionId, connectionId);

					// Builds the file delivery PUT request with the right headers
					he.SetHeaderBytes(ObexHeaderId.Name, fileName);
					if(length != -1 && length < System.UInt32.MaxValue) {
						MemoryStream ms = new MemoryStream();
						BigEndianBinaryWriter eaw = new BigEndianBinaryWriter(ms);
						eaw.WriteUInt32BigEndian(System.Convert.ToUInt32(length)); 
						he.SetHeaderBytes(ObexHeaderId.Length, ms.ToArray());
					}
					he.SetHeaderBytes(ObexHeaderId.Body, new byte[] {});					
					
					try {
						// Sends the start of the put request
						WriteAll(obexstream, he.Build());						
						
						// Recieves the reply on the start of the put request
						rdr = new ObexPacketBuilder(obexstream, Timeout);
					} catch(ObexException e) {
						if(blockCalling) {
							throw;
						} else {
							CallError(e.ErrorCode, null);
						}
					} catch (Exception e) {
						Connected = false;
						if(blockCalling) {
							throw;
						} else {
							CallError(ErrorCode.StreamError, e);
						}
					}
						
					if(LastErrorCode == ErrorCode.NoError) {
						// Checks the response.
						if(rdr != null)
							CheckReply(rdr.Opcode(), obexstream, blockCalling);							
					}

					bool last = false;
					byte[] buffer = null;
			
					while(LastErrorCode == ErrorCode.NoError && last == false) {
						int read = 0;					
						long minHeader = fileName.Length + 5 + 5 + 3 + 3 + 3;
						
						try {
							// If the filesize is know (length is not set to minus 1)
							if(length != -1) {
								int diff = Convert.ToInt32(length - position);

								// The rest of the file fits in one packet.
								if(diff < GetMaxPacketLength() - minHeader) {
									read = diff;
									last = true;
								} else {
									read = Convert.ToInt32(GetMaxPacketLength() - minHeader);
								}
							
								buffer = new byte[read];
								
								// A stream may return fewer bytes than asked for; read until the buffer is full.
								for(int filled = 0, got = 1; filled < read && got > 0; filled += got) {
									got = source.Read(buffer, filled, read - filled);
								}
								position += read;

							// The filesize is unknown (length is set to minus 1)
							} else {
								// this path support blocking streams
								buffer = new byte[GetMaxPacketLength()];
								for(int i = (int)minHeader; i < GetMaxPacketLength(); i++) {
									int toread = source.Read(buffer, i, 1);
									if(toread == 0 || position == length) {
										last = true;
										break;
									}
									position++;
									read++;
								}
							}
						} catch(System.ObjectDisposedException) {
							if(blockCalling) {
								throw;
							} else {
								CallError(ErrorCode.SourceLost, null);
							}
						} catch(Exception e) {
							if(blockCalling) {
								throw;
							} else {
								CallError(ErrorCode.SystemError, e);
							}
						}
					
						if(LastErrorCode == ErrorCode.NoError) {
							if(read != buffer.Length) {
					
								byte[] buffer1 = new byte[read];
					
								Array.Copy(buffer, (int)minHeader, buffer1, 0, read);
								buffer = buffer1;
							}
					
							if(last) { // The last packet carries the end of the body
								he = new ObexPacketBuilder(MessageType.PutFinal);
								he.SetHeaderBytes(ObexHeaderId.EndOfBody, buffer);
								if(connectionId != null)
									he.SetHeaderBytes(ObexHeaderId.ConnectionId, connectionId);
							} else {
								he = new ObexPacketBuilder(MessageType.Put);
								if(connectionId != null)
									he.SetHeaderBytes(ObexHeaderId.ConnectionId, connectionId);
								he.SetHeaderBytes(ObexHeaderId.Body, buffer);
							}
					
							try {
								// Sends the header
								if(!Interrupt) {
									WriteAll(obexstream, he.Build());
								} else {
									LastErrorCode = ErrorCode.Aborted;
									byte[] nFinal = new byte[3];
									nFinal[0] = (byte)MessageType.Abort;
									nFinal[2] = 3;
									WriteAll(obexstream, nFinal);
								}
								counter++;
					
								// Reads the peer device's response
								rdr = new ObexPacketBuilder(obexstream, Timeout);
							} catch(ObexException e) {
								if(blockCalling) {
									throw;
								} else {
									CallError(e.ErrorCode, null);
								}
							} catch (Exception e) {
								Connected = false;
								if(blockCalling) {
									throw;
								} else {
									CallError(ErrorCode.StreamError, e);
								}
							}
						}
					
						// Checks the response.
						if(LastErrorCode == ErrorCode.NoError) {
							if(rdr != null) {
								CheckReply(rdr.Opcode(), obexstream, blockCalling);
							}
						}
						OnPutFileProgress(position, length < position ? position : length, source);							
					}
				}
			} else {
				if(blockCalling) {
					throw new ObexException(ErrorCode.NoConnection, StringDecoder.Decode("TgBvAHQAIABjAG8AbgBuAGUAYwB0AGUAZAAgAHQAbwAgAE8AYgBlAHgAIABzAGUAcgB2AGkAYwBlAC4A"));
				} else {
					CallError(ErrorCode.NoConnection, null);
				}				
			}
			
			if(LastErrorCode == ErrorCode.Aborted) {
				if(blockCalling) {
					throw new ObexException(ErrorCode.Aborted, StringDecoder.Decode("UwBlAG4AZABpAG4AZwAgAHcAYQBzACAAYQBiAG8AcgB0AGUAZAAuAA=="));
				} else {
					CallError(LastErrorCode, null);
				}
			}
			
			OnPutFileEnd(position, length < position ? position : length, source);
		}

		internal void GetFileInternal(System.IO.Stream output, string remotename, bool blockCalling, System.IO.Stream obexstream) {
			LastErrorCode = ErrorCode.NoError;
			Interrupt = false;
			
			if(output == null) {
				if(!blockCalling) {
					System.ArgumentNullException e = new System.ArgumentNullException();
					CallError(ErrorCode.SystemError, e);
				} else {
					throw new System.ArgumentNullException();
				}
			}
			
			long position = 0;		
			OnGetFileBegin(position, -1, output);
			
			// Gets the whole file.			
			long size = -1;
			if(Connected) {
				if(LastErrorCode == ErrorCode.NoError) {
					byte[] fileName = Encoding.BigEndianUnicode.GetBytes(remotename + StringDecoder.Decode("AAA="));
					ObexPacketBuilder he = null;
					ObexPacketBuilder rdr = null;
					byte[] nFinal;
					
					he = new ObexPacketBuilder(MessageType.GetFinal);
					he.SetHeaderBytes(ObexHeaderId.ConnectionId, connectionId);
					he.SetHeaderBytes(ObexHeaderId.Name, fileName);
						
					try {
						// Sends the start the get request
						WriteAll(obexstream, he.Build());
						
						// Recieves the reply from the start of the get request
						rdr = new ObexPacketBuilder(obexstream, Timeout);
						byte[] length = rdr.GetHeaderBytes(ObexHeaderId.Length);
						if(length != null && length.Length >= 4) {
							size = Convert.ToInt64((length[0] << 24) | (length[1] << 16) | (length[2] << 8) | length[3]);
						}					

						while(rdr != null && (rdr.Opcode() == MessageType.Continue) && LastErrorCode == ErrorCode.NoError) {
							byte[] buffer = rdr.GetHeaderBytes(ObexHeaderId.Body);
							if(buffer != null) {
								try {
									output.Write(buffer, 0, buffer.Length);
									position = output.Position;
								} catch(Exception e) {
									if(blockCalling)
										throw;
									else {
										CallError(ErrorCode.SystemError, e);
									}
								}
							}
							OnGetFileProgress(position, size, output);
							if(LastErrorCode == ErrorCode.NoError) {
								he = new ObexPacketBuilder(MessageType.GetFinal);
								if(!Interrupt) {
									WriteAll(obexstream, he.Build());
								} else {
									nFinal = new byte[3];
									nFinal[0] = (byte)MessageType.Abort;
									nFinal[2] = 3;
									WriteAll(obexstream, nFinal);
								}
								rdr = new ObexPacketBuilder(obexstream, Timeout);
							}
						}					
					} catch(ObexTimeoutException) {
						if(blockCalling)	{
							throw;
						} else {
							CallError(ErrorCode.Timeout, null);
						}
					} catch(Exception e) {
						if(blockCalling) {
							throw;
						} else {
							CallError(ErrorCode.StreamError, e);
						}
					}

					if(rdr != null) {
						switch(rdr.Opcode()) {
							case MessageType.Success:
								byte[] buffer = rdr.GetHeaderBytes(ObexHeaderId.EndOfBody);
								if(buffer != null) {
									try {
										output.Write(buffer, 0, buffer.Length);
										position = output.Position;
									} catch(Exception e) {
										if(blockCalling) {
											throw;
										} else {
											CallError(ErrorCode.SystemError, e);
										}
									}
								}					
								break;
							case MessageType.Abort:
								nFinal = new byte[3];
								nFinal[0] = (byte)MessageType.Success;
								nFinal[2] = 3;
								WriteAll(obexstream, nFinal);
								if(blockCalling) {
									throw new ObexException(ErrorCode.Aborted, StringDecoder.Decode("VAByAGEAbgBzAGYAZQByACAAdwBhAHMAIABhAGIAbwByAHQAZQBkAC4A"));
								} else {
									CallError(ErrorCode.Aborted, null);
								}
								break;
							case MessageType.Forbidden:
								if(blockCalling) {
									throw new ObexException(ErrorCode.SecurityAbort, StringDecoder.Decode("VAByAGEAbgBzAGYAZQByACAAdwBhAHMAIABhAGIAbwByAHQAZQBkACAAZgBvAHIAIABzAGUAYwB1AHIAaQB0AHkAIAByAGUAYQBzAG8AbgBzAC4A"));
								} else {
									CallError(ErrorCode.SecurityAbort, null);
								}
								break;
							default:
								if(rdr != null) {
									try {
										CheckOpcode(rdr.Opcode());												
									} catch(ObexException e) {
										if(blockCalling) {
											throw;
										} else {
											CallError(e.ErrorCode, null);
										}
									}
								}
								break;
						}
					}
				}
			} else {
				if(blockCalling) {
					throw new ObexException(ErrorCode.NoConnection, StringDecoder.Decode("TgBvAHQAIABjAG8AbgBuAGUAYwB0AGUAZAAgAHQAbwAgAE8AYgBlAHgAIABzAGUAcgB2AGkAYwBlAC4A"));
				} else {
					CallError(ErrorCode.NoConnection, null);
				}
			}
			
			if(LastErrorCode == ErrorCode.NoError) {
				try {
					position = output.Position;
				} catch (ObjectDisposedException e) {
					position = 0;
					if(blockCalling) {
						throw;
					} else {
						CallError(ErrorCode.SystemError, e);
					}
				}
			}				
			
			if(Interrupt) {
				if(blockCalling) {
					throw new ObexException(ErrorCode.Aborted, StringDecoder.Decode("VAByAGEAbgBzAGYAZQByACAAdwBhAHMAIABhAGIAbwByAHQAZQBkAC4A"));
				} else {
					CallError(ErrorCode.Aborted, null);
				}
			}

			OnGetFileEnd(position, size, output);
		}
		
		internal void DeleteInternal(string filename, bool blockCalling, System.IO.Stream obexstream) {
			LastErrorCode = ErrorCode.NoError;
			OnDeleteBegin();
			
			if(Connected) {
				// Use the Unicode encoder from .NET framework.
				byte[] myFilename = Encoding.BigEndianUnicode.GetBytes(filename + StringDecoder.Decode("AAA="));
				ObexPacketBuilder he = new ObexPacketBuilder(MessageType.PutFinal);
				if(connectionId != null)		
					he.SetHeaderBytes(ObexHeaderId.ConnectionId, connectionId);
				he.SetHeaderBytes(ObexHeaderId.Name, myFilename);
				
				try {				
					WriteAll(obexstream, he.Build());				
					ObexPacketBuilder rdr = null;
					rdr = new ObexPacketBuilder(obexstream, Timeout);				
					if(rdr != null) {
						CheckOpcode(rdr.Opcode());
					}
				} catch(ObexException e) {
					if(blockCalling) {
						throw;
					} else {
						CallError(e.ErrorCode, null);
					}
				} catch(Exception e) {
					Connected = false;
					if(blockCalling) {
						throw;
					} else {
						CallError(ErrorCode.StreamError, e);
					}
				}
			} else {
				if(blockCalling) {
					throw new ObexException(ErrorCode.NoConnection, StringDecoder.Decode("TgBvAHQAIABjAG8AbgBuAGUAYwB0AGUAZAAgAHQAbwAgAE8AYgBlAHgAIABzAGUAcgB2AGkAYwBlAC4A"));
				} else {	
					CallError(ErrorCode.NoConnection, null);
				}
			}
			OnDeleteEnd();
		}
		
		internal void SetPathInternal(string path, bool blockCalling, System.IO.Stream obexstream) {
			LastErrorCode = ErrorCode.NoError;
			OnSetPathBegin();			
			
			if(Connected) {
				ObexPacketBuilder he = new ObexPacketBuilder(MessageType.SetPath);
			
				System.Text.UnicodeEncoding utf16 = new UnicodeEncoding(true, false);
				byte[] myName = utf16.GetBytes(path + StringDecoder.Decode("AAA="));

				if(path.Equals(StringDecoder.Decode("LgAuAA==")))
					he.SetHeaderBytes(ObexHeaderId.Flags, new byte[] {0x03});
				else {
					he.SetHeaderBytes(ObexHeaderId.Name, myName);
					he.SetHeaderBytes(ObexHeaderId.Flags, new byte[] {0x02});
				}
				he.SetHeaderBytes(ObexHeaderId.Constants, new byte[] {0x00});
				if(connectionId != null)
					he.SetHeaderBytes(ObexHeaderId.ConnectionId, connectionId);
				try {	
					WriteAll(obexstream, he.Build());
													
					ObexPacketBuilder rdr = new ObexPacketBuilder(obexstream, Timeout);
					if(rdr != null) {
						CheckOpcode(rdr.Opcode());
					}					
				} catch(ObexTimeoutException) {
					if(blockCalling)
						throw;
					else {
						CallError(ErrorCode.Timeout, null);
					}
				} catch(ObexException e) {
					if(blockCalling) 
						throw;
					else {
						CallError(e.ErrorCode, null);
					}
				} catch(Exception e) {
					Connected = false;
					if(blockCalling)
						throw;
					else {
						CallError(ErrorCode.StreamError, e);
					}
				}
			} else {
				if(blockCalling) {
					throw new ObexException(ErrorCode.NoConnection, StringDecoder.Decode("TgBvAHQAIABjAG8AbgBuAGUAYwB0AGUAZAAgAHQAbwAgAE8AYgBlAHgAIABzAGUAcgB2AGkAYwBlAC4A"));
				} else {
					CallError(ErrorCode.NoConnection, null);
				}
			}
			
			OnSetPathEnd();
		}
		
		internal void CreateDirectoryInternal(string path, bool blockCalling, System.IO.Stream obexstream) {
			LastErrorCode = ErrorCode.NoError;
			OnCreateDirectoryStart();
			
			if(Connected) {
				ObexPacketBuilder he = new ObexPacketBuilder(MessageType.SetPath);
				ObexPacketBuilder rdr = null;
				
				System.Text.UnicodeEncoding utf16 = new UnicodeEncoding(true, false);
				byte[] myName = utf16.GetBytes(path + StringDecoder.Decode("AAA="));

				he.SetHeaderBytes(ObexHeaderId.Flags, new byte[] {0x00});
				he.SetHeaderBytes(ObexHeaderId.Name, myName);
				he.SetHeaderBytes(ObexHeaderId.Constants, new byte[] {0x00});
				
				if(connectionId != null)
					he.SetHeaderBytes(ObexHeaderId.ConnectionId, connectionId);
				
				for(int i = 0; i < 2; i++) {
					if(LastErrorCode == ErrorCode.NoError) {
						try {										
							WriteAll(obexstream, he.Build());					
							rdr = new ObexPacketBuilder(obexstream, Timeout);
							if(rdr != null) {
								CheckOpcode(rdr.Opcode());
							}
						} catch(ObexException e) {
							ErrorCode code = e.ErrorCode;
							switch(code) {
								case ErrorCode.NotAcceptable:
								case ErrorCode.Forbidden:
								case ErrorCode.UnknownObexError:
									code = ErrorCode.CreateFolderDenied;
									break;
							}
							if(blockCalling) {
								throw;
							} else {
								CallError(code, null);
							}
						} catch(Exception e) {
							Connected = false;
							if(blockCalling) {
								throw;
							} else {
								CallError(ErrorCode.StreamError, e);
							}
						}
			
						if(i == 0) {
							he.RemoveHeader(ObexHeaderId.Description);
							he.RemoveHeader(ObexHeaderId.Name);
							he.RemoveHeader(ObexHeaderId.Flags);
							he.SetHeaderBytes(ObexHeaderId.Flags, new byte[] {0x03});
						}
					}
				}
			} else {
				if(blockCalling) {
					throw new ObexException(ErrorCode.NoConnection, StringDecoder.Decode("TgBvAHQAIABjAG8AbgBuAGUAYwB0AGUAZAAgAHQAbwAgAE8AYgBlAHgAIABzAGUAcgB2AGkAYwBlAC4A"));
				} else {
					CallError(ErrorCode.NoConnection, null);
				}
			}
			
			OnCreateDirectoryEnd();
		}

		internal void GetPathInternal(bool blockCalling, System.IO.Stream obexstream) {
			LastErrorCode = ErrorCode.NoError;
			OnGetPathBegin();
			
			if(Connected) {
				ObexPacketBuilder he = new ObexPacketBuilder(MessageType.GetFinal);
				string builder;
		
				if(connectionId != null)
					he.SetHeaderBytes(ObexHeaderId.ConnectionId, connectionId);
				
				he.SetHeaderBytes(ObexHeaderId.Type, new byte[] {0, 25, 120, 45, 111, 98, 101, 120, 47, 102, 111, 108, 100, 101, 114, 45, 108, 105, 115, 116, 105, 110, 103, 0});
				builder = "";
						
				try {
					WriteAll(obexstream, he.Build());				
										
					ObexPacketBuilder rdr = new ObexPacketBuilder(obexstream, Timeout);
					if(rdr != null) {
						CheckOpcode(rdr.Opcode());
					}
													
					UTF8Encoding enc = new UTF8Encoding();
					if(rdr.HasHeader(ObexHeaderId.Body)) {
						byte[] buffer;
				
						buffer = rdr.GetHeaderBytes(ObexHeaderId.Body);
						builder = enc.GetString(buffer, 0, buffer.Length);
					}
		
					while(rdr.Opcode() == MessageType.Continue) {		
						ObexPacketBuilder heg = new ObexPacketBuilder(MessageType.GetFinal);			
						WriteAll(obexstream, heg.Build());
					
						rdr = new ObexPacketBuilder(obexstream, Timeout);
						if(rdr != null) {
							byte[] buffer = rdr.GetHeaderBytes(ObexHeaderId.Body);
							if(buffer != null)
								builder += enc.GetString(buffer, 0, buffer.Length);
						}
					}
				} catch(ObexTimeoutException) {
					if(blockCalling)
						throw;
					else {
						CallError(ErrorCode.Timeout, null);
					}
				} catch(Exception e) {
					Connected = false;
					if(blockCalling)
						throw;
					else {
						CallError(ErrorCode.StreamError, e);
					}
				}
				
				try {
					CreateFileList(builder.Trim());
				} catch(XmlException e) {
					if(blockCalling) {
						throw;
					} else {
						OnError(ErrorCode.SystemError, "", e);
					}
				}	
			} else {
				if(blockCalling) {
					throw new ObexException(ErrorCode.NoConnection, StringDecoder.Decode("TgBvAHQAIABjAG8AbgBuAGUAYwB0AGUAZAAgAHQAbwAgAE8AYgBlAHgAIABzAGUAcgB2AGkAYwBlAC4A"));
				} else {
					OnError(ErrorCode.NoConnection, StringDecoder.Decode("TgBvAHQAIABjAG8AbgBuAGUAYwB0AGUAZAAgAHQAbwAgAE8AYgBlAHgAIABzAGUAcgB2AGkAYwBlAC4A"), null);
				}
			}
			
			OnGetPathEnd();
		}

		#endregion

		#region ------------- PRIVATE METHODS ---------

		private void CallError(ErrorCode errorCode, Exception ex) {
			LastErrorCode = errorCode;

			switch (errorCode) {
				case ErrorCode.Aborted :
					OnError(ErrorCode.Aborted, StringDecoder.Decode("TwBwAGUAcgBhAHQAaQBvAG4AIAB3AGEAcwAgAGEAYgBvAHIAdABlAGQALgA="), ex);
					break;
				case ErrorCode.AlreadyConnected :
					OnError(ErrorCode.AlreadyConnected, StringDecoder.Decode("QQAgAGMAbwBuAG4AZQBjAHQAaQBvAG4AIABpAHMAIABhAGwAcgBlAGEAZAB5ACAAZQBzAHQAYQBiAGwAaQBzAGgAZQBkAC4A"), ex);
					break;
				case ErrorCode.AlreadyCopying :
					OnError(ErrorCode.AlreadyCopying, StringDecoder.Decode("QQAgAGMAbwBwAHkAIABvAHAAZQByAGEAdABpAG8AbgAgAGkAcwAgAGEAbAByAGUAYQBkAHkAIAByAHUAbgBuAGkAbgBnAC4A"), ex);
					break;
				case ErrorCode.BadRequest:
					OnError(ErrorCode.BadRequest, StringDecoder.Decode("UgBlAG0AbwB0AGUAIABPAGIAZQB4ACAAcwBlAHIAdgBpAGMAZQAgAGQAaQBkACAAbgBvAHQAIAB1AG4AZABlAHIAcwB0AGEAbgBkACAAcgBlAHEAdQBlAHMAdAA="), ex);
					break;
				case ErrorCode.SecurityAbort:
					OnError(ErrorCode.SecurityAbort, StringDecoder.Decode("RgBpAGwAZQAgAHQAcgBhAG4AcwBmAGUAcgAgAHcAYQBzACAAYQBiAG8AcgB0AGUAZAAgAGYAbwByACAAcwBlAGMAdQByAGkAdAB5ACAAcgBlAGEAcwBvAG4AcwAuAA=="), ex);
					break;
				case ErrorCode.DeleteDirectoryFailed:
					OnError(ErrorCode.DeleteDirectoryFailed, StringDecoder.Decode("VABoAGUAIAByAGUAbQBvAHQAZQAgAE8AYgBlAHgAIABzAGUAcgB2AGUAcgAgAG8AbgBsAHkAIABzAHUAcABwAG8AcgB0ACAAZABlAGwAZQB0AGkAbwBuACAAbwBmACAAZQBtAHAAdAB5ACAAZgBvAGwAZABlAHIAcwAuACAARABlAGwAZQB0AGUAIAB0AGgAZQAgAGYAaQBsAGUAcwAgAGkAbgBzAGkAZABlACAAYgBlAGYAbwByAGUAIABkAGUAbABlAHQAaQBuAGcAIAB0AGgAZQAgAGYAbwBsAGQAZQByACAAaQB0AHMAZQBsAGYALgA="), null);
					break;
				case ErrorCode.DisconnectFailed:
					OnError(ErrorCode.DisconnectFailed, StringDecoder.Decode("RgBhAGkAbABlAGQAIAB0AG8AIABkAGkAcwBjAG8AbgBuAGUAYwB0ACAAZgByAG8AbQAgAHQAaABlACAAcgBlAG0AbwB0AGUAIABPAGIAZQB4ACAAcwBlAHIAdgBpAGMAZQAuAA=="), ex);
					break;
				case ErrorCode.Forbidden:
					OnError(ErrorCode.Forbidden, StringDecoder.Decode("VABoAGUAIAByAGUAcQB1AGUAcwB0ACAAdwBhAHMAIABhAGIAbwByAHQAZQBkACAAZgBvAHIAIABzAGUAYwB1AHIAaQB0AHkAIAByAGUAYQBzAG8AbgBzAC4A"), ex);
					break;
				case ErrorCode.InternalServerError:
					OnError(ErrorCode.InternalServerError, StringDecoder.Decode("UgBlAHEAdQBlAHMAdAAgAGMAYQB1AHMAZQBkACAAYQBuACAAaQBuAHQAZQByAG4AYQBsACAAcwBlAHIAdgBlAHIAIABlAHIAcgBvAHIAIABvAG4AIAB0AGgAZQAgAHIAZQBtAG8AdABlACAATwBiAGUAeAAgAHMAZQByAHYAaQBjAGUALgBUAGgAaQBzACAAaQBzACAAbABpAGsAZQBsAHkAIABiAGUAYwBhAHUAcwBlACAAdABoAGUAIAByAGUAbQBvAHQAZQAgAGQAZQB2AGkAYwBlACAAZABvACAAbgBvAHQAIABhAGwAbABvAHcAIAB0AGgAZQAgAHIAZQBxAHUAZQBzAHQAZQBkACAAbwBwAGUAcgBhAHQAaQBvAG4ALgA=") , ex);
					break;
				case ErrorCode.CreateFolderDenied:
					OnError(ErrorCode.CreateFolderDenied, StringDecoder.Decode("UwBlAHIAdgBlAHIAIABkAGUAbgBpAGUAZAAgAHQAaABlACAAYwByAGUAYQB0AGkAbwBuACAAbwBmACAAdABoAGUAIABuAGUAdwAgAGYAbwBsAGQAZQByAA=="), null);
					break;
				case ErrorCode.SendDenied:
					OnError(ErrorCode.SendDenied, StringDecoder.Decode("VABoAGUAIABmAGkAbABlACAAdAByAGEAbgBzAGYAZQByACAAdwBhAHMAIABkAGUAbgBpAGUAZAAgAGIAeQAgAHQAaABlACAAZABlAHYAaQBjAGUALgA="), null);
					break;
				case ErrorCode.NoConnection:
					OnError(ErrorCode.NoConnection, StringDecoder.Decode("TgBvACAAYwBvAG4AbgBlAGMAdABpAG8AbgAgAGUAcwB0AGEAYgBsAGkAcwBoAGUAZAAgAHQAbwAgAGEAIAByAGUAbQBvAHQAZQAgAE8AYgBlAHgAIABzAGUAcgB2AGkAYwBlAC4A"), ex);
					break;
				case ErrorCode.NoError:
					break;
				case ErrorCode.SourceLost:
					OnError(ErrorCode.SourceLost, StringDecoder.Decode("VABoAGUAIABTAHQAcgBlAGEAbQAgAHQAaABhAHQAIABwAHIAbwB2AGkAZABlAHMAIAB0AGgAZQAgAGQAYQB0AGEAIAB0AG8AIABzAGUAbgBkACAAdwBhAHMAIABsAG8AcwB0AC4A"), ex);
					break;
				case ErrorCode.NotFound:
					OnError(ErrorCode.NotFound, StringDecoder.Decode("RgBpAGwAZQAgAG8AcgAgAGYAbwBsAGQAZQByACAAbgBvAHQAIABmAG8AdQBuAGQAIABvAG4AIABkAGUAdgBpAGMAZQAuAA=="), ex);
					break;
				case ErrorCode.NotImplemented:
					OnError(ErrorCode.NotImplemented, StringDecoder.Decode("UgBlAHEAdQBlAHMAdABlAGQAIABmAGUAYQB0AHUAcgBlACAAaQBzACAAbgBvAHQAIABpAG0AcABsAGUAbQBlAG4AdABlAGQAIABvAG4AIAB0AGgAZQAgAE8AYgBlAHgAIABzAGUAcgB2AGUAcgAgAHIAdQBuAG4AaQBuAGcAIABvAG4AIAB0AGgAZQAgAHIAZQBtAG8AdABlACAAZABlAHYAaQBjAGUALgA="), ex);
					break;
				case ErrorCode.ServiceUnavailable:
					OnError(ErrorCode.ServiceUnavailable, "", ex);
					break;
				case ErrorCode.StreamError:
					Connected = false;
					OnError(ErrorCode.StreamError, StringDecoder.Decode("VABoAGUAIABjAG8AbQBtAHUAbgBpAGMAYQB0AGkAbwBuACAAdwBpAHQAaAAgAHQAaABlACAAZABlAHYAaQBjAGUAIAB3AGEAcwAgAGwAbwBzAHQALgAgAEUAaQB0AGgAZQByACAAdABoAGUAIAB0AHIAYQBuAHMAcABvAHIAdAAgAGwAYQB5AGUAcgAgACgAZQAuAGcALgAgAGEAIABTAHQAcgBlAGEAbQApACAAdwBhAHMAIABjAGwAbwBzAGUAZAAgAG8AcgAgAGQAaQBzAHAAbwBzAGUAZAAuAAoASQB0ACAAYwBvAHUAbABkACAAYQBsAHMAbwAgAGIAZQAgAHQAaABhAHQAIAB0AGgAZQAgAHIAZQBjAGUAaQB2AGkAbgBnACAAZQBuAGQAIABjAHIAYQBzAGgAZQBkACAAbwByACAAZQBuAGQAZQBkACAAdABoAGUAIABjAG8AbgBuAGUAYwB0AGkAbwBuACAAYQBiAHIAdQBwAHQAbAB5AC4A"), ex);
					break;
				case ErrorCode.SystemError:
					OnError(ErrorCode.SystemError, StringDecoder.Decode("VABoAGUAcgBlACAAdwBhAHMAIABhAG4AIAB1AG4AawBuAG8AdwBuACAAZwBlAG4AZQByAGEAbAAgAGUAcgByAG8AcgAuACAAQwBoAGUAYwBrACAAdABoAGUAIABTAHkAcwB0AGUAbQBFAHgAYwBlAHAAdABpAG8AbgAgAHAAcgBvAHAAZQByAHQAeQAgAHQAbwAgAGQAZQB0AGUAcgBtAGkAbgBlACAAdABoAGUAIABjAGEAdQBzAGUAIABvAGYAIABpAHQALgA="), ex);
					break;
				case ErrorCode.Timeout:
					OnError(ErrorCode.Timeout, "", ex);
					break;
				case ErrorCode.DatabaseFull:
					OnError(ErrorCode.DatabaseFull, StringDecoder.Decode("RABlAHYAaQBjAGUAIAByAGUAcABvAHIAdABlAGQAIABpAHQAIABjAG8AdQBsAGQAIABuAG8AdAAgAGgAYQBuAGQAbABlACAAbQBvAHIAZQAgAGQAYQB0AGEALgA="), ex);
					break;
				case ErrorCode.UnableToConnect:
					OnError(ErrorCode.UnableToConnect, StringDecoder.Decode("VQBuAGEAYgBsAGUAIAB0AG8AIABjAG8AbgBuAGUAYwB0ACAAdABvACAAcgBlAG0AbwB0AGUAIABPAGIAZQB4ACAAcwBlAHIAdgBpAGMAZQAuAA=="), ex);
					break;
				case ErrorCode.UnknownObexError:
					OnError(ErrorCode.UnknownObexError, StringDecoder.Decode("VABoAGUAIABPAGIAZQB4ACAAcwBlAHIAdgBpAGMAZQAgAGEAbgBzAHcAZQByAGUAZAAgAHMAbwBtAGUAdABoAGkAbgBnACAAdABoAGkAcwAgAGMAbABpAGUAbgB0ACAAZABvAGUAcwAgAG4AbwB0ACAAdQBuAGQAZQByAHMAdABhAG4AZAAuAA=="), ex);
					break;
				case ErrorCode.WrongService:
					OnError(ErrorCode.WrongService, StringDecoder.Decode("UgBlAG0AbwB0AGUAIABPAGIAZQB4ACAAcwBlAHIAdgBpAGMAZQAgAHIAZQBzAHAAbwBuAGQAZQBkACAAdABoAGEAdAAgAHcAZQAgAGEAcgBlACAAYwBvAG4AbgBlAGMAdABlAGQAIAB0AG8AIABhAG4AbwB0AGgAZQByACAAcwBlAHIAdgBpAGMAZQAgAHQAaABhAG4AIAB0AGgAZQAgAGYAaQBsAGUALQBiAHIAbwB3AHMAZQByAC4A"), ex);
					break;
			}				
		}
		
		private void CheckReply(MessageType status, System.IO.Stream obexstream, bool blockCalling) {
			switch(status) {
				case MessageType.Abort: 
					byte[] nFinal = new byte[3];
					nFinal[0] = (byte)MessageType.Success;
					nFinal[2] = 3;
					WriteAll(obexstream, nFinal);
					break;
				case MessageType.Forbidden: 
					if(blockCalling) {
						throw new ObexException(ErrorCode.SecurityAbort, StringDecoder.Decode("VAByAGEAbgBzAGYAZQByACAAdwBhAHMAIABhAGIAbwByAHQAZQBkACAAZgBvAHIAIABzAGUAYwB1AHIAaQB0AHkAIAByAGUAYQBzAG8AbgBzAC4A"));
					} else { 
						CallError(ErrorCode.SecurityAbort, null);
						return;
					}
				default :
					try {
						CheckOpcode(status);
					} catch(ObexException) {
						if(blockCalling) {
							throw;
						} else {
							CallError(ErrorCode.SendDenied, null);
							return;
						}						
					}
					break;
			}
		}

		private void CheckOpcode(MessageType opcode) {
			switch(opcode) {	
				case MessageType.BadRequest:
					throw new ObexException(ErrorCode.BadRequest, StringDecoder.Decode("UwBlAHIAdgBlAHIAIABkAGkAZAAgAG4AbwB0ACAAdQBuAGQAZQByAHMAdABhAG4AZAAgAHIAZQBxAHUAZQBzAHQALgA="));
				case MessageType.Forbidden:
					throw new ObexException(ErrorCode.Forbidden, StringDecoder.Decode("UwBlAHIAdgBlAHIAIAB1AG4AZABlAHIAcwB0AG8AbwBkACAAcgBlAHEAdQBlAHMAdAAgAGIAdQB0ACAAcgBlAGYAdQBzAGUAcwAgAHQAbwAgAGUAeABlAGMAdQB0AGUALgA="));
				case MessageType.InternalServerError:
					throw new ObexException(ErrorCode.InternalServerError, StringDecoder.Decode("UgBlAHEAdQBlAHMAdAAgAGMAYQB1AHMAZQBkACAAYQBuACAAaQBuAHQAZQByAG4AYQBsACAAcwBlAHIAdgBlAHIAIABlAHIAcgBvAHIALgA="));
				case MessageType.NotFound:
					throw new ObexException(ErrorCode.NotFound, StringDecoder.Decode("RgBpAGwAZQAgAG8AcgAgAGYAbwBsAGQAZQByACAAbgBvAHQAIABmAG8AdQBuAGQAIABvAG4AIAByAGUAbQBvAHQAZQAgAGQAZQB2AGkAYwBlAC4A"));
				case MessageType.PreconditionFailed:
					throw new ObexException(ErrorCode.DeleteDirectoryFailed, StringDecoder.Decode("VABoAGUAIAByAGUAbQBvAHQAZQAgAE8AYgBlAHgAIABzAGUAcgB2AGUAcgAgAG8AbgBsAHkAIABzAHUAcABwAG8AcgB0ACAAZABlAGwAZQB0AGkAbwBuACAAbwBmACAAZQBtAHAAdAB5ACAAZgBvAGwAZABlAHIAcwAuACAARABlAGwAZQB0AGUAIAB0AGgAZQAgAGYAaQBsAGUAcwAgAGkAbgBzAGkAZABlACAAYgBlAGYAbwByAGUAIABkAGUAbABlAHQAaQBuAGcAIAB0AGgAZQAgAGYAbwBsAGQAZQByACAAaQB0AHMAZQBsAGYALgA="), null);
				case MessageType.NotImplemented:
					throw new ObexException(ErrorCode.NotImplemented, StringDecoder.Decode("UwBlAHIAdgBlAHIAIABoAGEAdgBlACAAbgBvAHQAIABpAG0AcABsAGUAbQBlAG4AdABlAGQAIAB0AGgAYQB0ACAAbwBwAGUAcgBhAHQAaQBvAG4ALgA="));
				case MessageType.RequestTimeout:
					throw new ObexException(ErrorCode.Timeout, StringDecoder.Decode("UwBlAHIAdgBlAHIAIABkAGkAZAAgAG4AbwB0ACAAdQBuAGQAZQByAHMAdABhAG4AZAAgAHIAZQBxAHUAZQBzAHQALgA="));
				case MessageType.DatabaseFull:
					throw new ObexException(ErrorCode.DatabaseFull, StringDecoder.Decode("UwBlAHIAdgBlAHIAIABjAG8AdQBsAGQAIABuAG8AdAAgAGgAYQBuAGQAbABlACAAbQBvAHIAZQAgAGQAYQB0AGEALgA="));
				case MessageType.Unauthorized:
					throw new ObexException(ErrorCode.Forbidden, StringDecoder.Decode("UwBlAHIAdgBlAHIAIABkAGkAZAAgAG4AbwB0ACAAdQBuAGQAZQByAHMAdABhAG4AZAAgAHIAZQBxAHUAZQBzAHQALgA="));
				case MessageType.NotAcceptable:
					throw new ObexException(ErrorCode.NotAcceptable, StringDecoder.Decode("UwBlAHIAdgBlAHIAIABkAGkAZAAgAG4AbwB0ACAAYQBjAGMAZQBwAHQAIAB0AGgAZQAgAHQAcgBhAG4AcwBmAGUAcgAgAHIAZQBxAHUAZQBzAHQALgA="));
				case MessageType.UnsupportedMediaType:
					throw new ObexException(ErrorCode.UnsupportedMediaType, StringDecoder.Decode("UwBlAHIAdgBlAHIAIABkAGkAZAAgAG4AbwB0ACAAYQBsAGwAbwB3ACAAdABoAGkAcwAgAHQAeQBwAGUAIABvAGYAIABtAGUAZABpAGEAIAB0AG8AIABiAGUAIABzAHQAbwByAGUAZAAuACAAVABoAGkAcwAgAGkAcwAgAG8AZgB0AGUAbgAgAGQAdQBlACAAdABvACAAdABoAGUAIABkAGUAdgBpAGMAZQAgAGIAZQBpAG4AZwAgAHUAbgBhAGIAbABlACAAdABvACAAcAByAG8AcABlAHIAbAB5ACAAZABpAHMAcABsAGEAeQAgAG8AcgAgAG8AdQB0AHAAdQB0ACAAdABoAGkAcwAgAHQAeQBwAGUAIABvAGYAIABtAGUAZABpAGEALgA="));
				case MessageType.Continue:
					break;
				case MessageType.Success:
					break;
				case MessageType.Abort:
					LastErrorCode = ErrorCode.Aborted;
					throw new ObexException(ErrorCode.Aborted, StringDecoder.Decode("UwBlAHIAdgBlAHIAIABhAGIAbwByAHQAZQBkACAAdABoAGUAIABvAHAAZQByAGEAdABpAG8AbgAuAA=="));
				case MessageType.Conflict:
					LastErrorCode = ErrorCode.Conflict;
					throw new ObexException(ErrorCode.Conflict, StringDecoder.Decode("TwBwAGUAcgBhAHQAaQBvAG4AIABjAGEAdQBzAGUAZAAgAGEAIABjAG8AbgBmAGwAaQBjAHQAIABpAG4AIABzAGUAcgB2AGUAcgAuACAAVABoAGkAcwAgAGMAYQBuACAAZQBpAHQAaABlAHIAIABiAGUAIABkAHUAZQAgAHQAbwAgAHMAZQByAHYAZQByACAAYgBlAGkAbgBnACAAYgB1AHMAeQAgAG8AcgAgAGEAIABzAGgAYQByAGkAbgBnACAAdgBpAG8AbABhAHQAaQBvAG4ALgA="));
				default:
					throw new ObexException(ErrorCode.BadRequest, StringDecoder.Decode("UgBlAG0AbwB0AGUAIABPAGIAZQB4ACAAcwBlAHIAdgBpAGMAZQAgAGEAbgBzAHcAZQByAGUAZAAgAHMAbwBtAGUAdABoAGkAbgBnACAAdwBlACAAZABpAGQAIABuAG8AdAAgAHUAbgBkAGUAcgBzAHQAYQBuAGQALgAgACgA") + string.Format(StringDecoder.Decode("ewAwADoAeAAyAH0A"), (int)opcode) + StringDecoder.Decode("KQA="));
			}
		}

		private void CreateFileList(string xml) {
			if(xml.Length > 0) {
				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;

				int p1, p2;
				p1 = xml.IndexOf(StringDecoder.Decode("PgA="));
				p2 = xml.IndexOf(StringDecoder.Decode("PABmAG8AbABkAGUAcgAtAGwAaQBzAHQAaQBuAGcAIAB2AGUAcgBzAGkAbwBuAD0AIgAxAC4AMAAiAD4A"));
				if(p2 == -1)
					p2 = xml.IndexOf("");
				if(p1 != -1 && p2 != -1 && p2 > p1)
					xml = xml.Remove(p1+1, p2-(p1+1));
				p2 = xml.IndexOf(StringDecoder.Decode("PAAvAGYAbwBsAGQAZQByAC0AbABpAHMAdABpAG4AZwA+AA==")) + StringDecoder.Decode("PAAvAGYAbwBsAGQAZQByAC0AbABpAHMAdABpAG4AZwA+AA==").Length;
				xml = xml.Remove(p2, xml.Length - (p2));
				doc.LoadXml(xml);
				
				XmlNodeList folder = doc.GetElementsByTagName("folder");
				XmlNodeList file = doc.GetElementsByTagName("file");
				lock(threadlock) {
					items.Clear();

					for(int i = 0; i < folder.Count; i++) {
						if(folder.Count > 0) {
							XmlNode node = folder.Item(i);
							FileFolder item = new FileFolder(node);
							items.Add(item);
						}
					}
					for(int i = 0; i < file.Count; i++) {
						if(file.Count > 0) {
							XmlNode node = file.Item(i);
							FileFolder item = new FileFolder(node);
							items.Add(item);
						}
					}
				}
			}
		}
		
		internal void WriteAll(System.IO.Stream Stream, byte[] buf) {
			Stream.Write(buf, 0, buf.Length);
			Stream.Flush();
		}
		#endregion		
	}
}
