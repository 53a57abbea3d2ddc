namespace ObexHeaders
{
	/// <summary>
	/// The headers of an <see cref="ObexPacketCodec.ObexPacketBuilder"/>. A header sent with an id
	/// byte takes that byte as its value; the fixed fields that follow a packet's length, which
	/// have no id on the wire, take values of their own.
	/// </summary>
	internal enum ObexHeaderId
	{
		Name = 0x01,
		Description = 0x05,
		Type = 0x42,
		Time = 0x44,
		Target = 0x46,
		Body = 0x48,
		EndOfBody = 0x49,
		Who = 0x4A,
		Length = 0xC3,
		ConnectionId = 0xCB,
		Flags = 48,
		Version = 49,
		MaxPacketSize = 50,
		Constants,
		Padding,
		All,
	}
}
