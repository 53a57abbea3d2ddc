/*
 * Builds and parses OBEX packets as an opcode plus a table of header payloads keyed by header id.
 * One constructor starts an empty packet for SetHeaderBytes and Build to fill and serialize. The
 * other reads one packet from a stream through Init, which picks a parse routine by opcode, stores
 * only the headers that routine knows and skips the rest. Payloads are kept without their id byte
 * or length prefix; Build adds these back in a fixed order and then patches the total length into
 * bytes 1 and 2. The header queries treat Body and EndOfBody as one lookup.
 */
using System;
using System.Collections;
using System.IO;
using Privitix.Protocols.Obex;

namespace ObexPacketCodec {
    /// <summary>
    /// Represents an OBEX packet that is send or received during OBEX operations.
    /// </summary>
    internal class ObexPacketBuilder {

        /// <summary>
        /// Written as the first byte by Build, or read as the first byte by Init.
        /// </summary>
        private ObexTransfers.MessageType opcode;
        /// <summary>
        /// Maps each ObexHeaderId to its payload bytes, without id byte or length prefix. The
        /// Version, Flags, Constants and MaxPacketSize keys hold the fixed fields of Connect and
        /// SetPath packets, not real headers.
        /// </summary>
        private Hashtable headers = null;
        /// <summary>
        /// Total serialized size, set only by Build. A packet read from a stream reports 0 here
        /// until Build runs.
        /// </summary>
        private int length = 0;

        /// <summary>
        /// Creates a new <see cref="ObexPacketBuilder"/> with the specified code.
        /// </summary>
        /// <param name="code">Code of the OBEX packet. Must be one of the values defined in
        /// <see cref="ObexTransfers.MessageType"/>.</param>
        public ObexPacketBuilder(ObexTransfers.MessageType code) {
            this.opcode = code;
            // The table starts empty, so calling Build on a fresh instance yields a three-byte
            // packet: the opcode followed by length 3.
            this.headers = new Hashtable();
        }

        /// <summary>
        /// Creates a new instance of <see cref="ObexPacketBuilder"/> from the given <see cref="Stream"/> and timeout.
        /// </summary>
        /// <param name="input"><see cref="Stream"/> that the OBEX packet should be read from.</param>
        /// <param name="timeout">The number of seconds to wait for a complete packet.</param>
        public ObexPacketBuilder(Stream input, int timeout) {
            // Created before Init runs, because parsing stores every header through
            // SetHeaderBytes.
            this.headers = new Hashtable();
            // Parse errors and timeouts from Init pass on unchanged, so a half-read packet never
            // produces an instance.
            Init(input, timeout);
        }

        /// <summary>
        /// Gets the length of the data stream.
        /// </summary>
        public int Length() {
            // Reflects only the last Build call; it is not recomputed when headers change
            // afterwards.
            return this.length;
        }

        /// <summary>
        /// Gets the OBEX packet code.
        /// </summary>
        /// <seealso cref="ObexTransfers.MessageType" />
        public ObexTransfers.MessageType Opcode() {
            return this.opcode;
        }

        /// <summary>
        /// Returns the specific OBEX header identified by the given <see cref="ObexHeaders.ObexHeaderId"/>.
        /// </summary>
        /// <param name="headerType">An <see cref="ObexHeaders.ObexHeaderId"/> determining which header to return</param>
        /// <returns>A byte array containing the header or <b>null</b> if the specified
        /// header were not found</returns>
        /// <remarks>If the body header is requested but not present, the end of body header is
        /// returned instead.</remarks>
        public byte[] GetHeaderBytes(ObexHeaders.ObexHeaderId headerType) {
            // A body split into Body and EndOfBody is looked up under either id. Put and PutFinal
            // parsing stores every body as EndOfBody.
            if(this.headers.ContainsKey(headerType)) {
                // Returns the array held in the table itself, so changes the caller makes to it
                // show up in later Build output.
                return (byte[])this.headers[headerType];
            } else if(headerType == ObexHeaders.ObexHeaderId.Body) {
                if(this.headers.ContainsKey(ObexHeaders.ObexHeaderId.EndOfBody)) {
                    return (byte[])this.headers[ObexHeaders.ObexHeaderId.EndOfBody];
                }
            }
            return null;
        }

