namespace ObexTransfers
{
    internal enum MessageType
    {
        Connect = 128,
        Disconnect = 129,
        SetPath = 133,		// 0x000000 85
        GetFinal = 131,		// 0x000000 83
        PutFinal = 130,
        Put = 2,
        Get = 3,
        Success = 160,		// 0x000000 A0
        Unauthorized = 193,
        Forbidden = 195,
        NotFound,
        MethodNotAllowed,
        NotAcceptable,
        RequestTimeout = 200,		// 0x000000 C8
        PreconditionFailed = 204,		// 0x000000 CC
        UnsupportedMediaType = 207,		// 0x000000 CF
        InternalServerError = 208,		// 0x000000 D0
        DatabaseFull = 224,		// 0x000000 E0
        Flush = 16,		// 0x000000 10
        Reset = 17,		// 0x000000 11
        Abort = 255,		// 0x000000 FF
        Session = 135,		// 0x000000 87
        Continue = 144,		// 0x000000 90
        BadRequest = 192,		// 0x000000 C0
        Conflict = 201,		// 0x000000 C9
        NotImplemented = 209,		// 0x000000 D1
        ServiceUnavailable = 211,		// 0x000000 D3
        /// <summary>
        /// Commands of the request queue only, never sent as they are.
        /// </summary>
        CreateDirectory = 256,
        GetFile = 257,
    }
}
