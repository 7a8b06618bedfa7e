/*
 * Column of position presets whose editors also need the photomanipulation device, so each editor
 * can offer the device's region names. The override of CreateDeviceSettingsViewModel only adds the
 * stored device to the model and collection it passes on.
 */
using MicroscopeCommon.Utilities;
using MicroscopeInterfaces.Devices;
using DevicePhotomanipulation.Devices;
using MicroscopeCommon.Mvvm;

namespace DevicePhotomanipulation.Mvvm
{
    public class PhotomanRegionColumnViewModel : DeviceColumnViewModel<PhotomanPositionSettingsModel, PhotomanPositionSettingsViewModel>
    {
        private PhotomanipulationDevice photomanipulationDevice;

        public PhotomanRegionColumnViewModel(DeviceSettingsCollection<PhotomanPositionSettingsModel> settingsCollection, PhotomanipulationDevice photomanipulationDevice) : base(settingsCollection)
        {
            this.photomanipulationDevice = photomanipulationDevice;
        }

        protected override PhotomanPositionSettingsViewModel CreateDeviceSettingsViewModel(PhotomanPositionSettingsModel model)
        {
            return new PhotomanPositionSettingsViewModel(model, DeviceSettingsCollection, photomanipulationDevice);
        }

    }
}
