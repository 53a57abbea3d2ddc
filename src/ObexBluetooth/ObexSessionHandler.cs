/*
 * Runs the server side of one OBEX session over a Bluetooth session stream, reading one request
 * packet at a time and queuing reply packets. ProcessPackets loops on a thread-pool work item: it
 * reads a request into currentPacket, dispatches on its opcode to a Handle method, and writes the
 * head of outgoingPackets back to the stream. Each handler asks a subscribed event for a Response
 * and maps it to an OBEX reply code. Put and Get bodies pass through transferStream, which is
 * shared with a second work item that runs the putRequested or getRequested handler while packets
 * keep flowing. For Put, the putDone event and putAnswer carry that worker's result back to the
 * packet loop.
 */
using Privitix.BlueTools;
using Privitix.Protocols.Obex;
using Privitix.Protocols.Obex.OBEXService;
using ObexPacketCodec;
using ObexTransfers;
using System;
using System.Collections;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using ObexHeaderId = ObexHeaders.ObexHeaderId;
using ErrorCode = Privitix.Protocols.Obex.ErrorCode;

namespace ObexBluetooth {
    
    internal partial class ObexSessionHandler {
        
        /// <summary>
        /// Each event below uses synchronized add and remove accessors, so subscriptions take a
        /// lock on this instance. The handlers are later invoked by reading the backing field
        /// directly, without that lock.
        /// </summary>
        internal event ObexErrorHandler ErrorOccurred {
            [MethodImpl (MethodImplOptions.Synchronized)]
            add {
                errorOccurred += value;
            }
            [MethodImpl (MethodImplOptions.Synchronized)]
            remove {
                errorOccurred -= value;
            }
        }
        
        internal event ObexRequestHandler Connecting {
            [MethodImpl (MethodImplOptions.Synchronized)]
            add {
                connecting += value;
            }
            [MethodImpl (MethodImplOptions.Synchronized)]
            remove {
                connecting -= value;
            }
        }
        
        internal event ObexRequestHandler Disconnecting {
            [MethodImpl (MethodImplOptions.Synchronized)]
            add {
                disconnecting += value;
            }
            [MethodImpl (MethodImplOptions.Synchronized)]
            remove {
                disconnecting -= value;
            }
        }
        
        internal event ObexRequestHandler Authorizing {
            [MethodImpl (MethodImplOptions.Synchronized)]
            add {
                authorizing += value;
            }
            [MethodImpl (MethodImplOptions.Synchronized)]
            remove {
                authorizing -= value;
            }
        }
        
        internal event ObexTransferHandler PutRequested {
            [MethodImpl (MethodImplOptions.Synchronized)]
            add {
                putRequested += value;
            }
            [MethodImpl (MethodImplOptions.Synchronized)]
            remove {
                putRequested -= value;
            }
        }
        
        internal event ObexTransferHandler GetRequested {
            [MethodImpl (MethodImplOptions.Synchronized)]
            add {
                getRequested += value;
            }
            [MethodImpl (MethodImplOptions.Synchronized)]
            remove {
                getRequested -= value;
            }
        }
        
        internal event ObexFolderHandler SetPathRequested {
            [MethodImpl (MethodImplOptions.Synchronized)]
            add {
                setPathRequested += value;
            }
            [MethodImpl (MethodImplOptions.Synchronized)]
            remove {
                setPathRequested -= value;
            }
        }
        
        internal event ObexItemHandler ItemRequested {
            [MethodImpl (MethodImplOptions.Synchronized)]
            add {
                itemRequested += value;
            }
            [MethodImpl (MethodImplOptions.Synchronized)]
            remove {
                itemRequested -= value;
            }
        }
        
        internal event ObexFolderHandler CreateFolderRequested {
            [MethodImpl (MethodImplOptions.Synchronized)]
            add {
                createFolderRequested += value;
            }
            [MethodImpl (MethodImplOptions.Synchronized)]
            remove {
                createFolderRequested -= value;
            }
        }
        
        internal event ObexListingHandler ListRequested {
            [MethodImpl (MethodImplOptions.Synchronized)]
            add {
                listRequested += value;
            }
            [MethodImpl (MethodImplOptions.Synchronized)]
            remove {
                listRequested -= value;
            }
        }

        /// <summary>
        /// Backing delegates for the events above. A null field means no subscriber, and each
        /// Handle method checks for that before it calls the delegate.
        /// </summary>
        private ObexErrorHandler errorOccurred;
        
        private ObexRequestHandler connecting;
        
        private ObexRequestHandler disconnecting;
        
        private ObexRequestHandler authorizing;
        
        private ObexTransferHandler putRequested;
        
        private ObexTransferHandler getRequested;
        
        private ObexFolderHandler setPathRequested;
        
        private ObexItemHandler itemRequested;
        
        private ObexFolderHandler createFolderRequested;
        
        private ObexListingHandler listRequested;
        
        /// <summary>
        /// FIFO queue of reply packets. ProcessPackets writes and removes at most one entry per
        /// request it reads, so anything queued after that waits for a later request.
        /// </summary>
        private ArrayList outgoingPackets = null;
        
        /// <summary>
        /// File being transferred by the current Put or Get. It is built from CurrentFolder.Path, a
        /// decoded string and the request's Name, and it is passed to the putRequested or
        /// getRequested handler.
        /// </summary>
        private ObexFile currentFile;
        
        /// <summary>
        /// Buffer shared between the packet loop and the transfer work item. The loop writes Put
        /// bodies into it and reads Get bodies out of it. A new instance is created at the start of
        /// each transfer and each listing.
        /// </summary>
        private ObexStream transferStream;
        
        /// <summary>
        /// Reply sent when a PutFinal arrives. It starts as Success, and the Put worker replaces it
        /// with NotFound or BadRequest when the handler refuses.
        /// </summary>
        private ObexPacketBuilder putAnswer;
        
        /// <summary>
        /// Created signaled, so a PutFinal with no Put worker in flight does not block.
        /// HandlePutRequest resets it when a transfer starts, and RunWorkItem sets it once
        /// putRequested returns.
        /// </summary>
        private ManualResetEvent putDone = new ManualResetEvent(true);
        
