using DeviceAcquisitionController.Devices;
using DeviceAcquisitionController.Mvvm;
using DeviceCamera.Devices;
using DeviceCamera.ImageData;
using MicroscopeCommon;
using MicroscopeCommon.Mvvm;
using MicroscopeCommon.Utilities;
using MicroscopeInterfaces.Devices;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace SchedulerBasic.Mvvm
{
    /// <summary>Viewmodel class for editing channel model object in channel editor</summary>
    public class ChannelViewModel : ViewModelBase
    {
        /// <summary><see cref="Channels"/></summary>
        private ChannelViewModel[] _channels;
        /// <summary><see cref="Enabled"/></summary>
        private bool _enabled;
        /// <summary><see cref="AcquireNthTimePoint"/></summary>
        private string _acquireNthTimePoint;
        /// <summary><see cref="AcquiredByStack"/></summary>
        private bool _acquiredByStack;
        /// <summary><see cref="Name"/></summary>
        private string _name;
        /// <summary><see cref="Color"/></summary>
        private ImageColor _color;
        /// <summary>View models of the devices used in the channel</summary>
        private List<ISettableViewModel> _deviceViewModels;
        /// <summary><see cref="IlluminationSetting"/></summary>
        private string _illuminationSetting;
        /// <summary><see cref="ExposureSetting"/></summary>
        private string _exposureSetting;
        /// <summary><see cref="CameraOne"/></summary>
        private bool _cameraOne;
        /// <summary>View model of the acquisition controller device</summary>
        private AcquisitionControllerViewModel _acquisitionControllerViewModel;

        /// <summary>Channel model object</summary>
        public ChannelModel Model { get; }
        /// <summary>Channel header (usually channel number)</summary>
        public string Header { get; }
        /// <summary>Channel is acquired with the stack</summary>
        public bool AcquiredByStack
        {
            get
            {
                return _acquiredByStack;
            }
            private set
            {
                if (_acquiredByStack != value)
                {
                    _acquiredByStack = value;
                    OnPropertyChanged(nameof(AcquiredByStack));
                }
            }
        }
        /// <summary>Channel is enabled for acquisition</summary>
        public bool Enabled
        {
            get
            {
                return _enabled;
            }
            set
            {
                SetProperty(nameof(Enabled), ref _enabled, value);
                OnDirty();
                UpdateAcquiredByStack();
            }
        }
        /// <summary>Channel is acquired every nth time point</summary>
        public string AcquireNthTimePoint
        {
            get
            {
                return _acquireNthTimePoint;
            }
            set
            {
                SetProperty(nameof(AcquireNthTimePoint), ref _acquireNthTimePoint, value);
                OnDirty();
                UpdateAcquiredByStack();
            }
        }
        /// <summary>Channel name</summary>
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                SetProperty(nameof(Name), ref _name, value);
                OnDirty();
            }
        }
        /// <summary>Channel color</summary>
        public ImageColor Color
        {
            get
            {
                return _color;
            }
            set
            {
                SetProperty(nameof(Color), ref _color, value);
                OnDirty();
            }
        }
        /// <summary>Possible values for Color</summary>
        public List<ImageColor> Colors
        {
            get
            {
                return new List<ImageColor>(new ImageColor[] { 
                    ImageColor.Black, ImageColor.Blue, ImageColor.Cyan, ImageColor.Green, ImageColor.Magenta, ImageColor.Red, ImageColor.Yellow
                });
            }
        }
        /// <summary>Device setting view models</summary>
        public ObservableCollection<DeviceSettingsViewModel> DeviceSettingsViewModels { get; }
        /// <summary>Illumination setting names possible to select</summary>
        public ObservableCollection<string> IlluminationSettings { get; }
        /// <summary>Selected illumination setting name</summary>
        public string IlluminationSetting
        {
            get
            {
                return _illuminationSetting;
            }
            set
            {
                SetProperty(nameof(IlluminationSetting), ref _illuminationSetting, value);
                OnDirty();
            }
        }
        /// <summary>Exposure setting names possible to select</summary>
        public ObservableCollection<string> ExposureSettings { get; }
        /// <summary>Selected exposure setting name</summary>
        public string ExposureSetting
        {
            get
            {
                return _exposureSetting;
            }
            set
            {
                SetProperty(nameof(ExposureSetting), ref _exposureSetting, value);
                OnDirty();
            }
        }
        /// <summary>Flag if the UI elements to select camera are visible</summary>
        public Visibility ShowCameraSelection { get; }
        /// <summary>Flag if the channel is acquired by camera one</summary>
        public bool CameraOne
        {
            get
            {
                return _cameraOne;
            }
            set
            {
                SetProperty(nameof(CameraOne), ref _cameraOne, value);
                OnDirty();
            }
        }
        /// <summary>Value for <see cref="AcquireNthTimePoint"/> property binding</summary>
        public static List<string> AcquireNthTimePointList { get; } = NthTimePointUtils.NthTimePointStringValues;
        /// <summary>List of channel presets</summary>
        public List<ChannelModel> ChannelPresets { get; }
        /// <summary>Command for loading channel presets</summary>
        public ViewModelCommand LoadChannelPresetCommand { get; set; }

        /// <summary>Constructor that sets model, header and device view models</summary>
        /// <param name="channels">Channel view models</param>
        /// <param name="header">Channel header</param>
        /// <param name="model">Channel model</param>
        /// <param name="deviceComponentsList">List of device components instances</param>
        /// <param name="channelPresets">List of channel presets</param>
        public ChannelViewModel(ChannelViewModel[] channels, string header, ChannelModel model, List<DeviceComponents> deviceComponentsList, List<ChannelModel> channelPresets)
        {
            // Default to not showing camera selection
            ShowCameraSelection = Visibility.Collapsed;

            // Save parameters
            _channels = channels;
            Header = header;
            Model = model;
            ChannelPresets = channelPresets;

            // Initialize the device settings viewmodel collection
            DeviceSettingsViewModels = new ObservableCollection<DeviceSettingsViewModel>();
            _deviceViewModels = new List<ISettableViewModel>();

            // Find settable devices and create device settings viewmodel objects
            foreach (DeviceSettingsModel deviceSettings in Model.DeviceSettings)
            {
                // Look for device component with the same name
                DeviceComponents deviceComponents = deviceComponentsList.Find(x => x.Name == deviceSettings.Name);
                // Every device named in the channel model must exist; a stale or renamed device
                // makes the whole channel fail to construct.
                if (deviceComponents == null)
                {
                    throw new ArgumentException("Channel model contains device which does not exist.", nameof(model));
                }
                // Check if the device can be used in channel
                ISettableDevice settableDevice = deviceComponents.Device as ISettableDevice;
                // Only devices applied before the stack can vary per channel; other set modes are
                // rejected rather than silently ignored.
                if (settableDevice == null || settableDevice.SetMode != SetMode.BeforeStack)
                {
                    throw new ArgumentException($"Channel model contains device '{deviceSettings.Name}' which is not settable before stack.", nameof(model));
                }
                // Create device settings viewmodel object
                DeviceSettingsViewModel deviceSettingsViewModel = new DeviceSettingsViewModel(deviceSettings, settableDevice.Settings);
                deviceSettingsViewModel.Dirty += SettableDeviceViewModel_Dirty;
                deviceSettingsViewModel.ErrorsChanged += SettableDeviceViewModel_ErrorsChanged;
                DeviceSettingsViewModels.Add(deviceSettingsViewModel);
                // This cast assumes every settable device's view model implements
                // ISettableViewModel; otherwise an InvalidCastException is thrown.
                _deviceViewModels.Add((ISettableViewModel)deviceComponents.ViewModel);
            }

            // Get illumination and exposure settings
            AcquisitionControllerDevice acquisitionControllerDevice = null;
            // The first acquisition controller found is used, and its view model is cast without a
            // check.
            foreach (DeviceComponents deviceComponents in deviceComponentsList)
            {
                acquisitionControllerDevice = deviceComponents.Device as AcquisitionControllerDevice;
                if (acquisitionControllerDevice != null)
                {
                    _acquisitionControllerViewModel = (AcquisitionControllerViewModel)deviceComponents.ViewModel;
                    break;
                }
            }
            if (acquisitionControllerDevice == null)
            {
                throw new Exception("Can not find acquisition controller device!");
            }
            // Show camera selection if there are two cameras
            foreach (DeviceComponents deviceComponents in deviceComponentsList)
            {
                CameraDevice cameraDevice = deviceComponents.Device as CameraDevice;
                // The selection is shown once any camera reports two cameras; the CameraOne value
                // is still saved when it is hidden.
                if (cameraDevice != null && cameraDevice.DeviceSettings.Cameras == 2)
                {
                    ShowCameraSelection = Visibility.Visible;
                    break;
                }
            }

            // Get illumination and exposure settings
            IlluminationSettings = acquisitionControllerDevice.IlluminationSettings.NamesCollection;
            ExposureSettings = acquisitionControllerDevice.ExposureSettings.NamesCollection;

            // Register own properties and dependent properties
            LoadChannelPresetCommand = new ViewModelCommand(LoadChannelPreset);
            // Enabled is registered with Name, IlluminationSetting, ExposureSetting and
            // DeviceSettingsViewModels as dependents, since every validator below returns no error
            // while the channel is disabled.
            RegisterProperty(nameof(Enabled), null, new List<string>() { nameof(Name), nameof(IlluminationSetting), nameof(ExposureSetting), nameof(DeviceSettingsViewModels) });
            RegisterProperty(nameof(Name), ValidateName);
            RegisterProperty(nameof(IlluminationSetting), ValidateIlluminationSetting);
            RegisterProperty(nameof(ExposureSetting), ValidateExposureSetting);
            RegisterProperty(nameof(DeviceSettingsViewModels), ValidateDeviceSettings);

            // Initialize viewmodel element values
            Cancel();
        }

        /// <summary>Cancel changes made to settings</summary>
        public void Cancel()
        {
            // Initialize viewmodel values from model but only after model is locked
            Model.Lock();

            Enabled = Model.Enabled;
            AcquireNthTimePoint = NthTimePointUtils.NthTimePointToString(Model.AcquireNthTimePoint);
            Name = Model.Name;
            Color = Model.Color;
            foreach (DeviceSettingsViewModel deviceSettingsViewModel in DeviceSettingsViewModels)
            {
                deviceSettingsViewModel.Cancel();
            }
            IlluminationSetting = Model.IlluminationSetting;
            ExposureSetting = Model.ExposureSetting;
            // Camera index 0 maps to camera one, and any other index maps to camera two.
            CameraOne = Model.Camera == 0;

            Model.Unlock();

            // Update AcquiredByStack
            UpdateAcquiredByStack();
        }

        /// <summary>Save changes made to settings</summary>
        public void Save()
        {
            // Apply changes to device model but only after model is locked
            Model.Lock();

            Model.Enabled = Enabled;
            // This is the inverse of the NthTimePointToString call used in Cancel, so
            // AcquireNthTimePoint should be one of AcquireNthTimePointList.
            Model.AcquireNthTimePoint = NthTimePointUtils.NthTimePointToInt(AcquireNthTimePoint);
            Model.Name = Name;
            Model.Color = Color;
            foreach (DeviceSettingsViewModel deviceSettingsViewModel in DeviceSettingsViewModels)
            {
                deviceSettingsViewModel.Save();
            }
            Model.IlluminationSetting = IlluminationSetting;
            Model.ExposureSetting = ExposureSetting;
            // CameraOne is stored as camera index 0 and anything else as 1.
            Model.Camera = CameraOne ? 0 : 1;

            Model.Unlock();
        }

        /// <summary>Command to use channel settings from selected preset</summary>
        public void LoadChannelPreset(object channelModel)
        {
            // The command parameter comes from the view binding; anything other than a
            // ChannelModel, including null, throws.
            ChannelModel model = channelModel as ChannelModel;
            if (model == null)
            {
                throw new ArgumentException("Value can not be converted to ChannelModel type.", nameof(channelModel));
            }
            Enabled = model.Enabled;
            AcquireNthTimePoint = NthTimePointUtils.NthTimePointToString(model.AcquireNthTimePoint);
            Name = model.Name;
            Color = model.Color;
            // Load channel preset device settings to corresponding settable device viewmodels
            foreach (DeviceSettingsViewModel deviceSettingsViewModel in DeviceSettingsViewModels)
            {
                // Devices are matched by name. Devices missing from the preset keep their current
                // setting, and extra preset devices are ignored.
                DeviceSettingsModel deviceSettings = model.DeviceSettings.Find(item => item.Name == deviceSettingsViewModel.Name);
                if (deviceSettings != null)
                {
                    // Only the view model changes here; the model is written when Save is called.
                    deviceSettingsViewModel.Setting = deviceSettings.Settings;
                }
            }
            IlluminationSetting = model.IlluminationSetting;
            ExposureSetting = model.ExposureSetting;
            CameraOne = model.Camera == 0;
        }

        /// <summary>Create and return a copy of the channel settings</summary>
        /// <returns>Channel settings</returns>
        public ChannelModel GetChannelSettings()
        {
            // Clone the model
            return Model.Clone();
        }

        /// <summary>Update channel acquired by stack flag</summary>
        /// <param name="calledFromPreviousChannel">Flag if called from previous channels to avoid loop</param>
        public void UpdateAcquiredByStack(bool calledFromPreviousChannel = false)
        {
            // A view model absent from the shared channel array has no position, so the stack
            // rules cannot apply and the flag is left as it is.
            int channelIndex = Array.IndexOf(_channels, this);
            if (channelIndex == -1)
            {
                return;
            }

            // Update channel acquired by stack state of next channel
            if (!calledFromPreviousChannel && channelIndex + 1 < _channels.Length)
            {
                _channels[channelIndex + 1].UpdateAcquiredByStack(true);
            }

            // Set AcquiredByStack to be false in situations where the channel can not be acquired by stack
            if (!Enabled
                || channelIndex == 0
                || channelIndex == 1 && !_channels[channelIndex - 1].Enabled
                || channelIndex == 2 && !_channels[channelIndex - 1].Enabled && !_channels[channelIndex - 2].Enabled
                || channelIndex == 3 && !_channels[channelIndex - 1].Enabled && !_channels[channelIndex - 2].Enabled && !_channels[channelIndex - 3].Enabled)
            {
                AcquiredByStack = false;
                return;
            }

            // If some settings value is not same as previous channel, the channel can be acquired by stack
            if (!_channels[channelIndex - 1].Enabled || _channels[channelIndex - 1].AcquireNthTimePoint != AcquireNthTimePointList[0])
            {
                AcquiredByStack = true;
                return;
            }
            // This assumes both channels list the same devices in the same order and in equal
            // numbers. A shorter previous channel throws an out-of-range exception, and !=
            // compares the Setting values by reference unless the type overloads it.
            for (int i = 0; i < DeviceSettingsViewModels.Count; i++)
            {
                if (DeviceSettingsViewModels[i].Setting != _channels[channelIndex - 1].DeviceSettingsViewModels[i].Setting)
                {
                    AcquiredByStack = true;
                    return;
                }
            }

            // All previous settings are same and channel acquired flag can be false
            AcquiredByStack = false;
        }

        /// <summary>Validate Name property</summary>
        /// <returns>Error message</returns>
        private string ValidateName()
        {
            if (!Enabled)
            {
                return null;
            }
            // The backing field and the property hold the same value here; an empty name is
            // rejected before the file name check runs.
            if (String.IsNullOrEmpty(_name))
            {
                return "Name must be defined.";
            }
            if (!Validation.IsValidFileName(Name))
            {
                return "Name can not contain characters not allowed in file names.";
            }
            // An underscore is rejected even though file names allow it.
            if (Name.Contains("_"))
            {
                return "Name can not contain '_' character.";
            }
            return null;
        }

        /// <summary>Validate illumination setting property</summary>
        /// <returns>Error message</returns>
        private string ValidateIlluminationSetting()
        {
            if (!Enabled)
            {
                return null;
            }
            if (String.IsNullOrEmpty(IlluminationSetting))
            {
                return "Illumination must be defined.";
            }
            return null;
        }

        /// <summary>Validate exposure setting property</summary>
        /// <returns>Error message</returns>
        private string ValidateExposureSetting()
        {
            if (!Enabled)
            {
                return null;
            }
            if (String.IsNullOrEmpty(ExposureSetting))
            {
                return "Exposure must be defined.";
            }
            return null;
        }

        /// <summary>Validate device settings</summary>
        /// <returns>Error message</returns>
        private string ValidateDeviceSettings()
        {
            if (!Enabled)
            {
                return null;
            }

            // Only the first device with errors is reported.
            foreach (DeviceSettingsViewModel deviceSettingsViewModel in DeviceSettingsViewModels)
            {
                if (deviceSettingsViewModel.HasErrors)
                {
                    return $"Errors for device setting {deviceSettingsViewModel.Name}.";
                }
            }
            return null;
        }

        /// <summary>Dirty event handler</summary>
        public event EventHandler Dirty;

        /// <summary>Call Dirty event handler</summary>
        private void OnDirty()
        {
            // Raised on every setter call, even when the value is unchanged.
            Dirty?.Invoke(this, new EventArgs());
        }

        /// <summary>Called when dirty event occurs on device settings viewmodel</summary>
        private void SettableDeviceViewModel_Dirty(object sender, EventArgs e)
        {
            // Update AcquiredByStack
            UpdateAcquiredByStack();

            // Propagate event
            OnDirty();
        }

        /// <summary>Called when ErrorsChanged event occurs on device settings viewmodel</summary>
        private void SettableDeviceViewModel_ErrorsChanged(object sender, DataErrorsChangedEventArgs e)
        {
            // Run validation on DeviceSettingsViewModels property
            ValidateProperty(nameof(DeviceSettingsViewModels));
        }
    }
}
