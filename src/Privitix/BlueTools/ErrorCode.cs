namespace Privitix.BlueTools
{
	/// <summary>
	/// Error numbers of the BlueTools stack. 10003, 10004, 10006 and 10027 are raw numbers that
	/// <see cref="BlueToolsInterop.BlueToolsNative"/> maps to framework exceptions, so no code here takes them.
	/// </summary>
	public enum ErrorCode
	{
		AlreadyAcquired = 1,
		AlreadyOpened,
		ConnectionFailed,
		ConnectionRejected,
		LineError,
		LookupPending,
		LookupTimedOut,
		NotAuthorized,
		NotDiscovered,
		NotOpened,
		PeerTimeout,
		StackException,
		AddressFormatException,
		DeviceError,
		InvalidSdpType,
		SdpRecordLocked,
		ServiceNotAdvertised,
	}
}