        /// <summary>
        /// Set by the Get worker only when getRequested refuses. When it is non-null, HandleGet
        /// sends it in place of the final Success packet.
        /// </summary>
        private ObexPacketBuilder getAnswer;

        private Stream stream = null;
        
        private Session session = null;
        
        private ObexSession obexSession = null;
        
        private RemoteDevice remoteDevice = null;

        /// <summary>
        /// Request packet read in the current loop iteration. Every Handle method reads its headers
        /// from here.
        /// </summary>
        private ObexPacketBuilder currentPacket = null;
        
        /// <summary>
        /// Maximum packet size offered by the client in its Connect request, after conversion from
        /// network byte order.
        /// </summary>
        private ushort clientPacketSize = 0;
        
        /// <summary>
        /// Number of packets in the current multi-packet Put or Get. Zero means the next Put packet
        /// starts a new upload, and in HandleGet zero selects the header-only first reply.
        /// </summary>
        private int packetCount = 0;
        
        /// <summary>
        /// Loop condition of ProcessPackets. Disconnect, Shutdown and RaiseError (when it has a
        /// subscriber) clear it. The loop only sees the change at its next check, after the current
        /// reply is written.
        /// </summary>
        private bool running = false;
        
        /// <summary>
        /// Negotiated packet size: the smaller of the client's offer and ObexService.MaxBufferSize.
        /// HandleGet sizes its read buffer from it.
        /// </summary>
        private ushort maxPacketSize = 0;
        
        /// <summary>
        /// Held for the whole ProcessPackets loop, so only one loop runs for this handler at a time
        /// even if StartWorker is called twice.
        /// </summary>
        private object processLock = new object();
        
        /// <summary>
        /// Running byte count for the current transfer, reset to zero when a Get or Put finishes.
        /// It is only printed in verbose output.
        /// </summary>
        private int bytesTransferred = 0;
        
        private bool verbose = false;
        
        /// <summary>
        /// Type header value that marks a GetFinal as a folder-listing request. It is compared byte
        /// for byte, so the request's Type header must have the same length and content.
        /// </summary>
        private static byte[] folderListingType;
        
        private ObexServiceType serviceType;
        
        /// <summary>
        /// Captures the session's stream and remote device and creates the ObexSession object that
        /// is passed to every event handler. StartWorker must be called afterwards to begin reading
        /// requests.
        /// </summary>
        internal ObexSessionHandler(Session session, ObexFolder rootFolder, ObexServiceType obexServiceType) {
            this.session = session;
            this.remoteDevice = this.session.RemoteDevice;
            this.obexSession = new ObexSession(rootFolder, this.remoteDevice);
            this.stream = session.Stream;
            this.transferStream = new ObexStream();
            this.serviceType = obexServiceType;
            this.outgoingPackets = new ArrayList();
        }
        
        /// <summary>
        /// Fills the listing type constant once for all instances.
        /// </summary>
        static ObexSessionHandler() {
            ObexSessionHandler.folderListingType = new byte[] {
                    120,
                    45,
                    111,
                    98,
                    101,
                    120,
                    47,
                    102,
                    111,
                    108,
                    100,
                    101,
                    114,
                    45,
                    108,
                    105,
                    115,
                    116,
                    105,
                    110,
                    103,
                    0};
        }
        
        private ushort GetClientPacketSize() {
            return this.clientPacketSize;
        }
        
        private void SetClientPacketSize(ushort size) {
            this.clientPacketSize = size;
        }
        
        internal int GetConnectionId() {
            return this.obexSession.ConnectionID;
        }
        
        internal Stream GetStream() {
            return this.stream;
        }
        
        /// <summary>
        /// Sets running before queuing the work item, so the loop's first check passes. The Process
        /// kind makes RunWorkItem enter ProcessPackets.
        /// </summary>
        internal void StartWorker() {
            this.running = true;
            ThreadPool.QueueUserWorkItem(new WaitCallback(this.RunWorkItem), WorkItemKind.Process);
        }
        