        /// <summary>
        /// Sets the specified header to the contents of the given byte array, unless the header is already present.
        /// </summary>
        /// <param name="headerType">An <see cref="ObexHeaders.ObexHeaderId"/> determining which header to set</param>
        /// <param name="headerContents">A byte array containing the new header.</param>
        /// <remarks>No verification of content type (i.e. byte array) is made.</remarks>
        public void SetHeaderBytes(ObexHeaders.ObexHeaderId headerType, byte[] headerContents) {
            // The first write wins: a second call for the same id is ignored, so replacing a
            // header needs RemoveHeader first. Parsing relies on this as well and keeps the first
            // of any repeated header.
            if(!this.headers.ContainsKey(headerType)) {
                this.headers.Add(headerType, headerContents);
            }
        }

        /// <summary>
        /// Removes the header specified by the <see cref="ObexHeaders.ObexHeaderId"/>.
        /// </summary>
        public void RemoveHeader(ObexHeaders.ObexHeaderId headerType) {
            // All clears the table only when no entry is stored under All itself; if one is, only
            // that entry is removed.
            if(this.headers.ContainsKey(headerType)) {
                this.headers.Remove(headerType);
            } else if(headerType == ObexHeaders.ObexHeaderId.All) {
                this.headers.Clear();
            }
        }

        /// <summary>
        /// Verifies that the packet contains the specified header
        /// </summary>
        /// <param name="header">An <see cref="ObexHeaders.ObexHeaderId"/> determining which header to check
        /// existance of</param>
        /// <returns>Whether the specified header was found or not</returns>
        public bool HasHeader(ObexHeaders.ObexHeaderId header) {
            bool dataBody;
            // Uses the same Body-to-EndOfBody fallback as GetHeaderBytes.
            if(this.headers.ContainsKey(header)) {
                dataBody = true;
            } else if(header == ObexHeaders.ObexHeaderId.Body) {
                dataBody = this.headers.ContainsKey(ObexHeaders.ObexHeaderId.EndOfBody);
            } else {
                dataBody = false;
            }
            return dataBody;
        }

