namespace Privitix.BlueTools
{
	/// <summary>
	/// Major device classes, as the class of device field gives them. Discovery filters by them.
	/// </summary>
	public enum DeviceClass
	{
		Computer = 0x100,
		Phone = 0x200,
		LanAccessPoint = 0x300,
		AudioVideo = 0x400,
		Peripheral = 0x500,
		Imaging = 0x600,
	}

	/// <summary>
	/// State of a network's radio.
	/// </summary>
	public enum RadioStatus
	{
		Off,
		Connectable,
		Discoverable,
	}

	/// <summary>
	/// Security policy for incoming connections. Default is disabled.
	/// </summary>
	public enum SecurityPolicy
	{
		Disabled,
		Authenticate,
		AuthenticateAndEncrypt,
	}

	/// <summary>
	/// Which stack id the manager uses. Default is normal.
	/// </summary>
	public enum StackID
	{
		Normal,
		Alternative,
	}
}
