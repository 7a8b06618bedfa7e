/*
 * Column of position alignment settings, with two bulk commands that set Enable on every entry at
 * once.
 */
using MicroscopeCommon.Mvvm;

namespace DeviceIlluminationModule.Mvvm
{
    public class PositionAlignmentColumnViewModel : DeviceColumnViewModel<PositionAlignmentSettingsModel, PositionAlignmentSettingsViewModel>
    {
        public PositionAlignmentColumnViewModel(DeviceSettingsCollection<PositionAlignmentSettingsModel> settingsCollection) : base(settingsCollection)
        {
            EnableAllCommand = new ViewModelCommand(EnableAll);
            DisableAllCommand = new ViewModelCommand(DisableAll);
        }

        public ViewModelCommand EnableAllCommand { get; }
        public ViewModelCommand DisableAllCommand { get; }

        public void EnableAll()
        {
            // Enable is written straight to each model. The selected entry is then cancelled so
            // its checkbox reloads from the model, and the collection is reset because each
            // entry's icon follows Enable.
            foreach (var model in DeviceSettingsCollection)
            {
                model.Enable = true;
            }

            SelectedSettingsViewModel?.Cancel();
            DeviceSettingsCollection.ResetCollection();
        }
        
        public void DisableAll()
        {
            foreach (var model in DeviceSettingsCollection)
            {
                model.Enable = false;
            }

            SelectedSettingsViewModel?.Cancel();
            DeviceSettingsCollection.ResetCollection();
        }
    }
}
