using System.Collections.ObjectModel;
using System.IO;
using MicroscopeCommon.Devices;
using MicroscopeCommon.Mvvm;
using MicroscopeCommon.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using DeviceFilterWheel.Drivers;
using DeviceFilterWheel.Mvvm;
using MicroscopeInterfaces.Devices;
using MicroscopeInterfaces.Drivers;

namespace DeviceFilterWheel.Devices
{
    #region Settings & Helpers

    /// <summary>
    /// Settings of the device. Corresponds to file 'DeviceName_Device.json'
    /// </summary>
    public class DeviceSettings
    {
        [JsonRequired, JsonConverter(typeof(StringEnumConverter))]
        public SetMode SetMode { get; set; }
        public string SetLabel { get; set; }
        public string SetLinkedDevice { get; set; }

        public string ValidateSettings()
        {
            // This check applies only when SetMode is not None. A null SetLinkedDevice is allowed
            // in every mode.
            if (SetMode != SetMode.None && SetLabel == null) return "SetLabel must be provided unless SetMode is set to None.";
            return null;
        }
    }

    /// <summary>
    /// User settings of the device. Corresponds to file 'DeviceName_DeviceSettings.json'
    /// </summary>
    public class DeviceUserSettings
    {
        /// <summary>Name of filter settings.</summary>
        [JsonRequired]
        public string FilterSettings;
    }

    #endregion

    /// <summary>
    /// Device controlling a filter wheel.
    /// </summary>
    public class FilterWheelDevice : DeviceBase, IDevice, ISettableDevice
    {
        /// <summary>Filter wheel driver.</summary>
        IFilterWheelDriver filterWheelDriver;
        /// <summary>
        /// This object is set once in the constructor and is never null afterwards. The SetMode,
        /// SetLabel and SetLinkedDevice properties read from it.
        /// </summary>
        DeviceSettings deviceSettings;

        /// <summary>Filter settings for each rotation knob position.</summary>
        public DeviceSettingsCollection<FilterSettingsModel> FilterSettings { get; private set; }

        /// <summary>
        /// Current position of filter wheel.
        /// Null if position is unknown.
        /// </summary>
        public int? CurrentPosition { get; private set; }

        /// <summary>
        /// Name of current filter.
        /// Null if filter is unknown.
        /// </summary>
        public string CurrentFilter { get; private set; }

        /// <summary>
        /// A list of all available filters.
        /// </summary>
        public ObservableCollection<string> Settings { get { return FilterSettings.NamesCollection; } }

        /// <summary>
        /// How filter wheel position is set by device object.
        /// Either None, it is set as string within Settings, or it is set as double channel within Settings.
        /// </summary>
        public SetMode SetMode {get { return deviceSettings.SetMode; } }

        /// <summary>
        /// Label used for setting filter wheel position using SetMode 'String'.
        /// </summary>
        public string SetLabel { get { return deviceSettings.SetLabel; } }

        /// <summary>
        /// Name of device should be called to set the filter wheel.
        /// </summary>
        public string SetLinkedDevice { get { return deviceSettings.SetLinkedDevice; } }

        /// <summary>
        /// Create a filter wheel device.
        /// Loads the device settings json files.
        /// </summary>
        /// <param name="name">Name of device.</param>
        /// <param name="microscopeFolder">Folder of microscope settings.</param>
        /// <param name="userFolder">Folder of user settings.</param>
        /// <param name="deviceDriver">Filter wheel driver.</param>
        public FilterWheelDevice(string name, string microscopeFolder, string userFolder, IFilterWheelDriver deviceDriver) : base(name, deviceDriver)
        {
            string errorMessage = Json.TryLoadFromJsonFile(microscopeFolder, name + "_Device.json", out this.deviceSettings);
            if (errorMessage != null) throw new System.Exception("Settings file " + name + "_Device.json is not valid. " + errorMessage);
            // Validation runs after parsing succeeds. ValidateSettings is called twice only to
            // build the message.
            if (deviceSettings.ValidateSettings() != null ) throw new System.Exception("Settings file " + name + "_Device.json is not valid. " + deviceSettings.ValidateSettings());

            // The collection starts empty, and filter names resolve only after LoadUserSettings
            // fills it.
            this.FilterSettings = new DeviceSettingsCollection<FilterSettingsModel>("Filter");

            this.filterWheelDriver = deviceDriver;
        }


        #region JSON commands

