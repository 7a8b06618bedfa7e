/*
 * Edits one filter's wheel position as text and writes it back to the FilterSettingsModel on Save.
 * ValidatePosition checks the text and is registered together with SaveCommand. Cancel and a
 * successful Save both reload the text from the model.
 */
using Convert = System.Convert;
using System.Collections.Generic;
using MicroscopeCommon.Utilities;
using Number = MicroscopeCommon.Utilities.Number;
using MicroscopeCommon.Mvvm;

namespace DeviceFilterWheel.Mvvm
{
    public class FilterSettingsViewModel : DeviceSettingsViewModel<FilterSettingsModel>
    {
        public FilterSettingsViewModel(FilterSettingsModel settingsModel,
            DeviceSettingsCollection<FilterSettingsModel> settingsCollection) :
            base(settingsModel, settingsCollection)
        {
            this.settingsModel = settingsModel;

            position = Convert.ToString(settingsModel.Position);

            RegisterProperty("Position", ValidatePosition, new List<ViewModelCommand>() { base.SaveCommand });
        }

        public string Position
        {
            get
            {
                return position;
            }
            set
            {
                SetProperty("Position", ref position, value);
                Dirty = true;
            }
        }

        public override void Save()
        {
            int positionValid;
            // Text that does not parse as an int leaves the model unchanged and skips base.Save.
            if (!int.TryParse(position, out positionValid))
            {
                return;
            }
            settingsModel.Position = positionValid;

            // Reloading from the model shows the stored integer form, so " 07" is saved as 7 and
            // then shown as "7".
            ResetProperties();

            base.Save();
        }

        public override void Cancel()
        {
            ResetProperties();

            base.Cancel();
        }

        private string ValidatePosition()
        {
            return Number.Validate(position, "", 0, int.MinValue, int.MaxValue);
        }

        private void ResetProperties()
        {
            settingsModel.Lock();
            Position = Convert.ToString(settingsModel.Position);
            settingsModel.Unlock();
        }

        private FilterSettingsModel settingsModel;
        private string position;
    }
}
