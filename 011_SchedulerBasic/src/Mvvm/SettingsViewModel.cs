using DeviceCamera.Devices;
using DeviceStageXYZ.Devices;
using DeviceStageXYZ.Mvvm;
using MicroscopeCommon;
using MicroscopeCommon.Mvvm;
using MicroscopeInterfaces.Devices;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;

namespace SchedulerBasic.Mvvm
{
    /// <summary>
    /// Class SettingsViewModel.
    /// Implements the <see cref="MicroscopeCommon.Mvvm.ViewModelBase" />
    /// </summary>
    /// <seealso cref="MicroscopeCommon.Mvvm.ViewModelBase" />
    public class SettingsViewModel : ViewModelBase
    {
        /// <summary>
        /// The settings models
        /// </summary>
        private SettingsViewModel[] _settingsModels;

        /// <summary>
        /// The enabled
        /// </summary>
        private bool _enabled;
        /// <summary>
        /// The name
        /// </summary>
        private string _name;
        /// <summary>
        /// The z stack
        /// </summary>
        private bool _zStackEnabled;
        /// <summary>
        /// The name of the z stack
        /// </summary>
        private string _zStackName;
        /// <summary>
        /// The positions
        /// </summary>
        private string _positions;
        /// <summary>
        /// The views
        /// </summary>
        private string _views;

        /// <summary>
        /// The selected channel
        /// </summary>
        private ChannelViewModel _selectedChannel;

        /// <summary>
        /// The stage XYZ device
        /// </summary>
        private StageXYZDevice _stageXYZDevice;
        /// <summary>
        /// The stage XYZ view model
        /// </summary>
        private StageXYZViewModel _stageXYZViewModel;

