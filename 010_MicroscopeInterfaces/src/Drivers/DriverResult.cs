using System;

namespace MicroscopeInterfaces.Drivers
{
	/// <summary>
	/// This class describes the result of (i)inter-process command using the DriverClient and/or (ii)driver action using the DeviceDriver.
	/// </summary>
	public class DriverResult
	{
		/// <summary>
		/// Public contructor for Success result as it has no CommandError (== null) which needs to be passed to the other constructor.
		/// </summary>
		public DriverResult()
		{
			// Both fields null is the only state that IsSuccess reports as true; every error
			// constructor leaves at least one of them non-null.
			CommandError = null;
			DeviceError = null;
		}

		/// <summary>
		/// Constructor for each kind of unsuccessful result. If CommandError has a specified value it will be a command error. 
		/// The result can be both a CommandError and a DeviceError. For that the other constructor must be used.
		/// </summary>
		/// <param name="commandError"></param>
		public DriverResult(string commandError)
		{
			// Null is the marker for "no error", so a null message here would silently turn the
			// error into a success.
			if (commandError == null)
			{
				throw new ArgumentNullException("commandError", "Argument commandError can not be null.");
			}

			CommandError = commandError;
			DeviceError = null;
		}

		/// <summary>
		/// Argument can either be a CommandError, and DeviceError, or both (though that should not happen in practice). 
		/// Both must have an error argument that is not null.
		/// </summary>
		/// <param name="commandError"></param>
		public DriverResult(string commandError, string deviceError)
		{
			if (commandError == null)
			{
				throw new ArgumentNullException("commandError", "Argument commandError can not be null.");
			}
			if(deviceError == null)
			{
				throw new ArgumentNullException("deviceError", "Atgument deviceError can not be null.");
			}

			CommandError = commandError;
			DeviceError = deviceError;
		}

		/// <summary>
		/// Less clumsy way to create a Success result. This function above properties for CommandError and DeviceError.
		/// </summary>
		/// <returns></returns>
		public static DriverResult ResultSuccess()
		{
			return new DriverResult();
		}

		/// <summary>
		/// Less clumsy way to create a DeviceError result.
		/// </summary>
		public static DriverResult ResultDeviceError(string error)
		{
			if (error == null)
			{
				throw new ArgumentNullException("error", "Argument can not be null.");
			}

			// The same message is stored in both fields, so a device error also reports IsError
			// through CommandError and a caller checking CommandError alone still sees it.
			return new DriverResult(error, error);
		}

		/// <summary>
		/// Less clumsy way to create a CommandError result. Creates a type distinction from the above
		/// </summary>
		public static DriverResult ResultCommandError(string error)
		{
			if(error == null)
			{
				throw new ArgumentNullException("error", "Argument can not be null.");
			}

			// Only CommandError is set here, which is what lets callers tell a command error apart
			// from a device error by DeviceError being null.
			return new DriverResult(error);
		}

		/// <summary>
		/// Provides information about a CommandError result. If none the string is null
		/// </summary>
		public string CommandError { get; }
		
		/// <summary>
		/// Provides information about a DeviceError result. If none the string is null
		/// </summary>
		public string DeviceError { get; }
		
		/// <summary>
		/// Indicates whether the results is a CommandError or a DeviceError.
		/// </summary>
		public bool IsError
		{
			get
			{
				// Non-short-circuit OR is harmless here because both operands are plain null
				// checks without side effects; the result is always the negation of IsSuccess.
				return (CommandError != null | DeviceError != null);
			}
		}

		/// <summary>
		/// Indicates whether the results is successful.
		/// </summary>
		public bool IsSuccess
		{
			get
			{
				return CommandError == null && DeviceError == null;
			}
		}
	}
}