        /// <summary>Execute device command from Json string representing a command.</summary>
        /// <param name="command">Json string representing a command.</param>
        /// <returns>Json string representing the response is returned.</returns>
        public override string ExecuteJsonCommand(string command)
        {
            string commandName = MicroscopeCommon.Commands.CommandGeneric.GetCommandName(command);
            // A command whose name cannot be read gets a generic error response instead of an
            // exception.
            if (commandName == null) return new MicroscopeCommon.Commands.ResponseGeneric("JSON representation of command is not valid.").ToJsonString();
            switch (commandName)
            {
                case "Move":
                    { // Move command
                        // The full command string is parsed again as the specific type. FilterName
                        // is required, and Force defaults to false when it is absent.
                        string errorMessage = Json.TryLoadFromJsonString(command, out DeviceFilterWheel.Commands.CommandMove filterMoveCommand);
                        if (errorMessage != null) return new MicroscopeCommon.Commands.ResponseGeneric("Json representation of 'Move' command is not valid. " + errorMessage).ToJsonString();
                        return new MicroscopeCommon.Commands.ResponseGeneric(Move(filterMoveCommand.FilterName, filterMoveCommand.Force)).ToJsonString();
                    }

                case "MoveTo":
                    { // MoveTo command
                        string errorMessage = Json.TryLoadFromJsonString(command, out DeviceFilterWheel.Commands.CommandMoveTo filterMoveToCommand);
                        if (errorMessage != null) return new MicroscopeCommon.Commands.ResponseGeneric("Json representation of 'MoveTo' command is not valid. " + errorMessage).ToJsonString();
                        return new MicroscopeCommon.Commands.ResponseGeneric(MoveTo(filterMoveToCommand.Position, filterMoveToCommand.Force)).ToJsonString();
                    }
                default:
                    // Command names not handled here are passed on to the base device.
                    return base.ExecuteJsonCommand(command);
            }
        }

        #endregion

        #region Save/Load User Data

        /// <summary>Save user settings.</summary>
        /// <param name="directory">Directory for saving settings.</param>
        /// <returns>Null if operation was successful. Error message otherwise.</returns>
        public string SaveUserSettings(string directory)
        {
            // save filter settings
            FilterSettings.SaveItemsToJsonFile(Path.Combine(directory, Name + "_FilterSettings.json"));
            
            return null;
        }

        /// <summary>Load user settings</summary>
        /// <param name="directory">Directory for file containing settings.</param>
        /// <returns>Null if operation was successful. Error message otherwise.</returns>
        public string LoadUserSettings(string directory)
        {
            // load filter settings
            FilterSettings.LoadItemsFromJsonFile(Path.Combine(directory, Name + "_FilterSettings.json"));

            // load device user settings
            string errorMessage;
            errorMessage = Json.TryLoadFromJsonFile(Path.Combine(directory, Name + "_DeviceSettings.json"), out DeviceUserSettings deviceUserSettings);
            // If this file fails to load, the wheel is not moved, although the filter settings
            // above stay loaded.
            if (errorMessage != null) return "Could not read user settings file '" + Name + "_DeviceSettings.json'. " + errorMessage;

            // initial device settings
            DeviceResult result;
            // Set moves the physical wheel, so loading user settings can block until the move
            // ends. Force is false, so no move happens if the wheel is already there.
            result = Set(deviceUserSettings.FilterSettings);
            if (result.CommandError != null) return "Could not set filter wheel to settings '" + deviceUserSettings.FilterSettings + "'. " + result.CommandError;

            return null;
        }

        /// <summary>
        /// Get the description of settings.
        /// In most cases, calls to Set(settings, *) and Move(settings, *) result in the same target state.
        /// </summary>
        /// <param name="settings">Name of settings.</param>
        /// <param name="description">Description of settings.</param>
        /// <returns>Null if command succeeded. Error message otherwise.</returns>
        public string GetSettingsDescription(string settings, out string description)
        {
            // The description is empty, never null, when the settings name is unknown.
            description = "";

            FilterSettingsModel position = FilterSettings.GetItem(settings);
            if (position == null) return "Filter settings '" + settings + "' does not exit.";
            description = string.Format("pos: {0}", position.Position);
            return null;

        }

        #endregion


        #region Interface IDevice implementation

        /// <summary> Connect device. </summary>
        /// <returns>Result of the command.</returns>
        protected override DeviceResult DeviceConnect()
        {
            // The position is cleared first, so a failed connect always leaves it unknown.
            CurrentPosition = null;
            CurrentFilter = null;
            DeviceResult result = base.DeviceConnect();
            if (result.CommandError == null)
            {
                // The position reported by the driver is used as is. CurrentFilter stays null
                // because the filter name is not looked up from the position.
                DriverResult driverResult = filterWheelDriver.GetPosition(out int position);
                if (driverResult.CommandError == null)
                {
                    CurrentPosition = position;
                    CurrentFilter = null;
                    return new DeviceResult();
                }
                else
                {
                    CurrentPosition = null;
                    CurrentFilter = null;
                    return new DeviceResult(driverResult);
                }
            }
            else {
                return result;
            }
        }

