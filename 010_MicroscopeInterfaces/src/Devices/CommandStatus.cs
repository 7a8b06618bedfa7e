namespace MicroscopeInterfaces.Devices
{
	/// <summary>
	/// Status of a command executed by a device.
	/// </summary>
	public enum CommandStatus
	{
		/// <summary>
		/// The numeric values are explicit so stored or transmitted statuses keep their meaning if
		/// members are added.
		/// </summary>
		Running = 0,
		Success = 1,
		Error = 2
	}
}
