using System;

namespace MicroscopeInterfaces.Devices
{
	/// <summary>
	/// The device state contains the current state of the device, e.g. active/busy etc... 
	/// If an error orccurs an error message is sent to the user
	/// </summary>
	public class DeviceState: IEquatable<DeviceState>
	{
		private DeviceStatus deviceStatus;
		private string errorMessage;

		public DeviceState(DeviceStatus deviceStatus, string errorMessage = null)
		{
			// Only DeviceStatus.Error may carry a message and it must carry one; Ready, Busy and
			// Disconnected must pass null.
			if ((deviceStatus == DeviceStatus.Error))
			{
				if (errorMessage == null)
				{
					throw new ArgumentNullException("errorMessage", "Error message can not be null is status is Error or HardwareError");
				}
			}
			else
			{
				if (errorMessage != null)
				{
					throw new ArgumentException("Error message can only have non-null value if status is Error or HardwareError", "errorMessage");
				}
			}

			this.deviceStatus = deviceStatus;
			this.errorMessage = errorMessage;
		}

		public DeviceStatus Status
		{
			get { return deviceStatus; }
		}

		public string ErrorMessage
		{
			get { return errorMessage; }
		}

		/// <summary>
		/// Checks if two objects are equal (both status and errormessage)
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}

			if (Object.ReferenceEquals(this, obj))
			{
				return true;
			}

			DeviceState ds = obj as DeviceState;
			if (ds == null)
			{
				return false;
			}

			// Two states are equal only when the status and the exact message text both match.
			if (deviceStatus == ds.Status && errorMessage == ds.ErrorMessage)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Interface for comparison of two objects of class DeviceState (both status and errormessage)
		/// </summary>
		/// <param name="ds"></param>
		/// <returns></returns>
		public bool Equals(DeviceState ds)
		{
			if (ds == null)
			{
				return false;
			}

			if (Object.ReferenceEquals(this, ds))
			{
				return true;
			}

			if (deviceStatus == ds.Status && errorMessage == ds.ErrorMessage)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Hash code built from the status and the error message.
		/// </summary>
		/// <returns></returns>
		public override int GetHashCode()
		{
			if (ErrorMessage == null)
			{
				// Objects that compare equal always produce the same string here, so the hash
				// stays consistent with Equals.
				return deviceStatus.ToString().GetHashCode();
			}
			else
			{
				return (deviceStatus.ToString() + ErrorMessage).GetHashCode();
			}
		}
	}

}