        /// <summary>
        /// Loop body: read a request, dispatch it by opcode, then write one queued reply. If no
        /// reply is queued, or the stream is gone, an error is raised instead. Reading errors end
        /// the loop and abort any transfer.
        /// </summary>
        private void ProcessPackets() {
            while (this.running) {
                ObexPacketBuilder response;
                try {
                    // The stream is fetched from the session on each pass, so a null stream ends
                    // the loop quietly without raising an error.
                    this.stream = this.session.Stream;
                    if (this.stream == null) {
                        return;
                    }
                    // Builds the next request packet from the stream. The thread stays here until
                    // a packet has been read or an exception is thrown.
                    this.currentPacket = new ObexPacketBuilder(this.stream, -1);
                }
                catch (ObjectDisposedException) {
                    this.transferStream.Abort = true;
                    this.RaiseError(ErrorCode.StreamError, StringDecoder.Decode("TwBiAGoAZQBjAHQAIABEAGkAcwBwAG8AcwBlAGQAOgA=") +
                                this.obexSession.RemoteDevice.Name + StringDecoder.Decode("IABiAHIAbwBrAGUAIAB0AGgAZQAgAG8AYgBlAHgAIABzAHQAcgBlAGEAbQA="));
                    return;
                }
                catch (Exception ex) {
                    Console.WriteLine(ex.Message);
                    this.transferStream.Abort = true;
                    this.RaiseError(ErrorCode.StreamError, ex.Message);
                    return;
                }
                if (this.currentPacket != null) {
                    if (this.verbose) {
                        Console.WriteLine(StringDecoder.Decode("UgBYADoAIAA=") + this.currentPacket.Opcode().ToString());
                    }
                    switch (this.currentPacket.Opcode()) {
                        // Abort is decided by the authorizing handler. SUCCESS resets packetCount,
                        // aborts the transfer stream and acknowledges. DENIED queues nothing. Any
                        // other value acknowledges without aborting. With no authorizing
                        // subscriber nothing is queued either, so the send step below raises an
                        // error.
                        case MessageType.Abort:
                            if (this.authorizing != null) {
                                switch (this.authorizing(this.obexSession)) {
                                    case Privitix.Protocols.Obex.OBEXService.Response.SUCCESS:
                                        if (this.verbose) {
                                            Console.WriteLine(StringDecoder.Decode(""));
                                        }
                                        this.packetCount = 0;
                                        if (this.transferStream != null) {
                                            this.transferStream.Abort = true;
                                        }
                                        this.outgoingPackets.Add(new ObexPacketBuilder(MessageType.Success));
                                        break;
                                    case Privitix.Protocols.Obex.OBEXService.Response.DENIED:
                                        break;
                                    default:
                                        this.outgoingPackets.Add(new ObexPacketBuilder(MessageType.Success));
                                        break;
                                }
                            }
                            break;
                        case MessageType.Connect:
                            this.HandleConnect();
                            break;
                        case MessageType.Disconnect:
                            this.HandleDisconnect();
                            break;
                        case MessageType.SetPath:
                            this.HandleSetPath();
                            break;
                        // A GetFinal with a Type header is served only when that header equals the
                        // listing type; any other type gets NotImplemented. Without a Type header
                        // it is treated as a plain Get.
                        case MessageType.GetFinal:
                            if (this.currentPacket.HasHeader(ObexHeaderId.Type)) {
                                if (this.BytesEqual(this.currentPacket.GetHeaderBytes(ObexHeaderId.Type), ObexSessionHandler.folderListingType)) {
                                    this.HandleFolderListing();
                                }
                                else {
                                    this.outgoingPackets.Add(new ObexPacketBuilder(MessageType.NotImplemented));
                                }
                            }
                            else {
                                this.HandleGet();
                            }
                            break;
                        case MessageType.Get:
                            this.HandleGet();
                            break;
                        // Both Put opcodes go to one handler, which tells them apart by opcode to
                        // decide whether the upload is finished.
                        case MessageType.PutFinal:
                            this.HandlePutRequest();
                            break;
                        case MessageType.Put:
                            this.HandlePutRequest();
                            break;
                        // Session requests and any unlisted opcode get NotImplemented, so every
                        // such request still produces one reply.
                        case MessageType.Session:
                            this.outgoingPackets.Add(new ObexPacketBuilder(MessageType.NotImplemented));
                            break;
                        default:
                            this.outgoingPackets.Add(new ObexPacketBuilder(MessageType.NotImplemented));
                            break;
                    }
                }
                // Only the oldest queued reply is sent. For example, if a handler queued two
                // packets, the second is sent after the next request arrives.
                if (this.outgoingPackets.Count > 0 && this.stream != null) {
                    try {
                        response = ((ObexPacketBuilder)(this.outgoingPackets[0]));
                        if (this.verbose) {
                            Console.WriteLine(this.bytesTransferred.ToString() + StringDecoder.Decode(""));
                        }
                        if (this.verbose) {
                            Console.WriteLine(StringDecoder.Decode("UABhAGMAawBhAGcAZQAgAG4AbwAgAA==") + this.packetCount.ToString());
                        }
                        if (this.verbose) {
                            Console.WriteLine(StringDecoder.Decode("VABYADoAIAA=") + response.Opcode().ToString());
                        }
                        // Build serializes the packet, and Length gives the number of bytes of
                        // that result to write.
                        this.stream.Write(response.Build(), 0, response.Length());
                        this.stream.Flush();
                        // The entry is removed only after Write and Flush succeed. If writing
                        // throws, the packet stays at the head of the queue for the next pass.
                        this.outgoingPackets.RemoveAt(0);
                    }
                    catch {
                        this.RaiseError(ErrorCode.StreamError, StringDecoder.Decode("UwB0AHIAZQBhAG0AIABuAG8AdAAgAG8AcABlAG4A"));
                    }
                }
                else {
                    if (this.stream == null) {
                        this.RaiseError(ErrorCode.StreamError, StringDecoder.Decode("UwB0AHIAZQBhAG0AIABuAG8AdAAgAG8AcABlAG4A"));
                    }
                    else {
                        this.RaiseError(ErrorCode.StreamError, StringDecoder.Decode("VQBuAGsAbgBvAHcAbgAgAHMAeQBzAHQAZQBtACAAZQByAHIAbwByAA=="));
                    }
                }
            }
        }
        
        /// <summary>
        /// Records the client's packet size, negotiates maxPacketSize, and replies according to the
        /// connecting handler. The reply always advertises ObexService.MaxBufferSize, not the
        /// negotiated value.
        /// </summary>
        private void HandleConnect() {
            byte[] clientPacketSizeBytes = this.currentPacket.GetHeaderBytes(ObexHeaderId.MaxPacketSize);
            // OBEX sends the size big-endian. For example, bytes 0x04 0x00 read as 0x0004 on a
            // little-endian host, and the swap turns that into 0x0400, which is 1024.
            this.SetClientPacketSize(this.SwapUInt16(BitConverter.ToUInt16(clientPacketSizeBytes, 0)));
            byte[] target;
            ObexPacketBuilder packet;
            // The negotiated size is the smaller value. For example, if MaxBufferSize were 4096
            // and the client offered 8192, both maxPacketSize and ClientBufferSize become 4096; an
            // offer of 1024 would be kept as 1024.
            if (ObexService.MaxBufferSize < this.GetClientPacketSize()) {
                this.maxPacketSize = ObexService.MaxBufferSize;
                this.obexSession.ClientBufferSize = ObexService.MaxBufferSize;
            }
            else {
                this.maxPacketSize = this.GetClientPacketSize();
                this.obexSession.ClientBufferSize = this.GetClientPacketSize();
            }
            // Only SUCCESS and DENIED queue a reply. Any other return value leaves the queue
            // empty, and the loop then raises an error.
            if (this.connecting != null) {
                switch (this.connecting(this.obexSession)) {
                    case Privitix.Protocols.Obex.OBEXService.Response.SUCCESS:
                        target = this.currentPacket.GetHeaderBytes(ObexHeaderId.Target);
                        packet = new ObexPacketBuilder(MessageType.Success);
                        // Version byte 0x10 is OBEX 1.0, followed by zero flags and the big-endian
                        // maximum packet size that make up the Connect response fields.
                        packet.SetHeaderBytes(ObexHeaderId.Version, new byte[] {
                                    16});
                        packet.SetHeaderBytes(ObexHeaderId.Flags, new byte[] {
                                    0});
                        packet.SetHeaderBytes(ObexHeaderId.MaxPacketSize, BitConverter.GetBytes(
                                    this.SwapUInt16(ObexService.MaxBufferSize)));
                        // Only the FTP service adds ConnectionId and echoes the client's Target
                        // bytes back as the Who header.
                        if (this.serviceType == ObexServiceType.ObexFTP) {
                            packet.SetHeaderBytes(ObexHeaderId.ConnectionId, BitConverter.GetBytes(this.obexSession.ConnectionID));
                            packet.SetHeaderBytes(ObexHeaderId.Who, target);
                        }
                        this.outgoingPackets.Add(packet);
                        break;
                    case Privitix.Protocols.Obex.OBEXService.Response.DENIED:
                        packet = new ObexPacketBuilder(MessageType.Forbidden);
                        packet.SetHeaderBytes(ObexHeaderId.Version, new byte[] {
                                    16});
                        packet.SetHeaderBytes(ObexHeaderId.Flags, new byte[] {
                                    0});
                        this.outgoingPackets.Add(packet);
                        break;
                }
            }
            else {
                this.outgoingPackets.Add(new ObexPacketBuilder(MessageType.InternalServerError));
                this.RaiseError(ErrorCode.InternalServerError, StringDecoder.Decode(
                            "TgBvACAAYwBvAG4AbgBlAGMAdABpAG8AbgAgAGgAYQBuAGQAbABlAHIAIABtAGUAdABoAG8AZAA="));
            }
        }
        
