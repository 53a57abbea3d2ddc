using System.Windows.Forms;

namespace ObexTransfers
{
    internal enum MessageType
    {
        Ping = 128,
        Pong = 129,
        Hello = 133,		// 0x000000 85
        Goodbye = 131,		// 0x000000 83
        /// <summary>
        /// These pairs share a value, so a received value cannot tell them apart: Ack and Heartbeat
        /// (130), Goodbye and Logout (131), Unsubscribe and Continue (144), Publish and BadRequest
        /// (192), Sync and Conflict (201), Create and NotImplemented (209), Unavailable and
        /// ServiceUnavailable (211).
        /// </summary>
        Ack = 130,
        Nack = 2,
        Heartbeat = 130,		// 0x000000 82
        Login = 3,
        Logout = 131,		// 0x000000 83
        Subscribe = 160,		// 0x000000 A0
        Unsubscribe = 144,		// 0x000000 90
        Publish = 192,		// 0x000000 C0
        /// <summary>
        /// Unassigned members take the previous value plus one: Request 193, Error 196, Warning
        /// 197, Info 198, Sync 201, Create 209.
        /// </summary>
        Request,
        Response = 195,
        Error,
        Warning,
        Info,
        Debug = 200,		// 0x000000 C8
        Sync,
        Snapshot = 204,		// 0x000000 CC
        Update = 207,		// 0x000000 CF
        Delete = 208,		// 0x000000 D0
        Create,
        Unavailable = 211,		// 0x000000 D3
        Write = 224,		// 0x000000 E0
        Flush = 16,		// 0x000000 10
        Reset = 17,		// 0x000000 11
        Shutdown = 255,		// 0x000000 FF
        Close = 135,		// 0x000000 87
        Continue = 144,		// 0x000000 90
        BadRequest = 192,		// 0x000000 C0
        Conflict = 201,		// 0x000000 C9
        NotImplemented = 209,		// 0x000000 D1
        ServiceUnavailable = 211,		// 0x000000 D3
        /// <summary>
        /// Commands of the request queue only, never sent as they are.
        /// </summary>
        CreateDirectory = 256,
        Get = 257,
    }
}
