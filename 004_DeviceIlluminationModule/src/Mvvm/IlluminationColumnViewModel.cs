/*
 * Column of lightsheet illumination settings whose entry view models receive the bypass flag given
 * at construction, which widens their input limits.
 */
using MicroscopeCommon.Mvvm;

namespace DeviceIlluminationModule.Mvvm
{
    public class IlluminationColumnViewModel : DeviceColumnViewModel<IlluminationSettingsModel, IlluminationSettingsViewModel>
    {
        private readonly bool _bypassValidation;

        public IlluminationColumnViewModel(DeviceSettingsCollection<IlluminationSettingsModel> settingsCollection, bool bypassValidation) : base(settingsCollection)
        {
            _bypassValidation = bypassValidation;
        }

        /// <summary>
        /// Each entry view model shares this column's settings collection and bypass flag.
        /// </summary>
        protected override IlluminationSettingsViewModel CreateDeviceSettingsViewModel(IlluminationSettingsModel model)
        {
            return new IlluminationSettingsViewModel(model, DeviceSettingsCollection, _bypassValidation);
        }
    }
}