        /// <summary>
        /// Initializes a new instance of the <see cref="SettingsViewModel"/> class.
        /// </summary>
        /// <param name="header">The header.</param>
        /// <param name="settingsModel">The settings model.</param>
        /// <param name="deviceComponentsList">The device components list.</param>
        /// <param name="channelPresets">The channel presets.</param>
        /// <exception cref="ArgumentException">Settings model contains device which does not exist or which is not settable before settings. - settingsModel</exception>
        public SettingsViewModel(string header, SettingsModel settingsModel, List<DeviceComponents> deviceComponentsList, List<ChannelModel> channelPresets)
        {
            // The list holds the display labels, not the enum names, in enum order.
            this.ViewsList = new List<string>(ViewOptionsExtensions.GetLabels());

            this.Header = header;

            // The model is kept by reference; edits reach it only through Save.
            this.Model = settingsModel;

            // Get XYZ Stage device and its view model for z stacks.
            _stageXYZDevice = null;
            _stageXYZViewModel = null;
            // The first component whose device and view model are both the stage types wins.
            foreach (DeviceComponents deviceComponents in deviceComponentsList)
            {
                _stageXYZDevice = deviceComponents.Device as StageXYZDevice;
                _stageXYZViewModel = deviceComponents.ViewModel as StageXYZViewModel;

                if (_stageXYZDevice != null && _stageXYZViewModel != null)
                    break;
            }

            // Without a stage the z-stack names and positions cannot be shown, so construction
            // fails.
            if (_stageXYZDevice == null || _stageXYZViewModel == null)
                throw new Exception("Can't find XYZ stage device in the system.");

            // Get camera device to define which camera settings are visible.
            CameraDevice cameraDevice = null;
            foreach (DeviceComponents deviceComponents in deviceComponentsList)
            {
                cameraDevice = deviceComponents.Device as CameraDevice;

                if (cameraDevice != null)
                    break;
            }

            if (cameraDevice == null)
                throw new Exception("Can't find camera device in the system.");

            // The views choice is shown only when the camera reports more than one view.
            this.ShowViews = cameraDevice.DeviceSettings.Views > 1 ? Visibility.Visible : Visibility.Collapsed;

            this.DeviceSettingsViewModels = new ObservableCollection<DeviceSettingsViewModel>();

            foreach (DeviceSettingsModel deviceSettings in settingsModel.DeviceSettings)
            {
                // Devices are matched by name; an unknown name aborts construction.
                DeviceComponents deviceComponents = deviceComponentsList.Find(x => x.Name == deviceSettings.Name);

                if (deviceComponents == null)
                    throw new ArgumentException("Settings model contains device which does not exist.", nameof(settingsModel));

                ISettableDevice settableDevice = deviceComponents.Device as ISettableDevice;
                // Only devices set before settings may appear here; any other aborts construction.
                if (settableDevice == null || settableDevice.SetMode != SetMode.BeforeSettings)
                    throw new ArgumentException("Settings model contains device '" + deviceSettings.Name + "' which is not settable before settings.", nameof(settingsModel));

                DeviceSettingsViewModel deviceSettingsViewModel = new DeviceSettingsViewModel(deviceSettings, settableDevice.Settings);
                // Child changes are forwarded so this view model raises Dirty and rechecks the
                // device list.
                deviceSettingsViewModel.Dirty += this.SettableDeviceViewModel_Dirty;
                deviceSettingsViewModel.ErrorsChanged += this.SettableDeviceViewModel_ErrorsChanged;

                this.DeviceSettingsViewModels.Add(deviceSettingsViewModel);
            }

            // The names collection is shared with the stage, so added z-stacks appear in the list.
            this.ZStackNames = _stageXYZDevice.ZStackSettings.NamesCollection;

            // The array is passed to each channel before it is fully filled.
            this.Channels = new ChannelViewModel[settingsModel.Channels.Count];
            for (int i = 0; i < settingsModel.Channels.Count; i++)
            {
                // Channel captions are 1-based, so index 0 shows as "Channel 1".
                ChannelViewModel channelViewModel = new ChannelViewModel(this.Channels, "Channel " + (i + 1), settingsModel.Channels[i], deviceComponentsList, channelPresets);
                channelViewModel.Dirty += this.ChannelViewModel_Dirty;
                channelViewModel.ErrorsChanged += this.ChannelViewModel_ErrorsChanged;

                this.Channels[i] = channelViewModel;
            }

            // The SelectedChannel in model might be a new one and does not reference any item in Channels so fix it.
            this.SelectedChannel = this.Channels[0];

            this.SynchronizeSettingsCommand = new ViewModelCommand(this.SynchronizeSettings);
            this.ShowPositionsInfoCommand = new ViewModelCommand(this.ShowPositionsInfo);

            // Enabled is listed with the dependent properties, since each of their validators
            // returns no error while disabled.
            this.RegisterProperty("Enabled", null, new List<string>() { "Name", "ZStackName", "Positions", "Channels", "DeviceSettingsViewModels" });
            this.RegisterProperty("Name", this.ValidateName);
            // Turning the z-stack on or off changes whether an empty z-stack name is an error.
            this.RegisterProperty("ZStackEnabled", null, new List<string>() { "ZStackName" });
            this.RegisterProperty("ZStackName", this.ValidateZStack);
            this.RegisterProperty("Positions", this.ValidatePositions);
            this.RegisterProperty("Channels", this.ValidateChannels);
            this.RegisterProperty("DeviceSettingsViewModels", this.ValidateDeviceSettings);

            // Runs last so that every validator and child view model exists before the fields are
            // loaded from the model.
            this.Cancel();

            return;
        }

        /// <summary>
        /// Synchronizes the settings.
        /// </summary>
        public MicroscopeCommon.Mvvm.ViewModelCommand SynchronizeSettingsCommand { get; set; }

        /// <summary>
        /// Gets the positions information command.
        /// </summary>
        /// <value>The positions information command.</value>
        public MicroscopeCommon.Mvvm.ViewModelCommand ShowPositionsInfoCommand { get; set; }

        /// <summary>
        /// Occurs when [dirty].
        /// </summary>
        public event EventHandler Dirty;

        /// <summary>
        /// Gets the header.
        /// </summary>
        /// <value>The header.</value>
        public string Header { get; }

