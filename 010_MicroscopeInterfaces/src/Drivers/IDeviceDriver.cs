namespace MicroscopeInterfaces.Drivers
{
	/// <summary>
	/// Drivers report their outcome through DriverResult rather than a raw string, and DeviceResult
	/// can wrap that result together with a timing.
	/// </summary>
	public interface IDeviceDriver
	{
		/// <summary>
		/// Connect the MicroscopesInterfaces environment with micro-manager. Return string appropriate for device error if nothing went well,
		/// else return null to indicate success
		/// </summary>
		/// <returns></returns>
		DriverResult Connect();

		/// <summary>
		/// Disconnect the MicroscopeInterfaces environment with micro-manager. Return string appriproate for device error if nothing went well,
		/// else return null to indicate success
		/// </summary>
		/// <returns></returns>
		DriverResult Disconnect();

		/// <summary>
		/// To check the up-ness of the micro-manager core DeviceResource at run-time
		/// </summary>
		/// <returns></returns>
		DriverResult Ping();

		/// <summary>
		/// Unlike the other members, this returns a plain string and not a DriverResult.
		/// </summary>
		string Update();
	}
}