        /// <summary>
        /// SUCCESS and any value other than DENIED acknowledge and clear running, so the loop ends
        /// right after this reply is written. DENIED keeps the session open and replies with an
        /// Abort opcode. With no subscriber nothing is queued.
        /// </summary>
        private void HandleDisconnect() {
            if (this.disconnecting != null) {
                switch (this.disconnecting(this.obexSession)) {
                    case Privitix.Protocols.Obex.OBEXService.Response.SUCCESS:
                        this.outgoingPackets.Add(new ObexPacketBuilder(MessageType.Success));
                        this.running = false;
                        break;
                    case Privitix.Protocols.Obex.OBEXService.Response.DENIED:
                        this.outgoingPackets.Add(new ObexPacketBuilder(MessageType.Abort));
                        break;
                    default:
                        this.outgoingPackets.Add(new ObexPacketBuilder(MessageType.Success));
                        this.running = false;
                        break;
                }
            }
        }
        
        /// <summary>
        /// SetPath is answered only when both setPathRequested and createFolderRequested have
        /// subscribers; otherwise nothing is queued. The flags byte picks the operation, and each
        /// handler result is mapped to a reply code, with unknown values sent as Forbidden.
        /// </summary>
        private void HandleSetPath() {
            byte[] flagBytes;
            byte[] nameBytes;
            UnicodeEncoding encoding;
            string name;
            ObexFolder folder;
            if (this.setPathRequested != null && this.createFolderRequested != null) {
                flagBytes = this.currentPacket.GetHeaderBytes(ObexHeaderId.Flags);
                nameBytes = this.currentPacket.GetHeaderBytes(ObexHeaderId.Name);
                byte flags = flagBytes[0];
                // In the OBEX SetPath flags, bit 0 means back up one level and bit 1 means do not
                // create the folder. Values 0, 2 and 3 are handled here; value 1 falls through and
                // queues no reply.
                switch (flags) {
                    // Flags 0: build a child folder of CurrentFolder from Name and ask
                    // createFolderRequested to create it.
                    case 0:
                        encoding = new UnicodeEncoding(true, false);
                        // The Name header is UTF-16 big-endian, and its last two bytes are a null
                        // terminator that is dropped. For example, bytes 00 61 00 00 decode to
                        // "a".
                        name = encoding.GetString(nameBytes, 0, (nameBytes.Length - 2));
                        if (!this.IsPlainName(name)) {
                            this.outgoingPackets.Add(new ObexPacketBuilder(MessageType.BadRequest));
                            break;
                        }
                        // The folder's path is CurrentFolder.Path, a decoded string and the name.
                        // ParrentFolder links the new folder back to the current one.
                        folder = new ObexFolder(name, ((this.obexSession.CurrentFolder.Path + StringDecoder.Decode("XAA=")) + name));
                        folder.ParrentFolder = this.obexSession.CurrentFolder;
                        switch (this.createFolderRequested(this.obexSession, folder)) {
                            case Privitix.Protocols.Obex.OBEXService.Response.SUCCESS:
                            case Privitix.Protocols.Obex.OBEXService.Response.ACCEPTED:
                                ObexPacketBuilder created = new ObexPacketBuilder(MessageType.Success);
                                this.outgoingPackets.Add(created);
                                break;
                            case Privitix.Protocols.Obex.OBEXService.Response.BAD_REQUEST:
                                this.outgoingPackets.Add(new ObexPacketBuilder(MessageType.BadRequest));
                                break;
                            case Privitix.Protocols.Obex.OBEXService.Response.DENIED:
                                this.outgoingPackets.Add(new ObexPacketBuilder(MessageType.Forbidden));
                                break;
                            case Privitix.Protocols.Obex.OBEXService.Response.REQUEST_TIME_OUT:
                                this.outgoingPackets.Add(new ObexPacketBuilder(MessageType.RequestTimeout));
                                break;
                            case Privitix.Protocols.Obex.OBEXService.Response.INTERNAL_SERVER_ERROR:
                                this.outgoingPackets.Add(new ObexPacketBuilder(MessageType.InternalServerError));
                                break;
                            case Privitix.Protocols.Obex.OBEXService.Response.NOT_FOUND:
                                this.outgoingPackets.Add(new ObexPacketBuilder(MessageType.NotFound));
                                break;
                            default:
                                this.outgoingPackets.Add(new ObexPacketBuilder(MessageType.Forbidden));
                                break;
                        }
                        break;
                    // Flags 2: move into a named child of CurrentFolder. An empty Name header
                    // means going back to ObexService.RootFolder.
                    case 2:
                        folder = null;
                        if (nameBytes.Length > 0) {
                            encoding = new UnicodeEncoding(true, false);
                            name = encoding.GetString(nameBytes, 0, (nameBytes.Length - 2));
                            if (!this.IsPlainName(name)) {
                                this.outgoingPackets.Add(new ObexPacketBuilder(MessageType.BadRequest));
                                break;
                            }
                            folder = new ObexFolder(name, ((this.obexSession.CurrentFolder.Path + StringDecoder.Decode("XAA=")) + name));
                            folder.ParrentFolder = this.obexSession.CurrentFolder;
                        }
                        else {
                            folder = ObexService.RootFolder;
                        }
                        switch (this.setPathRequested(this.obexSession, folder)) {
                            case Privitix.Protocols.Obex.OBEXService.Response.SUCCESS:
                            case Privitix.Protocols.Obex.OBEXService.Response.ACCEPTED:
                                ObexPacketBuilder changed = new ObexPacketBuilder(MessageType.Success);
                                this.outgoingPackets.Add(changed);
                                break;
                            case Privitix.Protocols.Obex.OBEXService.Response.BAD_REQUEST:
                                this.outgoingPackets.Add(new ObexPacketBuilder(MessageType.BadRequest));
                                break;
                            case Privitix.Protocols.Obex.OBEXService.Response.DENIED:
                                this.outgoingPackets.Add(new ObexPacketBuilder(MessageType.Forbidden));
                                break;
                            case Privitix.Protocols.Obex.OBEXService.Response.REQUEST_TIME_OUT:
                                this.outgoingPackets.Add(new ObexPacketBuilder(MessageType.RequestTimeout));
                                break;
                            case Privitix.Protocols.Obex.OBEXService.Response.INTERNAL_SERVER_ERROR:
                                this.outgoingPackets.Add(new ObexPacketBuilder(MessageType.InternalServerError));
                                break;
                            case Privitix.Protocols.Obex.OBEXService.Response.NOT_FOUND:
                                this.outgoingPackets.Add(new ObexPacketBuilder(MessageType.NotFound));
                                break;
                            default:
                                this.outgoingPackets.Add(new ObexPacketBuilder(MessageType.Forbidden));
                                break;
                        }
                        break;
                    // Flags 3: back up a level. A Name header gives a folder built from its whole
                    // text, with no terminator dropped, and CurrentFolder.ShortPath. Without a
                    // Name header the parent is used, or an empty folder when the current folder
                    // has none.
                    case 3:
                        folder = null;
                        if (this.currentPacket.HasHeader(ObexHeaderId.Name)) {
                            encoding = new UnicodeEncoding(true, false);
                            name = encoding.GetString(nameBytes, 0, nameBytes.Length);
                            if (name.Length > 0) {
                                folder = new ObexFolder(name, this.obexSession.CurrentFolder.ShortPath);
                            }
                            else {
                                folder = new ObexFolder("", "");
                            }
                        }
                        else {
                            if (this.obexSession.CurrentFolder.ParrentFolder != null) {
                                folder = this.obexSession.CurrentFolder.ParrentFolder;
                            }
                            else {
                                folder = new ObexFolder("", "");
                            }
                        }
                        switch (this.setPathRequested(this.obexSession, folder)) {
                            case Privitix.Protocols.Obex.OBEXService.Response.SUCCESS:
                            case Privitix.Protocols.Obex.OBEXService.Response.ACCEPTED:
                                ObexPacketBuilder movedUp = new ObexPacketBuilder(MessageType.Success);
                                this.outgoingPackets.Add(movedUp);
                                break;
                            case Privitix.Protocols.Obex.OBEXService.Response.BAD_REQUEST:
                                this.outgoingPackets.Add(new ObexPacketBuilder(MessageType.BadRequest));
                                break;
                            case Privitix.Protocols.Obex.OBEXService.Response.DENIED:
                                this.outgoingPackets.Add(new ObexPacketBuilder(MessageType.Forbidden));
                                break;
                            case Privitix.Protocols.Obex.OBEXService.Response.REQUEST_TIME_OUT:
                                this.outgoingPackets.Add(new ObexPacketBuilder(MessageType.RequestTimeout));
                                break;
                            case Privitix.Protocols.Obex.OBEXService.Response.INTERNAL_SERVER_ERROR:
                                this.outgoingPackets.Add(new ObexPacketBuilder(MessageType.InternalServerError));
                                break;
                            case Privitix.Protocols.Obex.OBEXService.Response.NOT_FOUND:
                                this.outgoingPackets.Add(new ObexPacketBuilder(MessageType.NotFound));
                                break;
                            default:
                                this.outgoingPackets.Add(new ObexPacketBuilder(MessageType.Forbidden));
                                break;
                        }
                        break;
                }
            }
        }
        