        /// <summary>
        /// Converts the <see cref="ObexPacketBuilder"/> to a byte array.
        /// </summary>
        /// <returns>A serialized representation of a byte array</returns>
        public byte[] Build() {
            // The order of headers in the output is fixed by the sequence of blocks below, not by
            // the order they were added.
            MemoryStream memStream = new MemoryStream();
            BigEndianIO.BigEndianBinaryWriter binWriter = new BigEndianIO.BigEndianBinaryWriter(memStream);

            binWriter.Write((byte)this.opcode);
            // Skips the two length bytes, which are filled in at the end once every header has
            // been counted. The count starts at 3 for the opcode plus these two bytes.
            binWriter.Seek(2, SeekOrigin.Current);
            this.length = 3;

            // Version
            byte[] utfHeaderContent;
            // Version, Flags, Constants and MaxPacketSize are written raw, with no id byte or
            // length prefix. They are the fixed fields that follow the length in Connect and SetPath
            // packets.
            if(this.headers.ContainsKey(ObexHeaders.ObexHeaderId.Version)) {
                utfHeaderContent = (byte[])this.headers[ObexHeaders.ObexHeaderId.Version];
                binWriter.Write(utfHeaderContent);
                this.length += utfHeaderContent.Length;
            }

            // Flags
            if(this.headers.ContainsKey(ObexHeaders.ObexHeaderId.Flags)) {
                utfHeaderContent = (byte[])this.headers[ObexHeaders.ObexHeaderId.Flags];
                binWriter.Write(utfHeaderContent);
                this.length += utfHeaderContent.Length;
            }

            // Constants
            if(this.headers.ContainsKey(ObexHeaders.ObexHeaderId.Constants)) {
                utfHeaderContent = (byte[])this.headers[ObexHeaders.ObexHeaderId.Constants];
                binWriter.Write(utfHeaderContent);
                this.length += utfHeaderContent.Length;
            }

            // Max packet size
            if(this.headers.ContainsKey(ObexHeaders.ObexHeaderId.MaxPacketSize)) {
                utfHeaderContent = (byte[])this.headers[ObexHeaders.ObexHeaderId.MaxPacketSize];
                binWriter.Write(utfHeaderContent);
                this.length += utfHeaderContent.Length;
            }

            // Connection ID
            if(this.headers.ContainsKey(ObexHeaders.ObexHeaderId.ConnectionId)) {
                utfHeaderContent = (byte[])this.headers[ObexHeaders.ObexHeaderId.ConnectionId];
                // ConnectionId has no length prefix: the id byte is followed by the stored bytes,
                // counted as content plus 1.
                binWriter.Write((byte)ObexHeaders.ObexHeaderId.ConnectionId);
                binWriter.Write(utfHeaderContent);
                this.length += utfHeaderContent.Length + 1;
            }

            // Who
            if(this.headers.ContainsKey(ObexHeaders.ObexHeaderId.Who)) {
                utfHeaderContent = (byte[])this.headers[ObexHeaders.ObexHeaderId.Who];
                binWriter.Write((byte)ObexHeaders.ObexHeaderId.Who);
                // The prefix counts the id byte, the two prefix bytes and the content. A 10-byte
                // payload is written as the id, then 13, then the 10 bytes, and adds 13 to the
                // total. Content over 65532 bytes makes Convert.ToUInt16 throw OverflowException.
                binWriter.WriteUInt16BigEndian(Convert.ToUInt16(utfHeaderContent.Length + 3));
                binWriter.Write(utfHeaderContent);
                this.length += utfHeaderContent.Length + 3;
            }

            // Name
            if(this.headers.ContainsKey(ObexHeaders.ObexHeaderId.Name)) {
                utfHeaderContent = (byte[])this.headers[ObexHeaders.ObexHeaderId.Name];
                binWriter.Write((byte)ObexHeaders.ObexHeaderId.Name);
                // Same id, prefix and content layout as Who.
                binWriter.WriteUInt16BigEndian(Convert.ToUInt16(utfHeaderContent.Length + 3));
                binWriter.Write(utfHeaderContent);
                this.length += utfHeaderContent.Length + 3;
            }

            // Length
            if(this.headers.ContainsKey(ObexHeaders.ObexHeaderId.Length)) {
                utfHeaderContent = (byte[])this.headers[ObexHeaders.ObexHeaderId.Length];
                binWriter.Write((byte)ObexHeaders.ObexHeaderId.Length);
                binWriter.Write(utfHeaderContent);
                // Adds a fixed 5 whatever the array size, so the stored Length payload must be
                // exactly 4 bytes, as Init stores it, for the patched total to match the bytes
                // written.
                this.length += 5;
            }

            // Time
            if(this.headers.ContainsKey(ObexHeaders.ObexHeaderId.Time)) {
                utfHeaderContent = (byte[])this.headers[ObexHeaders.ObexHeaderId.Time];
                // Time, Target and Type are written as the id byte plus the stored bytes, with no
                // length prefix added here, and counted as content plus 1.
                binWriter.Write((byte)ObexHeaders.ObexHeaderId.Time);
                binWriter.Write(utfHeaderContent);
                this.length += utfHeaderContent.Length + 1;
            }

            // Body
            if(this.headers.ContainsKey(ObexHeaders.ObexHeaderId.Body)) {
                // Body and EndOfBody may both be present; both are written, Body first.
                utfHeaderContent = (byte[])this.headers[ObexHeaders.ObexHeaderId.Body];
                binWriter.Write((byte)ObexHeaders.ObexHeaderId.Body);
                binWriter.WriteUInt16BigEndian(Convert.ToUInt16(utfHeaderContent.Length + 3));
                binWriter.Write(utfHeaderContent);
                this.length += utfHeaderContent.Length + 3;
            }

            // End of body
            if(this.headers.ContainsKey(ObexHeaders.ObexHeaderId.EndOfBody)) {
                utfHeaderContent = (byte[])this.headers[ObexHeaders.ObexHeaderId.EndOfBody];
                binWriter.Write((byte)ObexHeaders.ObexHeaderId.EndOfBody);
                binWriter.WriteUInt16BigEndian(Convert.ToUInt16(utfHeaderContent.Length + 3));
                binWriter.Write(utfHeaderContent);
                this.length += utfHeaderContent.Length + 3;
            }

            // Target
            if(this.headers.ContainsKey(ObexHeaders.ObexHeaderId.Target)) {
                utfHeaderContent = (byte[])this.headers[ObexHeaders.ObexHeaderId.Target];
                binWriter.Write((byte)ObexHeaders.ObexHeaderId.Target);
                binWriter.Write(utfHeaderContent);
                this.length += utfHeaderContent.Length + 1;
            }

            // Type
            if(this.headers.ContainsKey(ObexHeaders.ObexHeaderId.Type)) {
                utfHeaderContent = (byte[])this.headers[ObexHeaders.ObexHeaderId.Type];
                binWriter.Write((byte)ObexHeaders.ObexHeaderId.Type);
                binWriter.Write(utfHeaderContent);
                this.length += utfHeaderContent.Length + 1;
            }

            // Writes the total into bytes 1 and 2, big-endian. For example, a Connect packet with
            // 1-byte Version, 1-byte Flags and 2-byte MaxPacketSize gives 3 + 4 = 7. A total above
            // 65535 makes Convert.ToUInt16 throw OverflowException.
            binWriter.Seek(1, SeekOrigin.Begin);
            binWriter.WriteUInt16BigEndian(Convert.ToUInt16(this.length));

            // ToArray returns the whole buffer, including the patched length, regardless of the
            // write position left by the Seek.
            byte[] dataStream = memStream.ToArray();
            return dataStream;
        }

