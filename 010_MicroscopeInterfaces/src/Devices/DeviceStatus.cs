namespace MicroscopeInterfaces.Devices
{
	/// <summary>
	/// Status of a device.
	/// </summary>
	public enum DeviceStatus
	{
		/// <summary>
		/// The numeric values are explicit so stored or transmitted statuses keep their meaning if
		/// members are added.
		/// </summary>
		Disconnected = 0,
		Ready = 1,
		Busy = 2,
		Error = 3
	}
}