        /// <summary>
        /// Serves a folder-listing GetFinal. listRequested fills content, and the XML is written in
        /// full into a new transferStream. The first reply carries only Length and ConnectionId,
        /// and the body goes out in later Get requests through HandleGet. With no listRequested
        /// subscriber nothing is queued.
        /// </summary>
        private void HandleFolderListing() {
            if (this.listRequested != null) {
                ObexFolderContent content = new ObexFolderContent();
                switch (this.listRequested(this.obexSession, content)) {
                    case Privitix.Protocols.Obex.OBEXService.Response.SUCCESS:
                    case Privitix.Protocols.Obex.OBEXService.Response.ACCEPTED:
                        // getAnswer is cleared so that the end of the listing is answered with
                        // Success plus EndOfBody, not a refusal left over from an earlier Get.
                        this.transferStream = new ObexStream();
                        this.getAnswer = null;
                        this.transferStream.SetStreamOpen(false);
                        UTF8Encoding utf8 = new UTF8Encoding();
                        try {
                            // The listing is written and the stream closed before any reply is
                            // built, so Length below is the full byte count. Any failure while
                            // serializing or writing is answered as Forbidden.
                            byte[] listing = utf8.GetBytes(content.ToXml().InnerXml);
                            this.transferStream.Flush();
                            this.transferStream.Write(listing, 0, listing.Length);
                            this.transferStream.CloseStream();
                        }
                        catch (Exception) {
                            this.outgoingPackets.Add(new ObexPacketBuilder(MessageType.Forbidden));
                            break;
                        }
                        // packetCount becomes non-zero here, so the next Get request reads body
                        // chunks from the stream instead of sending another header-only reply.
                        ObexPacketBuilder packet = new ObexPacketBuilder(MessageType.Continue);
                        packet.SetHeaderBytes(ObexHeaderId.Length,
                                BitConverter.GetBytes(this.SwapUInt32(Convert.ToUInt32(this.transferStream.Length))));
                        packet.SetHeaderBytes(ObexHeaderId.ConnectionId,
                                BitConverter.GetBytes(this.obexSession.ConnectionID));
                        this.packetCount++;
                        this.outgoingPackets.Add(packet);
                        break;
                    case Privitix.Protocols.Obex.OBEXService.Response.BAD_REQUEST:
                        this.outgoingPackets.Add(new ObexPacketBuilder(MessageType.BadRequest));
                        break;
                    case Privitix.Protocols.Obex.OBEXService.Response.DENIED:
                        this.outgoingPackets.Add(new ObexPacketBuilder(MessageType.Forbidden));
                        break;
                    case Privitix.Protocols.Obex.OBEXService.Response.REQUEST_TIME_OUT:
                        this.outgoingPackets.Add(new ObexPacketBuilder(MessageType.RequestTimeout));
                        break;
                    case Privitix.Protocols.Obex.OBEXService.Response.INTERNAL_SERVER_ERROR:
                        this.outgoingPackets.Add(new ObexPacketBuilder(MessageType.InternalServerError));
                        break;
                    case Privitix.Protocols.Obex.OBEXService.Response.NOT_FOUND:
                        this.outgoingPackets.Add(new ObexPacketBuilder(MessageType.NotFound));
                        break;
                    default:
                        this.outgoingPackets.Add(new ObexPacketBuilder(MessageType.Forbidden));
                        break;
                }
            }
        }
        
