/*
 * Gives thirteen transport result codes fixed integer values; each member sets its value
 * explicitly rather than counting on from the previous one.
 */
namespace Transport.ResultCodes
{
    internal enum ResultCode
    {
        /// <summary>
        /// Values rise strictly from here down the list, so numeric order matches declaration
        /// order.
        /// </summary>
        ConnectionOpened = 271581203,
        ConnectionClosed = 271646784,
        DataReceived = 271712320,
        DataSent = 271777856,
        Timeout = 271843392,
        Retry = 271908875,
        Cancelled = 271974419,
        Faulted = 272039955,
        Authenticated = 272105491,
        Rejected = 272171027,
        Queued = 272236563,
        Completed = 272302099,
        Pending = 272367635,
    }
}
