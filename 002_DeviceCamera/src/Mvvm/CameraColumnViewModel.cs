/*
 * Connects the generic settings column to the camera: newly created camera settings start from the
 * full sensor size and the first configured magnification factor, and each settings view model
 * gets the sensor dimensions so its crop fields can be checked against them.
 */
using DeviceCamera.Devices;
using MicroscopeCommon.Mvvm;

namespace DeviceCamera.Mvvm
{
    internal class CameraColumnViewModel : DeviceColumnViewModel<CameraSettingsModel, CameraSettingsViewModel>
    {
        private CameraDevice cameraDevice;

        public CameraColumnViewModel(DeviceSettingsCollection<CameraSettingsModel> settingsCollection, CameraDevice cameraDevice)
            : base(settingsCollection)
        {
            this.cameraDevice = cameraDevice;
        }

        protected override CameraSettingsModel InitializeNewSettins(CameraSettingsModel settings)
        {
            // A new entry crops nothing, because its AOI covers the whole sensor.
            settings.AOIWidth = cameraDevice.SensorWidth;
            settings.AOIHeight = cameraDevice.SensorHeight;
            settings.MagFactor = cameraDevice.DeviceSettings.MagFactors[0];
            return settings;
        }

        protected override CameraSettingsViewModel CreateDeviceSettingsViewModel(CameraSettingsModel model)
        {
            return new CameraSettingsViewModel(model, this.DeviceSettingsCollection, cameraDevice.SensorWidth, cameraDevice.SensorHeight);
        }
    }
}