        /// <summary>
        /// Drives a Get one request at a time. A request with a Name starts a new transfer and a
        /// worker that fills transferStream. The first reply carries headers only. Each later
        /// request returns the next chunk, until the stream reports completion and the final packet
        /// is sent.
        /// </summary>
        protected void HandleGet() {
            ObexPacketBuilder packet;
            // A Name header starts a new file transfer. Without one, the request continues
            // whatever transferStream currently holds, such as a folder listing.
            if (this.currentPacket.HasHeader(ObexHeaderId.Name)) {
                if (this.getRequested == null) {
                    this.outgoingPackets.Add(new ObexPacketBuilder(MessageType.InternalServerError));
                    return;
                }
                UnicodeEncoding encoding = new UnicodeEncoding(true, false);
                string name = encoding.GetString(this.currentPacket.GetHeaderBytes(ObexHeaderId.Name), 0,
                                    (this.currentPacket.GetHeaderBytes(ObexHeaderId.Name).Length - 2));
                if (!this.IsPlainName(name)) {
                    this.outgoingPackets.Add(new ObexPacketBuilder(MessageType.BadRequest));
                    return;
                }
                this.currentFile = new ObexFile(name, ((this.obexSession.CurrentFolder.Path + StringDecoder.Decode("XAA=")) + name));
                this.transferStream = new ObexStream();
                this.getAnswer = null;
                // The worker runs getRequested, which feeds transferStream while this thread goes
                // on answering requests.
                ThreadPool.QueueUserWorkItem(new WaitCallback(this.RunWorkItem), WorkItemKind.Get);
                this.packetCount = 0;
            }
            int read = 0;
            // Chunks are sized to the negotiated packet size minus 11. For example, with
            // maxPacketSize 1024 each Body chunk is at most 1013 bytes.
            byte[] buffer = new byte[this.maxPacketSize - 11];
            // Read results are added until something other than zero comes back. A positive count
            // is a chunk to send; a negative count ends the loop and is checked below together
            // with IsWriteComplete.
            if (this.packetCount != 0) {
                do {
                    read = read + this.transferStream.Read(buffer, 0, buffer.Length);
                }
                while (read == 0);
            }
            else {
                // First reply of a transfer: Continue with Length (only when the file size is
                // known and above zero), ConnectionId and an empty Body. It is queued only when no
                // earlier reply is still waiting.
                packet = new ObexPacketBuilder(MessageType.Continue);
                read = this.transferStream.Read(new byte[] {}, 0, 0);
                if (this.currentFile.Size > 0) {
                    uint size = this.SwapUInt32(Convert.ToUInt32(this.currentFile.Size));
                    byte[] sizeBytes = BitConverter.GetBytes(size);
                    packet.SetHeaderBytes(ObexHeaderId.Length, sizeBytes);
                }
                packet.SetHeaderBytes(ObexHeaderId.ConnectionId,
                        BitConverter.GetBytes(this.obexSession.ConnectionID));
                packet.SetHeaderBytes(ObexHeaderId.Body, new byte[] {});
                if (this.outgoingPackets.Count == 0) {
                    this.outgoingPackets.Add(packet);
                    this.packetCount++;
                }
            }
            // A positive read is copied into a packet of exactly that length, so the Body never
            // carries unused buffer bytes.
            if (read > 0) {
                byte[] chunk = this.CopyRange(buffer, 0, read);
                packet = new ObexPacketBuilder(MessageType.Continue);
                packet.SetHeaderBytes(ObexHeaderId.ConnectionId,
                        BitConverter.GetBytes(this.obexSession.ConnectionID));
                this.bytesTransferred = (this.bytesTransferred + chunk.Length);
                packet.SetHeaderBytes(ObexHeaderId.Body, chunk);
                this.outgoingPackets.Add(packet);
                this.packetCount++;
            }
            else {
                // The transfer finishes only when the writer has completed and the read returned a
                // negative count. Both counters are then reset, so the next Get starts fresh.
                if (this.transferStream.IsWriteComplete() && read < 0) {
                    packet = new ObexPacketBuilder(MessageType.Success);
                    packet.SetHeaderBytes(ObexHeaderId.EndOfBody, new byte[] {});
                    // A refusal from getRequested, stored in getAnswer, takes the place of the
                    // Success plus EndOfBody packet.
                    this.outgoingPackets.Add(this.getAnswer ?? packet);
                    this.packetCount = 0;
                    this.bytesTransferred = 0;
                }
            }
        }
        
