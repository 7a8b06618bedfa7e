using System;

namespace MicroscopeInterfaces.Devices
{
	/// <summary>
	/// CommandState provide enough information to update a CommandView on the GUI. 
	/// </summary>
	public class CommandState: IEquatable<CommandState>
	{
		private CommandStatus commandStatus;
		private string commandName;
		private string errorMessage; 
		private double? time; 

		/// <summary>
		/// Constructor for CommandStatus that have no time information
		/// </summary>
		/// <param name="commandStatus"></param>
		/// <param name="commandName"></param>
		public CommandState(CommandStatus commandStatus, string commandName) : this(commandStatus, commandName, null, null)
		{ }

		/// <summary>
		/// Constructor for CommandStatus that have time but no error - execess time is parsed to the GUI to indicate if command has taken long.
		/// </summary>
		/// <param name="commandStatus"></param>
		/// <param name="commandName"></param>
		/// <param name="time"></param>
		public CommandState(CommandStatus commandStatus, string commandName, double? time) : this(commandStatus, commandName, time, null)
		{ }

		/// <summary>
		/// Constructor for CommandStatus that have error but no time information 
		/// </summary>
		/// <param name="commandStatus"></param>
		/// <param name="commandName"></param>
		/// <param name="errorMessage"></param>
		public CommandState(CommandStatus commandStatus, string commandName, string errorMessage) : this(commandStatus, commandName, null, errorMessage)
		{ }

		/// <summary>
		/// Constructor for CommandStatus that have both time and error information
		/// </summary>
		/// <param name="commandStatus"></param>
		/// <param name="commandName"></param>
		/// <param name="time"></param>
		/// <param name="errorMessage"></param>
		public CommandState(CommandStatus commandStatus, string commandName, double? time, string errorMessage)
		{
			// Equality, the hash code and Label all concatenate or compare the name, so it must
			// never be null.
			if (commandName == null)
			{
				throw new ArgumentNullException("commandName", "CommandName can not be null.");
			}

			// Rule kept for every instance: an error message exists exactly when the status is
			// Error, never otherwise.
			if (commandStatus == CommandStatus.Error)
			{
				if (errorMessage == null)
				{
					throw new ArgumentNullException("errorMessage", "Error message can not be null is commandStatus is Error");
				}
			}
			else
			{
				if (errorMessage != null)
				{
					throw new ArgumentException("Error message can only have non-null value if commandStatus is Error", "errorMessage");
				}
			}

			this.commandStatus = commandStatus;
			this.commandName = commandName;
			this.errorMessage = errorMessage;
			// Time is not validated; negative or NaN values are stored as given and Label will
			// print them.
			this.time = time;
		}

		public string CommandName
		{
			get { return commandName;  }
		}

		public CommandStatus Status
		{
			get { return commandStatus; }
		}

		public double? Time
		{
			get { return time;  }
		}

		public string ErrorMessage
		{
			get { return errorMessage; }
		}

		/// <summary>
		/// A simple description of the label/state is constructed for the webpage describing the CommandState
		/// </summary>
		public string Label
		{
			get
			{
				if (!Time.HasValue)
				{
					return CommandName;
				}

				// Rounds to whole milliseconds with banker's rounding, e.g. 12.5 becomes "Name (12
				// ms)" and 13.5 becomes "Name (14 ms)".
				return CommandName + " (" + Math.Round(time.Value) + " ms)";
			}
		}

		/// <summary>
		/// Comparison without generic interfaces for CommandState. The obj is checked if null, if it's an object of CommandState etc.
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

			CommandState cs = obj as CommandState;
			if (cs == null)
			{
				return false;
			}

			// String == compares by value, and nullable double == is false when only one side has
			// a value, so equal objects must match in all four fields.
			if (commandName == cs.CommandName && commandStatus == cs.Status && errorMessage == cs.ErrorMessage && time == cs.Time)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Comparison for the interface IEquatable (generic)for CommandState. The cs is checked if null, if it's an object of CommandState etc.
		/// </summary>
		/// <param name="cs"></param>
		/// <returns></returns>
		public bool Equals(CommandState cs)
		{
			if (cs == null)
			{
				return false;
			}

			if (Object.ReferenceEquals(this, cs))
			{
				return true;
			}

			if (commandName == cs.CommandName && commandStatus == cs.Status && errorMessage == cs.ErrorMessage && time == cs.Time)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Hash code built from command name, status, error message and time.
		/// </summary>
		/// <returns></returns>
		public override int GetHashCode()
		{
			if (errorMessage == null)
			{
				// A null message concatenates as an empty string, so this branch gives the same
				// result as the other one; equal objects still hash equally because all fields
				// feed the string.
				return (commandName + commandStatus.ToString() + time.ToString()).GetHashCode();
			}
			else
			{
				return (commandName + commandStatus.ToString() + errorMessage + time.ToString()).GetHashCode();
			}
		}
	}
}
