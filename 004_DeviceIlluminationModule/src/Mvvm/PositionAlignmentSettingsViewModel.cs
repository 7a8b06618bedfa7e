/*
 * Edits one position alignment entry, keeping the Z translation as text and the enable flag as a
 * bool. Save writes both back under the model lock. Update reloads the entry, or flags it when it
 * holds local edits, once the model has changed elsewhere.
 */
using MicroscopeCommon.Mvvm;
using MicroscopeCommon.Utilities;
using System.Collections.Generic;
using System;

namespace DeviceIlluminationModule.Mvvm
{
    public class PositionAlignmentSettingsViewModel : DeviceSettingsViewModel<PositionAlignmentSettingsModel>
    {
        private readonly PositionAlignmentSettingsModel settingsModel;

        private string translationZ;
        private bool enable;

        public PositionAlignmentSettingsViewModel(PositionAlignmentSettingsModel settingsModel, DeviceSettingsCollection<PositionAlignmentSettingsModel> settingsCollection) : base(settingsModel, settingsCollection)
        {
            this.settingsModel = settingsModel;
            // The fields are filled directly so a new entry does not start dirty.
            translationZ = Convert.ToString(settingsModel.TranslationZ);
            enable = settingsModel.Enable;
            RegisterProperty(nameof(TranslationZ), ValidateTranslationZ, new List<ViewModelCommand> { SaveCommand });
            // Enable always validates and is not tied to SaveCommand.
            RegisterProperty(nameof(Enable), () => { return null; });
        }

        public string TranslationZ
        {
            get => translationZ;
            set
            {
                SetProperty(nameof(TranslationZ), ref translationZ, value);
                Dirty = true;
            }
        }

        public bool Enable
        {
            get => enable;
            set
            {
                SetProperty(nameof(Enable), ref enable, value);
                Dirty = true;
            }
        }

        public override void Save()
        {
            settingsModel.Lock();
            settingsModel.TranslationZ = Number.ParseDoubleArtmetic(translationZ);
            // The collection is reset only when Enable actually changes, since the entry's list
            // icon follows it.
            if (settingsModel.Enable != enable)
            {
                settingsModel.Enable = enable;
                ResetCollection();
            }
            ResetProperties();
            base.Save();
            settingsModel.Unlock();
        }

        public override void Cancel()
        {
            ResetProperties();
            base.Cancel();
        }

        public override void Update()
        {
            settingsModel.Lock();
            if (settingsModel.Modified && Dirty == false)
            {
                Cancel();
            }
            if (settingsModel.Modified && Dirty)
            {
                // It is not possible to save settings if they have been modified (this is to prevent 
                // overwriting changes that have been done since the binding was updated).
                Modified = true;
            }
            settingsModel.Unlock();
        }

        private string ValidateTranslationZ()
        {
            // Unlike the lightsheet editor, this limit has no bypass.
            return Number.ValidateAritmetic(translationZ, "µm", 1, -20, 20, false);
        }

        private void ResetProperties()
        {
            settingsModel.Lock();
            TranslationZ = Convert.ToString(settingsModel.TranslationZ);
            Enable = settingsModel.Enable;
            settingsModel.Unlock();
        }
    }
}