        /// <summary>
        /// Handles Put and PutFinal. A final Put with no Body on a non-push service is routed to
        /// itemRequested (OBEX uses such a request to delete an object). Everything else is an
        /// upload: its body is streamed into transferStream while a worker runs putRequested, and
        /// the PutFinal reply waits for that worker.
        /// </summary>
        protected void HandlePutRequest() {
            string name = StringDecoder.Decode("");
            ObexPacketBuilder packet;
            if (this.currentPacket.HasHeader(ObexHeaderId.Name)) {
                byte[] nameBytes = this.currentPacket.GetHeaderBytes(ObexHeaderId.Name);
                UnicodeEncoding encoding = new UnicodeEncoding(true, false);
                // The name stays at its decoded default when there is no Name header. A name
                // containing a path separator, ".", or ".." is rejected with BadRequest before
                // anything else happens.
                name = encoding.GetString(nameBytes, 0, (nameBytes.Length - 2));
                if (!this.IsPlainName(name)) {
                    this.outgoingPackets.Add(new ObexPacketBuilder(MessageType.BadRequest));
                    return;
                }
            }
            // Any Body header, any non-final Put, and any request on the Object Push service count
            // as upload data.
            bool isUpload = this.currentPacket.HasHeader(ObexHeaderId.Body) || this.currentPacket.Opcode() == MessageType.Put || this.serviceType == ObexServiceType.ObexObjectPush;
            if (!isUpload) {
                // The item's path is built the same way as a file path. SUCCESS, NOT_FOUND and
                // INTERNAL_SERVER_ERROR map to their reply codes, and every other value is sent as
                // Forbidden. With no subscriber nothing is queued.
                if (this.itemRequested != null) {
                    ObexFolderItem item = new ObexFolderItem(name,
                                ((this.obexSession.CurrentFolder.Path + StringDecoder.Decode("XAA=")) + name));
                    switch (this.itemRequested(this.obexSession, item)) {
                        case Privitix.Protocols.Obex.OBEXService.Response.SUCCESS:
                            packet = new ObexPacketBuilder(MessageType.Success);
                            this.outgoingPackets.Add(packet);
                            break;
                        case Privitix.Protocols.Obex.OBEXService.Response.NOT_FOUND:
                            packet = new ObexPacketBuilder(MessageType.NotFound);
                            this.outgoingPackets.Add(packet);
                            break;
                        case Privitix.Protocols.Obex.OBEXService.Response.INTERNAL_SERVER_ERROR:
                            packet = new ObexPacketBuilder(MessageType.InternalServerError);
                            this.outgoingPackets.Add(packet);
                            break;
                        case Privitix.Protocols.Obex.OBEXService.Response.DENIED:
                        default:
                            packet = new ObexPacketBuilder(MessageType.Forbidden);
                            this.outgoingPackets.Add(packet);
                            break;
                    }
                }
            }
            else {
                // With no putRequested subscriber nothing is queued for the upload, and the loop
                // raises an error.
                if (this.putRequested != null) {
                    uint length = 0;
                    if (this.currentPacket.HasHeader(ObexHeaderId.Length)) {
                        byte[] lengthBytes = this.currentPacket.GetHeaderBytes(ObexHeaderId.Length);
                        length = this.SwapUInt32(BitConverter.ToUInt32(lengthBytes, 0));
                    }
                    // The first packet of an upload sets up a new stream and file, defaults the
                    // reply to Success, and arms putDone before the worker is queued, so a fast
                    // worker cannot signal before the reset.
                    if (this.packetCount == 0) {
                        this.transferStream = new ObexStream();
                        this.transferStream.SetWriteComplete(false);
                        this.currentFile = new ObexFile(name,
                                    ((this.obexSession.CurrentFolder.Path + StringDecoder.Decode("XAA=")) + name));
                        // The size comes from the Length header, or 0 when it is missing. For
                        // example, bytes 00 00 10 00 give 4096.
                        this.currentFile.Size = length;
                        if (this.verbose) {
                            Console.WriteLine(StringDecoder.Decode(
                                        "UwB0AGEAcgB0AGkAbgBnACAAdABoAHIAZQBhAGQA"));
                        }
                        this.putAnswer = new ObexPacketBuilder(MessageType.Success);
                        this.putDone.Reset();
                        ThreadPool.QueueUserWorkItem(new WaitCallback(this.RunWorkItem), WorkItemKind.Put);
                    }
                    // Body bytes go into the shared stream, where the putRequested handler
                    // consumes them on the worker thread.
                    if (this.currentPacket.HasHeader(ObexHeaderId.Body)) {
                        byte[] body = this.currentPacket.GetHeaderBytes(ObexHeaderId.Body);
                        if (this.verbose) {
                            this.bytesTransferred = (this.bytesTransferred + body.Length);
                        }
                        this.transferStream.Write(body, 0, body.Length);
                    }
                    // PutFinal closes the stream so the handler sees the end of the data. The loop
                    // then blocks until putDone is set, so putAnswer already holds the handler's
                    // verdict when it is queued.
                    if (this.currentPacket.Opcode() == MessageType.PutFinal) {
                        this.transferStream.CloseStream();
                        this.putDone.WaitOne();
                        this.packetCount = 0;
                        this.outgoingPackets.Add(this.putAnswer);
                        this.bytesTransferred = 0;
                    }
                    else {
                        // Intermediate packets are acknowledged with Continue, and the count keeps
                        // later packets from starting a new upload.
                        this.packetCount++;
                        packet = new ObexPacketBuilder(MessageType.Continue);
                        this.outgoingPackets.Add(packet);
                    }
                }
            }
        }
        
