using System;

using MicroscopeInterfaces.Drivers;

namespace MicroscopeInterfaces.Devices
{
	/// <summary>
	/// DeviceResult when either a command or a device driver operation is made. (See below for more). 
	/// REST is used for commandErrors which is the results of commands inputted by the user that are incorrect. 
	/// The DeviceDriver logic passes DeviceResult on devicelevel when errors or problems occor. 
	/// The DeviceDriver can return so called DeviceErrors, stating problems when initiated and connected driver command are not successful. 
	/// (See DriverResult.cs for further informaton about what these errors tells about)
	/// Time is how many ms an operation takes (e.g. position device takes x amount of ms to change position on stage). 
	/// Disconnected is just a bool stating if the device is connected or not.
	/// </summary>
	public class DeviceResult
	{
		public DeviceResult()
		{
			CommandError = null;
			DeviceError = null;
			// A null Time means no timing was measured; the double constructor is the only one
			// that sets it apart from the result-wrapping one.
			Time = null;
			Disconnected = false;
		}

		public DeviceResult(double time)
		{
			CommandError = null;
			DeviceError = null;
			Time = time;
			Disconnected = false;
		}

		public DeviceResult(string commandError)
		{
			if (commandError == null)
			{
				throw new ArgumentNullException("commandError", "Argument commandError can not be null.");
			}

			CommandError = commandError;
			DeviceError = null;
			Time = null;
			Disconnected = false;
		}

		/// <summary>
		/// Both messages must be non-null here; a result with only a device error comes through the
		/// DriverResult constructor instead.
		/// </summary>
		public DeviceResult(string commandError, string deviceError)
		{
			if (commandError == null)
			{
				throw new ArgumentNullException("commandError", "Argument commandError can not be null.");
			}
			if (deviceError == null)
			{
				throw new ArgumentNullException("deviceError", "Atgument deviceError can not be null.");
			}

			CommandError = commandError;
			DeviceError = deviceError;
			Time = null;
			Disconnected = false;
		}

		/// <summary>
		/// The error fields are copied as they are, so a success DriverResult yields a DeviceResult
		/// with no errors; a null result throws NullReferenceException.
		/// </summary>
		public DeviceResult(DriverResult result, double? time = null)
		{
			CommandError = result.CommandError;
			DeviceError = result.DeviceError;
			Time = time;
			Disconnected = false;
		}

		public string CommandError { get; }
		public string DeviceError { get; }
		public double? Time { get; set; }
		/// <summary>
		/// Time and Disconnected stay settable after construction, unlike the error fields, so
		/// callers can add them once the result is known.
		/// </summary>
		public bool Disconnected { get; set; }
	}
}
