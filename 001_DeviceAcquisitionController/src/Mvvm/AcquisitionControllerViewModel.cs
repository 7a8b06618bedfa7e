/*
 * Links one acquisition controller device to the user interface. The constructor builds two column
 * view models from the device's collections, one for illumination settings and one for exposure
 * settings, and wraps Acquire, Connect and Disconnect as commands. Each of these actions calls the
 * matching Begin method on the device, and any CommandError text is shown through
 * Message.CommandError. Acquire needs a selected row in both columns and sends the names of the
 * two selected settings to the device. SelectStartupSettings makes the first item of each
 * collection the initial selection.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DeviceAcquisitionController.Devices;
using MicroscopeCommon.Mvvm;
using MicroscopeCommon.Utilities;

namespace DeviceAcquisitionController.Mvvm
{
    public class AcquisitionControllerViewModel : DeviceViewModel
    {
        /// <summary>
        /// Every property and command of this class reads from or calls this device.
        /// </summary>
        private AcquisitionControllerDevice acquisitionControllerDevice;
        private IlluminationColumnViewModel illuminationColumnViewModel;
        private DeviceColumnViewModel<ExposureSettings, ExposureSettingsViewModel> exposureColumnViewModel;

        /// <summary>
        /// Initialises the class.
        /// </summary>
        /// <param name="acquisitionControllerDevice">Illumination devive object.</param>
        public AcquisitionControllerViewModel(AcquisitionControllerDevice acquisitionControllerDevice) : base(acquisitionControllerDevice)
        {
            this.acquisitionControllerDevice = acquisitionControllerDevice;

            // Create sub view models.
            this.illuminationColumnViewModel = new IlluminationColumnViewModel(acquisitionControllerDevice.IlluminationSettings, acquisitionControllerDevice.IlluminationNames);
            // Exposure settings use the generic column type, while illumination uses a subclass
            // because its rows also need the source names.
            this.exposureColumnViewModel = new DeviceColumnViewModel<ExposureSettings, ExposureSettingsViewModel>(acquisitionControllerDevice.ExposureSettings);

            // Create commands.
            this.AcquireCommand = new ViewModelCommand(Acquire);
            this.ConnectCommand = new ViewModelCommand(Connect);
            this.DisconnectCommand = new ViewModelCommand(Disconnect);
        }

        #region Properties

        // Supported illumination sources, such as 405, 488, 515 and 561.
        public ReadOnlyCollection<string> IlluminationNames
        {
            // The order of these names decides which Illumin slot each source takes, both in the
            // settings rows and in the panel.
            get { return this.acquisitionControllerDevice.IlluminationNames; }
        }

        // Label illumination names.
        public ReadOnlyDictionary<string, string> IlluminationLabels
        {
            // Each read wraps the device's labels in a new read-only view whose keys are the
            // illumination names.
            get { return new ReadOnlyDictionary<string, string>(this.acquisitionControllerDevice.IlluminationLabels); }
        }

        // Column view model of the LED illumination settings.
        public IlluminationColumnViewModel IlluminationSettingsColumnViewModel
        {
            get { return this.illuminationColumnViewModel; }
        }

        // Column view model of the acquisition settings.
        public DeviceColumnViewModel<ExposureSettings, ExposureSettingsViewModel> ExposureSettingsColumnViewModel
        {
            get { return this.exposureColumnViewModel; }
        }

        #endregion

        #region Commands

        // Acquire command.
        public ViewModelCommand AcquireCommand { get; }

        // Connect command.
        public ViewModelCommand ConnectCommand { get; }

        // Disconnect command.
        public ViewModelCommand DisconnectCommand { get; }
        #endregion

        #region Methods

        public void Connect()
        {
            // Connect.
            var result = this.acquisitionControllerDevice.BeginConnect();
            // Only a non-null CommandError is reported, under the title Connect.
            if (result.CommandError != null)
                Message.CommandError("Connect", result.CommandError);
        }

        public void Disconnect()
        {
            // Disconnect.
            var result = this.acquisitionControllerDevice.BeginDisconnect();
            // Same pattern as Connect, reported under the title Disconnect.
            if (result.CommandError != null)
                Message.CommandError("Disconnect", result.CommandError);
        }

        /// <summary>
        /// If either column has no selection, nothing is sent to the device and an error message is
        /// shown. The two true arguments are passed to BeginAcquire as they stand.
        /// </summary>
        public void Acquire()
        {
            // Check what illumination settings and exposure settings are selected.
            if (this.illuminationColumnViewModel.SelectedSettingsModel != null && this.exposureColumnViewModel.SelectedSettingsModel != null)
            {
                // Acquire.
                var result = this.acquisitionControllerDevice.BeginAcquire(illuminationColumnViewModel.SelectedSettingsModel.Name, this.exposureColumnViewModel.SelectedSettingsModel.Name, true, true);
                if (result.CommandError != null)
                    Message.CommandError("Acquire", result.CommandError);
            }
            else
                Message.CommandError("Acquire",
                    "Illumination or acquisiont setting not currently selected.");
        }

        public override List<DeviceMenuItemInfo> GetDeviceMenuItemsInfo()
        {
            // The menu lists only Connect and Disconnect. The first string of each entry is the
            // name of the matching command property of this class.
            return new List<DeviceMenuItemInfo>()
                {
                    new DeviceMenuItemInfo("ConnectCommand", "Connect", null, null, null, null),
                    new DeviceMenuItemInfo("DisconnectCommand", "Disconnect", null, null, null, null)
                };
        }

        /// <summary>
        /// Once both selections are set here, Acquire passes its null check unless a later change
        /// clears a selection.
        /// </summary>
        public override void SelectStartupSettings()
        {
            // Select the first illumination setting.
            IlluminationSettingsColumnViewModel.SelectedSettingsModel = this.acquisitionControllerDevice.IlluminationSettings.First();

            // Select the first exposure settings.
            this.ExposureSettingsColumnViewModel.SelectedSettingsModel = this.acquisitionControllerDevice.ExposureSettings.First();
        }
        #endregion
    }
}