        /// <summary>
        /// Clears running only. The loop stops after the request it is reading has been handled and
        /// its reply written.
        /// </summary>
        internal virtual void Shutdown() {
            this.running = false;
            if (this.verbose) {
                Console.WriteLine(StringDecoder.Decode("UwBoAHUAdABpAG4AZwAgAGQAbwB3AG4AIAA=") + this.obexSession.RemoteDevice.Name);
            }
        }
        
        /// <summary>
        /// With no errorOccurred subscriber nothing happens, and running stays set. With a
        /// subscriber, the loop is stopped before the handler is invoked.
        /// </summary>
        private void RaiseError(ErrorCode code, string message) {
            if (this.errorOccurred != null) {
                this.running = false;
                this.errorOccurred(this.obexSession, this, new ObexException(code, message));
            }
        }
        
        /// <summary>
        /// Entry point for all three kinds of thread-pool work. Put and Get call the user handler
        /// with the shared file and stream; Process runs the packet loop.
        /// </summary>
        private void RunWorkItem(object state) {
            ObexPacketBuilder packet;
            lock (state) {
                // SUCCESS keeps the default Success reply. NOT_FOUND sets NotFound, and every
                // other value sets BadRequest; both close the stream. The handler's result is
                // recorded before the PutFinal reply is chosen.
                if (state.Equals(WorkItemKind.Put)) {
                    switch (this.putRequested(this.obexSession, this.currentFile, this.transferStream)) {
                        case Privitix.Protocols.Obex.OBEXService.Response.SUCCESS:
                            if (this.verbose) {
                                Console.WriteLine(StringDecoder.Decode(
                                            "VABoAHIAZQBhAGQAIABpAG4AIABQAFUAVAAgAGUAbgBkAGUAZAA="));
                            }
                            break;
                        case Privitix.Protocols.Obex.OBEXService.Response.NOT_FOUND:
                            packet = new ObexPacketBuilder(MessageType.NotFound);
                            this.putAnswer = packet;
                            this.transferStream.CloseStream();
                            break;
                        case Privitix.Protocols.Obex.OBEXService.Response.DENIED:
                        default:
                            packet = new ObexPacketBuilder(MessageType.BadRequest);
                            this.putAnswer = packet;
                            this.transferStream.CloseStream();
                            break;
                    }
                    // This releases a PutFinal waiting in HandlePutRequest, whatever the handler
                    // returned.
                    this.putDone.Set();
                }
                else if (state.Equals(WorkItemKind.Get)) {
                    switch (this.getRequested(this.obexSession, this.currentFile, this.transferStream)) {
                        case Privitix.Protocols.Obex.OBEXService.Response.SUCCESS:
                            if (this.verbose) {
                                Console.WriteLine(StringDecoder.Decode(
                                            "VABoAHIAZQBhAGQAIABpAG4AIABHAGUAdAAgAEUAbgBkAGUAZAAgAAoACgAKAA=="));
                            }
                            break;
                        case Privitix.Protocols.Obex.OBEXService.Response.NOT_FOUND:
                            packet = new ObexPacketBuilder(MessageType.NotFound);
                            this.getAnswer = packet;
                            this.transferStream.CloseStream();
                            break;
                        case Privitix.Protocols.Obex.OBEXService.Response.DENIED:
                        default:
                            packet = new ObexPacketBuilder(MessageType.BadRequest);
                            this.getAnswer = packet;
                            this.transferStream.CloseStream();
                            break;
                    }
                }
                else if (state.Equals(WorkItemKind.Process)) {
                    // Held for the entire loop, so a second Process item waits here until the
                    // first loop returns.
                    lock (this.processLock) {
                        this.ProcessPackets();
                    }
                }
            }
        }
        
        /// <summary>
        /// Reverses the two bytes on little-endian hosts and leaves the value unchanged on
        /// big-endian ones. It converts in either direction between host order and OBEX's
        /// big-endian order. For example, 0x1234 becomes 0x3412.
        /// </summary>
        private ushort SwapUInt16(ushort value) {
            ushort swapped;
            if (BitConverter.IsLittleEndian) {
                swapped = Convert.ToUInt16(((value >> 8) | ((value << 8) & 65535)));
            }
            else {
                swapped = value;
            }
            return swapped;
        }
        
        /// <summary>
        /// Same conversion for 32-bit values: each byte is masked into its mirrored position. For
        /// example, 0x00100000 becomes 0x00001000 on a little-endian host.
        /// </summary>
        private uint SwapUInt32(uint value) {
            uint swapped;
            if (BitConverter.IsLittleEndian) {
                swapped = ((Convert.ToUInt32((value << 24) & 4278190080) | ((value << 8) & 16711680)) | ((value >> 8) & 65280)) |
                    ((value >> 24) & 255);
            }
            else {
                swapped = value;
            }
            return swapped;
        }
        
        /// <summary>
        /// Equal only when the lengths match and every byte matches. Both arrays must be non-null.
        /// </summary>
        private bool BytesEqual(byte[] a, byte[] b) {
            if (a.Length != b.Length) {
                return false;
            }
            for (int i = 0; i < a.Length; i++) {
                if (a[i] != b[i]) {
                    return false;
                }
            }
            return true;
        }
        
        /// <summary>
        /// Accepts only a single path component. For example, "a/b" and ".." are rejected, while
        /// "..x" is accepted.
        /// </summary>
        private bool IsPlainName(string name) {
            return name.IndexOf('\\') < 0 && name.IndexOf('/') < 0 && name != "." && name != "..";
        }
        
        /// <summary>
        /// Copies count bytes starting at offset into a new array of exactly that size. offset plus
        /// count must not exceed the source length.
        /// </summary>
        private byte[] CopyRange(byte[] source, int offset, int count) {
            byte[] copy = new byte[count];
            for (int i = 0; i < count; i++) {
                copy[i] = source[(offset + i)];
            }
            return copy;
        }
        
        /// <summary>
        /// Selects what RunWorkItem does with the state object it receives from the thread pool.
        /// </summary>
        private enum WorkItemKind {
            
            Put,
            
            Get,
            
            Process,
        }
    }
}