        /// <summary>
        /// Gets or sets a value indicating whether camera and illumination settings are enabled.
        /// </summary>
        /// <value><c>true</c> if enabled; otherwise, <c>false</c>.</value>
        public bool Enabled
        {
            get
            {
                return this._enabled;
            }
            set
            {
                this.SetProperty("Enabled", ref this._enabled, value);
                this.OnDirty();
            }
        }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name
        {
            get
            {
                return this._name;
            }
            set
            {
                this.SetProperty("Name", ref this._name, value);
                this.OnDirty();
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether z stack is enabled.
        /// </summary>
        /// <value><c>true</c> if z stack; otherwise, <c>false</c>.</value>
        public bool ZStackEnabled
        {
            get
            {
                return this._zStackEnabled;
            }
            set
            {
                this.SetProperty("ZStackEnabled", ref this._zStackEnabled, value);
                this.OnDirty();
            }
        }

        /// <summary>
        /// Gets or sets the name of the z stack.
        /// </summary>
        /// <value>The name of the z stack.</value>
        public string ZStackName
        {
            get
            {
                return this._zStackName;
            }
            set
            {
                this.SetProperty("ZStackName", ref this._zStackName, value);
                this.OnDirty();
            }
        }

        /// <summary>
        /// Gets the z stack names.
        /// </summary>
        /// <value>The z stack names.</value>
        public ObservableCollection<string> ZStackNames { get; }

        /// <summary>
        /// Gets or sets the positions.
        /// </summary>
        /// <value>The positions.</value>
        public string Positions
        {
            get
            {
                return this._positions;
            }
            set
            {
                this.SetProperty("Positions", ref this._positions, value);
                this.OnDirty();
            }
        }

        /// <summary>
        /// Gets the show views.
        /// </summary>
        /// <value>The show views.</value>
        public Visibility ShowViews { get; private set; }

        /// <summary>
        /// Gets or sets the views.
        /// </summary>
        /// <value>The views.</value>
        public string Views
        {
            get
            {
                return this._views;
            }
            set
            {
                this.SetProperty("Views", ref this._views, value);
                this.OnDirty();
            }
        }

        /// <summary>
        /// Gets the views list.
        /// </summary>
        /// <value>The views list.</value>
        public List<string> ViewsList { get; }

        /// <summary>
        /// Gets or sets the settable devices.
        /// </summary>
        /// <value>The settable devices.</value>
        public ObservableCollection<DeviceSettingsViewModel> DeviceSettingsViewModels { get; }

        /// <summary>
        /// Gets or sets the channels.
        /// </summary>
        /// <value>The channels.</value>
        public ChannelViewModel[] Channels { get; }

        /// <summary>
        /// Gets or sets the selected channel.
        /// </summary>
        /// <value>The selected channel.</value>
        public ChannelViewModel SelectedChannel
        {
            get
            {
                return this._selectedChannel;
            }
            set
            {
                // The SelectedChannel in model must reference model in the Channels list.
                this.Model.SelectedChannel = value.Model;

                this.SetProperty("SelectedChannel", ref this._selectedChannel, value);
            }
        }

        /// <summary>
        /// Gets or sets the model.
        /// </summary>
        /// <value>The model.</value>
        public SettingsModel Model { get; }

        /// <summary>
        /// Cancels this instance.
        /// </summary>
        public void Cancel()
        {
            // Each assignment goes through the setter, so loading raises Dirty and runs
            // validation.
            this.Enabled = this.Model.Enabled;
            this.Name = this.Model.Name;
            this.ZStackEnabled = this.Model.ZStackEnabled;
            this.ZStackName = this.Model.ZStackName;
            this.Positions = this.Model.Positions;
            this.Views = ViewOptionsExtensions.ViewOptionsToLabel(this.Model.Views);

            foreach (DeviceSettingsViewModel deviceSettingsViewModel in this.DeviceSettingsViewModels)
                deviceSettingsViewModel.Cancel();

            foreach (ChannelViewModel channelViewModel in this.Channels)
                channelViewModel.Cancel();

            return;
        }

        /// <summary>
        /// Saves this instance.
        /// </summary>
        public void Save()
        {
            // The model stays locked while device and channel view models save, so the whole set
            // is written at once.
            this.Model.Lock();

            this.Model.Enabled = this.Enabled;
            this.Model.Name = this.Name;
            this.Model.ZStackEnabled = this.ZStackEnabled;
            this.Model.ZStackName = this.ZStackName;
            this.Model.Positions = this.Positions;
            // Throws if Views is not one of the three labels; the model fields set above are kept
            // and it stays locked.
            this.Model.Views = ViewOptionsExtensions.LabelToViewOptions(this.Views);

            foreach (DeviceSettingsViewModel deviceSettingsViewModel in this.DeviceSettingsViewModels)
                deviceSettingsViewModel.Save();

            foreach (ChannelViewModel channelViewModel in this.Channels)
                channelViewModel.Save();

            this.Model.Unlock();

            return;
        }

        /// <summary>
        /// Synchronizes the settings.
        /// </summary>
        public void SynchronizeSettings()
        {
            this.Enabled = true;
            this.ZStackEnabled = true;

            // The z-stack name is only taken when the stage has one selected; otherwise the
            // previous name stays.
            if (_stageXYZViewModel.ZStackSettingsColumnViewModel.SelectedSettingsModel != null)
                this.ZStackName = ((MicroscopeCommon.Mvvm.DeviceSettingsModel)_stageXYZViewModel.ZStackSettingsColumnViewModel.SelectedSettingsModel).Name;
        }

        /// <summary>
        /// Shows the positions information.
        /// </summary>
        public void ShowPositionsInfo()
        {
            string text = "";

            // Works from the unsaved text in the view model, not from the model.
            HashSet < int> positionsNumbers = SettingsModel.GetPositionsNumbers(this._positions);
            bool positionsAll = SettingsModel.GetPositionsAll(this._positions);
            // While settings are disabled this returns null, so the table is shown even for
            // invalid text.
            string valid = this.ValidatePositions();

            text += "Specifies positions which will be imaged using this settings. Enter keyword 'All' or position numbers and/or position ranges separated by a comma, for example '1,2,5-8'.";

            text += "\n\nPositions: '" + this._positions + "'";

            if (valid != null)
            {
                text += "\nError: " + valid;
            }
            else
            {
                text += "\n\nNumber\tImaged\tPosition";
                foreach (PositionSettingsModel position in _stageXYZDevice.PositionSettings)
                {
                    // "All" marks every position; otherwise a position is marked when its number
                    // is in the set.
                    string imaged = positionsAll || positionsNumbers.Contains(position.GetPositionNumber()) ? "Yes" : "";
                    text += "\n" + position.GetPositionNumber() + "\t" + imaged + "\t" + position.Name;
                }
            }

            MessageBox.Show(text, "Microscope Control Software", MessageBoxButton.OK);

            return;
        }

        /// <summary>
        /// Validates the name.
        /// </summary>
        /// <returns>System.String.</returns>
        private string ValidateName()
        {
            // Disabled settings are never reported as invalid, so they can be saved incomplete.
            if (!this.Enabled)
                return null;

            if (string.IsNullOrEmpty(this._name))
                return "Name must be defined.";

            if (!MicroscopeCommon.Utilities.Validation.IsValidFileName(this.Name))
                return "Name can not contain characters not allowed in file names.";

            // An underscore is refused besides the file-name rule.
            if (this.Name.Contains("_"))
                return "Name can not contain '_' character.";

            return null;
        }

        /// <summary>
        /// Validates the z stack.
        /// </summary>
        /// <returns>System.String.</returns>
        private string ValidateZStack()
        {
            if (!this.Enabled)
                return null;

            if (!this.ZStackEnabled)
                return null;

            if (string.IsNullOrEmpty(this._zStackName))
                return "ZStack must be defined.";

            return null;
        }

        /// <summary>
        /// Validates the positions.
        /// </summary>
        /// <returns>System.String.</returns>
        private string ValidatePositions()
        {
            if (!this.Enabled)
                return null;

            // The same rule as the model uses, so the view model accepts only what the model
            // reports as valid.
            return SettingsModel.ValidatePositions(this._positions);
        }

        /// <summary>
        /// Validates the channels.
        /// </summary>
        /// <returns>System.String.</returns>
        private string ValidateChannels()
        {
            if (!this.Enabled)
                return null;

            // Only the first channel with errors is named.
            foreach (ChannelViewModel channelViewModel in this.Channels)
                if (channelViewModel.HasErrors)
                    return "The channel " + channelViewModel.Name + " has errors.";

            return null;
        }

        /// <summary>
        /// Validates the settable devices.
        /// </summary>
        /// <returns>System.String.</returns>
        private string ValidateDeviceSettings()
        {
            if (!this.Enabled)
                return null;

            foreach (DeviceSettingsViewModel deviceSettingsViewModel in this.DeviceSettingsViewModels)
                if (deviceSettingsViewModel.HasErrors)
                    return "Errors for device setting " + deviceSettingsViewModel.Name + ".";

            return null;
        }

        /// <summary>
        /// Called when [dirty].
        /// </summary>
        private void OnDirty()
        {
            this.Dirty?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Settables the device view model errors changed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="DataErrorsChangedEventArgs"/> instance containing the event data.</param>
        private void SettableDeviceViewModel_ErrorsChanged(object sender, DataErrorsChangedEventArgs e)
        {
            // A child error change revalidates the whole device list property.
            this.ValidateProperty("DeviceSettingsViewModels");
            return;
        }

        /// <summary>
        /// Settables the device view model dirty.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void SettableDeviceViewModel_Dirty(object sender, EventArgs e)
        {
            this.OnDirty();
            return;
        }

        /// <summary>
        /// Channels the view model errors changed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="DataErrorsChangedEventArgs"/> instance containing the event data.</param>
        private void ChannelViewModel_ErrorsChanged(object sender, DataErrorsChangedEventArgs e)
        {
            this.ValidateProperty("Channels");
            return;
        }

        /// <summary>
        /// Channels the view model dirty.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void ChannelViewModel_Dirty(object sender, EventArgs e)
        {
            this.OnDirty();
            return;
        }


    }

    /// <summary>
    /// Class ViewOptionsExtensions.
    /// </summary>
    public static class ViewOptionsExtensions
    {
        /// <summary>
        /// Gets the labels.
        /// </summary>
        /// <returns>System.String[].</returns>
        public static string[] GetLabels()
        {
            ViewOptions[] enumValues = (ViewOptions[])Enum.GetValues(typeof(ViewOptions));
            string[] labels = new string[enumValues.Length];

            for (int i = 0; i < enumValues.Length; i++)
                labels[i] = ViewOptionsToLabel(enumValues[i]);

            return labels;
        }

        /// <summary>
        /// Views the options to label.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns>System.String.</returns>
        /// <exception cref="ArgumentException">Unsupported key value. - key</exception>
        public static string ViewOptionsToLabel(this ViewOptions key)
        {
            // Every enum member needs a case here and in LabelToViewOptions, or GetLabels throws
            // when building the list.
            switch (key)
            {
                case ViewOptions.View1:
                    return "View 1";
                case ViewOptions.View2:
                    return "View 2";
                case ViewOptions.View1and2:
                    return "Both views";
                default:
                    throw new ArgumentException("Unsupported key value.", nameof(key));
            }
        }

        /// <summary>
        /// Labels to view options.
        /// </summary>
        /// <param name="label">The label.</param>
        /// <returns>ViewOptions.</returns>
        /// <exception cref="ArgumentException">Unsupported label value. - label</exception>
        public static ViewOptions LabelToViewOptions(string label)
        {
            // Matching is exact and case-sensitive against the labels above.
            switch (label)
            {
                case "View 1":
                    return ViewOptions.View1;
                case "View 2":
                    return ViewOptions.View2;
                case "Both views":
                    return ViewOptions.View1and2;
                default:
                    throw new ArgumentException("Unsupported label value.", nameof(label));
            }
        }
    }
}
