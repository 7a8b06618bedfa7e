using MicroscopeCommon;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;

namespace SchedulerBasic.Mvvm
{
    /// <summary>
    /// View options.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ViewOptions
    {
        /// <summary>
        /// The names are serialized as text by StringEnumConverter, so renaming a member breaks
        /// saved files.
        /// </summary>
        View1,
        View2,
        View1and2
    }

    /// <summary>
    /// Settings model.
    /// </summary>
    /// <seealso cref="MicroscopeCommon.ObjectLock" />
    public class SettingsModel : ObjectLock
    {
        /// <summary>
        /// The positions
        /// </summary>
        private string positions;

        /// <summary>
        /// Gets or sets the device settings.
        /// </summary>
        /// <value>The device settings.</value>
        public List<DeviceSettingsModel> DeviceSettings { get; set; } = new List<DeviceSettingsModel>();

        /// <summary>
        /// Initializes a new instance of the <see cref="SettingsModel"/> class.
        /// Intended to be used only for deserialization.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <exception cref="ArgumentException">Argument can not be null or empty.;name</exception>
        [JsonConstructor]
        public SettingsModel(string name)
        {
            // Empty and null names are rejected here, so a deserialized model always has a
            // non-empty name.
            if (name == null || name == "")
                throw new ArgumentException("Argument can not be null or empty.", nameof(name));

            this.Name = name;
            

            this.Enabled = false;
            this.ZStackEnabled = false;
            this.ZStackName = null;
            // Assigning through the property also fills PositionsAll, PositionsNumbers and
            // PositionsError; the next three lines then set the same values again.
            this.Positions = "All";
            // Views is set here but not in the index constructor, where it keeps the enum default
            // View1.
            this.Views = ViewOptions.View1;

            this.PositionsAll = true;
            this.PositionsNumbers = new HashSet<int>();
            this.PositionsError = null;

            // This replaces the list made by the field initializer, so Json fills this fresh list.
            this.DeviceSettings = new List<DeviceSettingsModel>();
            this.Channels = new List<ChannelModel>();

            return;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SettingsModel"/> class.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <param name="deviceNames">The device names.</param>
        /// <param name="labels">The labels.</param>
        public SettingsModel(int index, List<string> deviceNames, List<string> labels)
        {
            // The name is built from the index, so index 3 gives "Settings 3".
            this.Name = GetDefaultName(index);
          
            this.Enabled = false;
            this.ZStackEnabled = false;
            this.ZStackName = null;
            this.Positions = "All";

            this.PositionsAll = true;
            this.PositionsNumbers = new HashSet<int>();
            this.PositionsError = null;

            this.DeviceSettings = new List<DeviceSettingsModel>();
            // Device names and labels are paired by index, so labels must hold at least as many
            // items as deviceNames.
            for (int i = 0; i < deviceNames.Count; i++)
            {
                this.DeviceSettings.Add(new DeviceSettingsModel(deviceNames[i], labels[i]));
            }

            // No channels are made here; the list starts empty and Reset and CopyFrom only touch
            // existing entries.
            this.Channels = new List<ChannelModel>();

            return;
        }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        [JsonRequired]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether settings are enabled.
        /// </summary>
        /// <value><c>true</c> if enabled; otherwise, <c>false</c>.</value>
        [JsonRequired]
        public bool Enabled { get; set; }

        /// <summary>
        /// Gets or sets the z stack.
        /// </summary>
        /// <value>The z stack.</value>
        [JsonRequired]
        public bool ZStackEnabled { get; set; }

        /// <summary>
        /// Gets or sets the name of the z stack.
        /// </summary>
        /// <value>The name of the z stack.</value>
        public string ZStackName { get; set; }

        /// <summary>
        /// Gets or sets the positions.
        /// </summary>
        /// <value>The positions.</value>
        [JsonRequired]
        public string Positions
        {
            get
            {
                return this.positions;
            }

            set
            {
                // The raw text is stored even when invalid; the three derived values below always
                // follow it.
                this.positions = value;

                // Each derived value is recomputed from the same text, so PositionsNumbers is
                // empty whenever PositionsError is not null.
                this.PositionsAll = GetPositionsAll(value);
                this.PositionsNumbers = GetPositionsNumbers(value);
                this.PositionsError = ValidatePositions(value);
            }
        }

        /// <summary>
        /// Gets or sets the views.
        /// </summary>
        /// <value>The views.</value>
        [JsonConverter(typeof(StringEnumConverter))]
        public ViewOptions Views { get; set; }

        /// <summary>
        /// Gets the positions all.
        /// </summary>
        /// <value>The positions all.</value>
        [JsonIgnore]
        public bool PositionsAll { get; private set; }

        /// <summary>
        /// Gets the positions.
        /// </summary>
        /// <value>The positions.</value>
        [JsonIgnore]
        public HashSet<int> PositionsNumbers { get; private set; }

        /// <summary>
        /// Gets the positions error.
        /// </summary>
        /// <value>The positions error.</value>
        [JsonIgnore]
        public string PositionsError { get; private set; }

        /// <summary>
        /// Gets or sets the channels.
        /// </summary>
        /// <value>The channels.</value>
        [JsonRequired]
        public List<ChannelModel> Channels { get; set; }

        /// <summary>
        /// Gets or sets the selected channel.
        /// </summary>
        /// <value>The selected channel.</value>
        [JsonIgnore]
        public ChannelModel SelectedChannel { get; set; }

        /// <summary>
        /// Makes the copy of the model.
        /// </summary>
        /// <returns>SettingsModel.</returns>
        public SettingsModel Clone()
        {
            // The source is locked for the whole copy so all fields come from one consistent
            // state.
            this.Lock();

            // The clone starts from the deserialization constructor, so its lists begin empty and
            // are filled below.
            SettingsModel clone = new SettingsModel(this.Name);

            clone.Name = this.Name;
            clone.Enabled = this.Enabled;
            clone.ZStackEnabled = this.ZStackEnabled;
            clone.ZStackName = this.ZStackName;
            // Copying the text rebuilds the derived position values on the clone.
            clone.Positions = this.Positions;
            clone.Views = this.Views;

            // Devices and channels are cloned one by one so the copy shares no item with the
            // source.
            foreach (DeviceSettingsModel settableDeviceModel in this.DeviceSettings)
                clone.DeviceSettings.Add(settableDeviceModel.Clone());

            foreach (ChannelModel channelModel in this.Channels)
                clone.Channels.Add(channelModel.Clone());

            // SelectedChannelModel will be fixed in SettingsViewModel contructor.
            clone.SelectedChannel = this.SelectedChannel;

            this.Unlock();

            return clone;
        }

        /// <summary>
        /// Resets the specified index.
        /// </summary>
        /// <param name="index">The index.</param>
        public void Reset(int index)
        {
            this.Lock();

            this.Name = GetDefaultName(index);

            this.Enabled = false;
            this.ZStackEnabled = false;
            this.ZStackName = null;
            // Setting "All" already resets the derived values; the next three lines repeat them.
            this.Positions = "All";

            this.PositionsAll = true;
            this.PositionsNumbers = new HashSet<int>();
            this.PositionsError = null;

            this.Views = ViewOptions.View1;

            foreach (DeviceSettingsModel settableDeviceModel in this.DeviceSettings)
                settableDeviceModel.Reset();

            // Channels are renumbered from 1, so the first channel gets Reset(1).
            for (int i = 0; i < this.Channels.Count; i++)
                this.Channels[i].Reset(i + 1);

            this.Unlock();

            return;
        }

        /// <summary>
        /// Copies from.
        /// </summary>
        /// <param name="settingsModel">The settings model.</param>
        public void CopyFrom(SettingsModel settingsModel)
        {
            this.Lock();

            // Both models are locked, this one first and the source second, and released in
            // reverse order.
            settingsModel.Lock();

            this.Name = settingsModel.Name;

            this.Enabled = settingsModel.Enabled;
            this.ZStackEnabled = settingsModel.ZStackEnabled;
            this.ZStackName = settingsModel.ZStackName;
            this.Positions = settingsModel.Positions;
            this.Views = settingsModel.Views;

            // Only devices already in this model are updated; devices present only in the source
            // are ignored.
            foreach (DeviceSettingsModel encapsulatedSettableDeviceModel in this.DeviceSettings)
            {
                // Devices are matched by name, not by position in the list; a name absent from the
                // source resets that device.
                DeviceSettingsModel externalSettableDeviceModel = settingsModel.DeviceSettings.Find(item => item.Name == encapsulatedSettableDeviceModel.Name);
                if (externalSettableDeviceModel != null)
                {
                    encapsulatedSettableDeviceModel.CopyFrom(externalSettableDeviceModel);
                }
                else
                {
                    encapsulatedSettableDeviceModel.Reset();
                }
            }

            // Channels are matched by index; extra source channels are dropped and missing ones
            // are reset with their 1-based number.
            for (int i = 0; i < this.Channels.Count; i++)
            {
                if (settingsModel.Channels.Count > i)
                {
                    this.Channels[i].CopyFrom(settingsModel.Channels[i]);
                }
                else
                {
                    this.Channels[i].Reset(i + 1);
                }
            }

            settingsModel.Unlock();

            this.Unlock();

            return;
        }

        /// <summary>
        /// Gets the positions all.
        /// </summary>
        /// <param name="positions">The positions.</param>
        /// <returns>System.Boolean.</returns>
        public static bool GetPositionsAll(string positions)
        {
            // A null text never means all positions.
            if (positions == null)
                return false;

            // The keyword is matched ignoring case and outer spaces, so " ALL " counts.
            return positions.Trim().ToLower() == "all";
        }

        /// <summary>
        /// Gets the positions numbers.
        /// </summary>
        /// <param name="positions">The positions.</param>
        /// <returns>HashSet&lt;System.Int32&gt;.</returns>
        public static HashSet<int> GetPositionsNumbers(string positions)
        {
            // The result is empty both for "All" and for any invalid text, so callers check
            // PositionsAll or the error first.
            HashSet<int> positionsNumbers = new HashSet<int>();

            if (positions == null)
                return positionsNumbers;

            if (positions.Trim().ToLower() == "all")
                return positionsNumbers;

            string[] ranges = positions.Split(',');

            foreach (string range in ranges)
            {
                // Each comma part is a single number or a range; "5-8" gives 5, 6, 7 and 8.
                string[] values = range.Split('-');

                if (values.Length == 1)
                {
                    // Blank parts are skipped, so "1,,3" or a trailing comma still parse.
                    if (values[0].Trim() == "")
                        continue;

                    // int.TryParse accepts surrounding spaces, so " 4" is read as 4.
                    if (!int.TryParse(values[0], out int value))
                        return new HashSet<int>();

                    // Any number outside 0 to 1000 makes the whole result empty, not just this
                    // part.
                    if (value < 0 || value > 1000)
                        return new HashSet<int>();

                    positionsNumbers.Add(value);
                }

                if (values.Length == 2)
                {
                    if (!int.TryParse(values[0], out int leftValue))
                        return new HashSet<int>();

                    if (!int.TryParse(values[1], out int rightValue))
                        return new HashSet<int>();

                    if (leftValue < 0 || leftValue > 1000 || rightValue < 0 || rightValue > 1000)
                        return new HashSet<int>();

                    // A range must rise strictly, so "5-5" and "8-5" both fail.
                    if (leftValue >= rightValue)
                        return new HashSet<int>();

                    // The bounds are inclusive; the set drops duplicates when parts overlap.
                    for (int i = leftValue; i <= rightValue; i++)
                        positionsNumbers.Add(i);
                }

                // Something like "1-2-3" gives three pieces and invalidates the whole text.
                if (values.Length > 2)
                {
                    return new HashSet<int>();
                }
            }

            return positionsNumbers;
        }

        /// <summary>
        /// Validates the positions.
        /// </summary>
        /// <param name="positions">The positions.</param>
        /// <returns>System.String.</returns>
        public static string ValidatePositions(string positions)
        {
            // This must reject exactly what GetPositionsNumbers turns into an empty set, so both
            // methods need to change together.
            if (positions == null)
                return "At least one position must be specified.";

            if (positions.Trim().ToLower() == "all")
                return null;

            string[] ranges = positions.Split(',');

            // Tracks whether any non-blank part was seen, so "," or "  " alone is an error.
            bool positionSpecified = false;

            foreach (string range in ranges)
            {
                string[] values = range.Split('-');

                if (values.Length == 1)
                {
                    // Blank parts are skipped before positionSpecified is set.
                    if (values[0].Trim() == "")
                        continue;

                    if (!int.TryParse(values[0], out int value))
                        return "Value '" + values[0] + "' is not valid a position number.";

                    if (value < 0 || value > 1000)
                        return "Position number '" + value + "' is not between 0 and 1000.";
                }

                if (values.Length == 2)
                {
                    if (!int.TryParse(values[0], out int leftValue))
                        return "Range '" + range + "' is not a valid range of positions.";

                    if (!int.TryParse(values[1], out int rightValue))
                        return "Range '" + range + "' is not a valid range of positions.";

                    if (leftValue < 0 || leftValue > 1000)
                        return "Position number '" + leftValue + "' is not between 0 and 1000.";

                    if (rightValue < 0 || rightValue > 1000)
                        return "Position number '" + rightValue + "' is not between 0 and 1000.";

                    // The message reports the first failing part only; later parts are not
                    // checked.
                    if (leftValue >= rightValue)
                        return "Left value in a range '" + range + "' is not smaller than right value";

                }

                if (values.Length > 2)
                {
                    return "Value '" + range + "' is not numeric.";
                }

                positionSpecified = true;
            }

            // Reached for text made only of commas and spaces.
            if (!positionSpecified)
                return "At least one position must be specified.";

            return null;
        }

        /// <summary>
        /// Gets the default name.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <returns>System.String.</returns>
        private string GetDefaultName(int index)
        {
            // Index 0 gives "Settings 0"; the number is not checked.
            return "Settings " + index;
        }
    }
}