        /// <summary> Disconnect device. </summary>
        /// <returns>Result of the command.</returns>
        protected override DeviceResult DeviceDisconnect()
        {
            // Clearing the state before the base disconnect means the position is unknown even if
            // the disconnect fails.
            CurrentPosition = null;
            CurrentFilter = null;
            return base.DeviceDisconnect();
        }

        #endregion


        #region Interface ISettableDevice implementation



        /// <summary> 
        /// Changes filter wheel settings by calling Move.
        /// Returns only when the filter wheel reached its final position. Can take more tens of seconds.
        /// Move(settings) moves the filter to the respective filter settings.
        /// </summary>
        /// <param name="settings">The settings to change the filter wheel position to.</param>
        /// <param name="position">Ignored parameter</param>
        /// <returns>Result of the command.</returns>
        public DeviceResult Set(string settings, string position = null)
        {
            return Move(settings);
        }

        #endregion


        #region Public API

        /// <summary> 
        /// Executes command blocking. Does not return until filter wheels reached the target position.
        /// Moves the filter wheel to setting for filter with name filter.
        /// </summary>
        /// <param name="filter">Setting name for the filter.</param> 
        /// <returns>Result of the command.</returns>
        public DeviceResult Move(string filter, bool force = false)
        {
            return InvokeDeviceCommand(() => DeviceMove(filter, force), nameof(Move));
        }


        /// <summary> Starts execution of command in a new thread.  </summary>
        /// <param name="filter">Setting name for the filter.</param>
        /// <returns>Result of starting the command.</returns>
        public DeviceResult BeginMove(string filter, bool force = false)
        {
            // This overload takes a filter name and starts a Move, while the int overload below
            // starts a MoveTo.
            return BeginInvokeDeviceCommand(() => DeviceMove(filter, force), nameof(Move));
        }

        /// <summary>
        /// Executes command blocking. Does not return until filter wheels reached the target position.
        /// Looks up the filter wheel position of the filter setting, moves there with MoveTo
        /// and, when the move succeeds, records the filter name as the current filter.
        /// </summary>
        /// <param name="filter">Setting name for the filter.</param> 
        /// <returns>Result of the command.</returns>
        private DeviceResult DeviceMove(string filter,bool force)
        {
            FilterSettingsModel position = FilterSettings.GetItem(filter);
            if (position == null) return new DeviceResult("Filter settings '" + filter + "' does not exit.");

            int setting = position.Position;
            DeviceResult result = DeviceMoveTo(setting,force);
            if (result.CommandError == null) CurrentFilter = filter;
            return result;
            
        }

        /// <summary> 
        /// Executes command blocking. Does not return until filter wheels reached the target position.
        /// Moves the filter wheel to the given position.
        /// </summary>
        /// <param name="position">Absolute target position for the filter wheel.</param>
        /// <returns>Result of the command.</returns>
        public DeviceResult MoveTo(int position, bool force = false)
        {
            return InvokeDeviceCommand(() => DeviceMoveTo(position, force), nameof(MoveTo));
        }

        /// <summary> Starts execution of command in a new thread.  </summary>
        /// <param name="position">Absolute target position for the filter wheel.</param>
        /// <returns>Result of starting the command.</returns>
        public DeviceResult BeginMove(int position, bool force = false)
        {
            return BeginInvokeDeviceCommand(() => DeviceMoveTo(position, force), nameof(MoveTo));
        }

        /// <summary>Move to an absolute filter wheel position.</summary>
        /// <param name="position">Absolute filter wheel position.</param>
        /// <returns>Result of the command.</returns>
        private DeviceResult DeviceMoveTo(int position, bool force)
        {
            // The timer is reset first, so the elapsed time also covers a skipped move.
            TimerReset();
            
            // A move is skipped only when the cached position matches. After any error or
            // disconnect CurrentPosition is null, so the next move always reaches the driver.
            if (CurrentPosition==position && !force)
            {
                return new DeviceResult(TimerElapsed());
            }
            else
            {
                DriverResult result = filterWheelDriver.Move(position);

                if (result.CommandError != null)
                {
                    // After a failed move the wheel position is unknown, so the cache is cleared
                    // instead of keeping the old value.
                    CurrentPosition = null;
                    CurrentFilter = null;
                    return new DeviceResult(result);
                }
                else
                {
                    CurrentPosition = position;
                    // A move by position is not mapped back to a filter name; DeviceMove sets
                    // the name afterwards when it moved by filter name.
                    CurrentFilter = null;
                    return new DeviceResult(result, TimerElapsed());
                }
            }
        }

        #endregion
    }
}
