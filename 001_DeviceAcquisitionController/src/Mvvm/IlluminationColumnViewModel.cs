/*
 * Provides a column of illumination settings rows. It keeps the illumination source names and
 * passes them, along with the column's settings collection, to each IlluminationSettingsViewModel
 * it creates.
 */
using System.Collections.ObjectModel;
using DeviceAcquisitionController.Devices;
using MicroscopeCommon.Mvvm;

namespace DeviceAcquisitionController.Mvvm
{
    public class IlluminationColumnViewModel : DeviceColumnViewModel<IlluminationSettings, IlluminationSettingsViewModel>
    {
        private ReadOnlyCollection<string> illuminationNames;

        public IlluminationColumnViewModel(DeviceSettingsCollection<IlluminationSettings> deviceSettingsCollection, ReadOnlyCollection<string> illuminationNames) : base(deviceSettingsCollection)
        {
            this.illuminationNames = illuminationNames;
        }

        protected override IlluminationSettingsViewModel CreateDeviceSettingsViewModel(IlluminationSettings model)
        {
            // Every row receives the same names instance, so all rows use the same slot order.
            return new IlluminationSettingsViewModel(model, DeviceSettingsCollection , illuminationNames);
        }
    }
}
