namespace Privitix.BlueTools
{
	/// <summary>
	/// The kinds of event that the stack posts to the <see cref="Manager"/>'s event dispatcher.
	/// </summary>
	public enum EventType
	{
		ServiceDiscovered,
		ConnectionFailed,
		DeviceDiscovered,
		DeviceDiscoveryCompleted,
		DeviceLost,
		DeviceDiscoveryStarted,
		Error,
		/// <summary>
		/// A remote device has connected to an advertised <see cref="LocalService"/>.
		/// </summary>
		SessionConnected,
	}
}