        // Reads a length-prefixed header length and checks that it fits within the packet
        private static ushort ReadHeaderLength(ObexStreams.ObexPacketReader reader, long dataPos, ushort packetLength) {
            // Reads the 16-bit prefix that follows the id byte. dataPos is the offset of that id
            // byte, so len covers the id, the prefix and the content. For example, with packet
            // length 20 and a header at offset 3, the header may claim up to 17; a claim of 18
            // throws IOException, as does any value below 3, which would leave a negative content
            // size.
            ushort len = Convert.ToUInt16(reader.ReadUInt16());
            if(len < 3 || dataPos + len > packetLength) {
                throw new IOException("Invalid OBEX header length.");
            }
            return len;
        }

        // Initializes the OBEX packet by reading data from the input stream
        private void Init(Stream input, int timeout) {
            ObexStreams.ObexPacketReader obexStream = null;
            try {
                obexStream = new ObexStreams.ObexPacketReader(input, timeout);
                // The opcode byte selects the parse routine below. An opcode with no routine of
                // its own falls to the default branch, which skips the packet body.
                this.opcode = (ObexTransfers.MessageType)obexStream.ReadByte();

                // Length is 16bits in network byte order (big endian)
                ushort serializedLength = Convert.ToUInt16(obexStream.ReadUInt16());
                // Below 3 the packet could not hold its own opcode and length fields, and
                // serializedLength - 3 would be negative in the skip branches.
                if(serializedLength < 3) {
                    throw new IOException("Invalid OBEX packet length.");
                }

                // Counts the bytes consumed so far, including the opcode and length just read.
                // Each loop runs until this reaches serializedLength.
                long dataPos = 3;

                switch(this.opcode) {
                    case ObexTransfers.MessageType.NotImplemented:
                        // The body is skipped and no headers are stored.
                        obexStream.ReadBytes(serializedLength - 3);
                        break;

                    case ObexTransfers.MessageType.Continue:
                    case ObexTransfers.MessageType.Success:
                        // Responses: ConnectionId and Length are read as fixed 4-byte values; Who,
                        // Body and EndOfBody are stored; Time and unknown ids are skipped using
                        // their prefix.
                        while(dataPos < serializedLength) {
                            ObexHeaders.ObexHeaderId hdrCode =
                                (ObexHeaders.ObexHeaderId)obexStream.ReadByte();
                            switch(hdrCode) {
                                case ObexHeaders.ObexHeaderId.ConnectionId:
                                    // A fixed 4-byte value with no prefix; the 5 counts the id
                                    // byte as well.
                                    byte[] connectionId = obexStream.ReadBytes(4);
                                    this.SetHeaderBytes(hdrCode, connectionId);
                                    dataPos += 5;
                                    break;
                                case ObexHeaders.ObexHeaderId.Time:
                                    ushort timeLength = ReadHeaderLength(obexStream, dataPos, serializedLength);
                                    // Time is read and discarded here, unlike in Put parsing.
                                    obexStream.ReadBytes(timeLength - 3);
                                    dataPos += timeLength;
                                    break;
                                case ObexHeaders.ObexHeaderId.Length:
                                    byte[] lengthHeader = obexStream.ReadBytes(4);
                                    this.SetHeaderBytes(hdrCode, lengthHeader);
                                    dataPos += 5;
                                    break;
                                case ObexHeaders.ObexHeaderId.Body:
                                case ObexHeaders.ObexHeaderId.Who:
                                case ObexHeaders.ObexHeaderId.EndOfBody:
                                    ushort lengthPrefixedHeaderLength = ReadHeaderLength(obexStream, dataPos, serializedLength);
                                    byte[] lpHeader = obexStream.ReadBytes(lengthPrefixedHeaderLength - 3);
                                    dataPos += lengthPrefixedHeaderLength;
                                    // Stored under its own id, so a response Body stays under Body
                                    // and is not moved to EndOfBody.
                                    this.SetHeaderBytes(hdrCode, lpHeader);
                                    break;
                                case ObexHeaders.ObexHeaderId.Padding:
                                    // Padding is a single id byte with no content.
                                    dataPos++;
                                    break;
                                default:
                                    ushort len = ReadHeaderLength(obexStream, dataPos, serializedLength);
                                    obexStream.ReadBytes(len - 3);
                                    dataPos += len;
                                    break;
                            }
                        }
                        break;

                    case ObexTransfers.MessageType.Connect:
                        // 1 byte version
                        // 1 byte flags
                        // 2 bytes max packet size
                        if(serializedLength < 7) {
                            throw new IOException("Invalid OBEX packet length.");
                        }
                        // Each fixed field is stored as its own table entry so Build can write it
                        // back raw in the same position.
                        byte[] version = obexStream.ReadBytes(1);
                        this.SetHeaderBytes(ObexHeaders.ObexHeaderId.Version, version);
                        dataPos++;

                        byte[] flags = obexStream.ReadBytes(1);
                        this.SetHeaderBytes(ObexHeaders.ObexHeaderId.Flags, flags);
                        dataPos++;

                        byte[] maxPktSize = obexStream.ReadBytes(2);
                        this.SetHeaderBytes(ObexHeaders.ObexHeaderId.MaxPacketSize, maxPktSize);
                        dataPos += 2;

                        // Only Target is kept; the first header with any other id ends parsing.
                        while(dataPos < serializedLength) {
                            ObexHeaders.ObexHeaderId hdrCode =
                                (ObexHeaders.ObexHeaderId)obexStream.ReadByte();
                            switch(hdrCode) {
                                case ObexHeaders.ObexHeaderId.Target:
                                    ushort targetLength = ReadHeaderLength(obexStream, dataPos, serializedLength);
                                    byte[] header = obexStream.ReadBytes(targetLength - 3);
                                    this.SetHeaderBytes(hdrCode, header);
                                    dataPos += targetLength;
                                    break;
                                default:
                                    // The id byte has already been read, hence the - 1. For
                                    // example, with length 30 and an unknown id at offset 7, this
                                    // drains 22 bytes and ends exactly at 30.
                                    obexStream.ReadBytes((int)(serializedLength - dataPos - 1));
                                    dataPos = serializedLength;
                                    break;
                            }
                        }
                        break;

                    case ObexTransfers.MessageType.SetPath:
                        // SetPath carries two fixed one-byte fields before its headers.
                        byte[] pathFlags = obexStream.ReadBytes(1);
                        // Stored under Flags and Constants, which Build writes back raw in that
                        // order.
                        this.SetHeaderBytes(ObexHeaders.ObexHeaderId.Flags, pathFlags);
                        dataPos++;

                        byte[] constants = obexStream.ReadBytes(1);
                        this.SetHeaderBytes(ObexHeaders.ObexHeaderId.Constants, constants);
                        dataPos++;

                        // Only ConnectionId and Name are kept; any other id drains the rest of the
                        // packet.
                        while(dataPos < serializedLength) {
                            ObexHeaders.ObexHeaderId hdrCode =
                                (ObexHeaders.ObexHeaderId)obexStream.ReadByte();
                            switch(hdrCode) {
                                case ObexHeaders.ObexHeaderId.ConnectionId:
                                    byte[] header = obexStream.ReadBytes(4);
                                    this.SetHeaderBytes(hdrCode, header);
                                    dataPos += 5;
                                    break;
                                case ObexHeaders.ObexHeaderId.Name:
                                    ushort nameLength = ReadHeaderLength(obexStream, dataPos, serializedLength);
                                    byte[] header2 = obexStream.ReadBytes(nameLength - 3);
                                    this.SetHeaderBytes(hdrCode, header2);
                                    dataPos += nameLength;
                                    break;
                                default:
                                    // Same early exit as in Connect, draining everything after the id
                                    // byte.
                                    obexStream.ReadBytes((int)(serializedLength - dataPos - 1));
                                    dataPos = serializedLength;
                                    break;
                            }
                        }

                        break;

                    case ObexTransfers.MessageType.GetFinal:
                        // Get requests keep ConnectionId, Type, Length and Name; any other header
                        // is skipped using its length prefix.
                        while(dataPos < serializedLength) {
                            ObexHeaders.ObexHeaderId hdrCode =
                                (ObexHeaders.ObexHeaderId)obexStream.ReadByte();
                            switch(hdrCode) {
                                case ObexHeaders.ObexHeaderId.ConnectionId:
                                    byte[] header = obexStream.ReadBytes(4);
                                    this.SetHeaderBytes(hdrCode, header);
                                    dataPos += 5;
                                    break;
                                case ObexHeaders.ObexHeaderId.Type:
                                    ushort count = ReadHeaderLength(obexStream, dataPos, serializedLength);
                                    byte[] header2 = obexStream.ReadBytes(count - 3);
                                    this.SetHeaderBytes(hdrCode, header2);
                                    dataPos += count;
                                    break;
                                case ObexHeaders.ObexHeaderId.Length:
                                    // header and header2 are declared in earlier case sections;
                                    // all sections of a switch share one scope, and each variable
                                    // is assigned here before use.
                                    header = obexStream.ReadBytes(4);
                                    this.SetHeaderBytes(hdrCode, header);
                                    dataPos += 5;
                                    break;
                                case ObexHeaders.ObexHeaderId.Name:
                                    count = ReadHeaderLength(obexStream, dataPos, serializedLength);
                                    header2 = obexStream.ReadBytes(count - 3);
                                    this.SetHeaderBytes(hdrCode, header2);
                                    dataPos += count;
                                    break;
                                default:
                                    ushort len = ReadHeaderLength(obexStream, dataPos, serializedLength);
                                    // Len is 3 bytes from start of packet
                                    obexStream.ReadBytes(len - 3);
                                    dataPos += len;
                                    break;
                            }
                        }

                        break;

                    case ObexTransfers.MessageType.Put:
                    case ObexTransfers.MessageType.PutFinal:
                        // Put requests: Body and EndOfBody are both stored under EndOfBody, and
                        // because SetHeaderBytes keeps the first write, only the first body chunk
                        // in a packet is kept.
                        while(dataPos < serializedLength) {
                            ObexHeaders.ObexHeaderId hdrCode =
                                (ObexHeaders.ObexHeaderId)obexStream.ReadByte();
                            switch(hdrCode) {
                                case ObexHeaders.ObexHeaderId.Name:
                                    ushort count = ReadHeaderLength(obexStream, dataPos, serializedLength);
                                    byte[] header2 = obexStream.ReadBytes(count - 3);
                                    this.SetHeaderBytes(hdrCode, header2);
                                    dataPos += count;
                                    break;
                                case ObexHeaders.ObexHeaderId.Flags:
                                    // Flags here is one byte after the id byte, so 2 bytes are
                                    // consumed.
                                    byte[] flagHeader = obexStream.ReadBytes(1);
                                    this.SetHeaderBytes(hdrCode, flagHeader);
                                    dataPos += 2;
                                    break;
                                case ObexHeaders.ObexHeaderId.Type:
                                    count = ReadHeaderLength(obexStream, dataPos, serializedLength);
                                    header2 = obexStream.ReadBytes(count - 3);
                                    this.SetHeaderBytes(hdrCode, header2);
                                    dataPos += count;
                                    break;
                                case ObexHeaders.ObexHeaderId.Time:
                                    // Unlike the response branch, Time is stored here, without its
                                    // prefix.
                                    count = ReadHeaderLength(obexStream, dataPos, serializedLength);
                                    header2 = obexStream.ReadBytes(count - 3);
                                    this.SetHeaderBytes(hdrCode, header2);
                                    dataPos += count;
                                    break;
                                case ObexHeaders.ObexHeaderId.ConnectionId:
                                    byte[] header = obexStream.ReadBytes(4);
                                    this.SetHeaderBytes(hdrCode, header);
                                    dataPos += 5;
                                    break;
                                case ObexHeaders.ObexHeaderId.Length:
                                    header = obexStream.ReadBytes(4);
                                    this.SetHeaderBytes(hdrCode, header);
                                    dataPos += 5;
                                    break;
                                case ObexHeaders.ObexHeaderId.Body:
                                case ObexHeaders.ObexHeaderId.EndOfBody:
                                    count = ReadHeaderLength(obexStream, dataPos, serializedLength);
                                    header2 = obexStream.ReadBytes(count - 3);
                                    // For example, a Body header with length 8 stores 5 content
                                    // bytes under EndOfBody, and GetHeaderBytes(Body) still finds
                                    // them.
                                    this.SetHeaderBytes(ObexHeaders.ObexHeaderId.EndOfBody, header2);
                                    dataPos += count;
                                    break;
                                default:
                                    // Possibly a Unicode string, get length and skip it
                                    ushort len = ReadHeaderLength(obexStream, dataPos, serializedLength);
                                    // Len is 3 bytes from start of packet
                                    obexStream.ReadBytes(len - 3);
                                    dataPos += len;
                                    break;
                            }
                        }

                        break;

                    default:
                        // Any other opcode: the remaining bytes of the packet are consumed, so the
                        // stream is left after this packet.
                        obexStream.ReadBytes(serializedLength - 3);
                        break;
                }
            } catch(ObexTimeoutException) {
                throw;
            } catch {
                throw;
            }
        }
    }
}
