using System.Collections.Generic;

namespace MicroscopeInterfaces.Devices
{
	/// <summary>
	/// This interface is used by all modules that are devices (effectively any module that is installed into Fusion as a plugin). 
	/// </summary>
	public interface IDevice
	{

		/// <summary>
		/// This method is called at startup by Fusion to start independent device specific threads. 
		/// Also the state is changed from disconnected to ready.
		/// </summary>
		void StartDeviceThread();

		/// <summary>
		/// This method is called at shutdown of Fusion to stop independed device specific threads.
		/// </summary>
		void TerminateDeviceThread();

		/// <summary>
		/// Gives the opportunity to obtain references to devices that are connected to this one.
		/// </summary>
		/// <param name="devices">List of connected devices</param>
		void ConnectDependentDevices(List<IDevice> devices);

		/// <summary>
		/// Connect() is used to start connection between the device and Fusion at startup as well as when an interruption occurs.
		/// It is also used as a superset for all other initializations 
		/// </summary>
		/// <returns>Returns result of success or failure when connecting</returns>
		DeviceResult Connect();

		/// <summary>
		/// This method is the opposite of Connect(), meaning that it disconnects the device from Fusion. 
		/// This can occur insted of a shut down if a device is wanted to be disconnected from Fusion without a full shut down
		/// </summary>
		/// <returns>Returns result of success or failure when disconnecting</returns>
		DeviceResult Disconnect();

		/// <summary>
		/// In this method the state is polled to obtain the hardware status. The hardware status is the ground truth, 
		/// e.g. it may not agree with internal knowledge stored by Fusion. If a difference is observed Fusion is updated. 
		/// </summary>
		/// <returns>Returns result of success or failure when pinging</returns>
		DeviceResult Ping();

		/// <summary>
		/// This equals the REST-API. It semantically parses commands obtained from Fusion and 
		/// calls the appropriate driver methods of action before returning a string of information
		/// </summary>
		/// <param name="command">A string with the command request name including eventual arguments,e.g. setMode(confocal)</param>
		/// <returns></returns>
		string ExecuteJsonCommand(string command);

		/// <summary>
		/// This method saves settings to a file stored in directory. 
		/// </summary>
		/// <param name="directory">Directory where device specific settings are stored (set by program)</param>
		/// <returns>Returns printer friendly string of what was saved.</returns>
		string SaveUserSettings(string directory);

		/// <summary>
		/// This method loads settings to a file stored in directory.
		/// </summary>
		/// <param name="directory">Directory where device specific settings are stored (set by program)</param>
		/// <returns>Returns printer friendly string of what was saved.</returns>
		string LoadUserSettings(string directory);

		/// <summary>
		/// Return the state of the device. This is displayed for the user in an appropriate control method.
		/// </summary>
		DeviceState DeviceState { get; }

		/// <summary>
		/// For each command the command state is periodically updated, and  gui is changed
		/// accordingly to what the device/driver level logic is doing
		/// </summary>
		CommandState CommandState { get; }

		/// <summary>
		/// Name of the modile
		/// </summary>
		string Name { get; }
	}
}
