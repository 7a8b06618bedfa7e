/*
 * Edits one lightsheet setting as text. Each model value is copied into a string field, every edit
 * marks the entry dirty and is checked by a registered validator, and Save parses the strings back
 * into the model under its lock. Cancel and Update reload the strings from the model, and Update
 * also flags an entry whose model changed while it held unsaved edits. Each value has fixed limits
 * unless the bypass flag set at construction widens them to the whole int range.
 */
using MicroscopeCommon.Mvvm;
using MicroscopeCommon.Utilities;
using System;
using System.Collections.Generic;

namespace DeviceIlluminationModule.Mvvm
{
    public class IlluminationSettingsViewModel : DeviceSettingsViewModel<IlluminationSettingsModel>
    {
        private readonly IlluminationSettingsModel settingsModel;
        /// <summary>
        /// When true, every offset validator accepts any value between int.MinValue and
        /// int.MaxValue.
        /// </summary>
        private readonly bool _bypassValidation;

        private string branch;
        private string translationX;
        private string rotationX;
        private string translationY;
        private string translationZ;
        private string rotationZ;

        public IlluminationSettingsViewModel(IlluminationSettingsModel settingsModel, DeviceSettingsCollection<IlluminationSettingsModel> settingsCollection, bool bypassValidation) : base(settingsModel, settingsCollection)
        {
            this.settingsModel = settingsModel;
            _bypassValidation = bypassValidation;

            // The fields are filled directly rather than through the setters, so a new entry does
            // not start dirty.
            branch = Convert.ToString(settingsModel.Branch);
            translationX = Convert.ToString(settingsModel.TranslationX);
            rotationX = Convert.ToString(settingsModel.RotationX);
            translationY = Convert.ToString(settingsModel.TranslationY);
            translationZ = Convert.ToString(settingsModel.TranslationZ);
            rotationZ = Convert.ToString(settingsModel.RotationZ);
            // Each value is registered with its validator and tied to SaveCommand.
            RegisterProperty(nameof(Branch), ValidateBranch, new List<ViewModelCommand> {SaveCommand});
            RegisterProperty(nameof(TranslationX), ValidateTranslationX, new List<ViewModelCommand> { SaveCommand });
            RegisterProperty(nameof(RotationX), ValidateRotationX, new List<ViewModelCommand> { SaveCommand });
            RegisterProperty(nameof(TranslationY), ValidateTranslationY, new List<ViewModelCommand> { SaveCommand });
            RegisterProperty(nameof(TranslationZ), ValidateTranslationZ, new List<ViewModelCommand> { SaveCommand });
            RegisterProperty(nameof(RotationZ), ValidateRotationZ, new List<ViewModelCommand> { SaveCommand });
        }

        public string Branch
        {
            get => branch;
            // Every assignment marks the entry dirty, including those made by ResetProperties.
            set
            {
                SetProperty(nameof(Branch), ref branch, value);
                Dirty = true;
            }
        }

        public string TranslationX
        {
            get => translationX;
            set
            {
                SetProperty(nameof(TranslationX), ref translationX, value);
                Dirty = true;
            }
        }

        public string RotationX
        {
            get => rotationX;
            set
            {
                SetProperty(nameof(RotationX), ref rotationX, value);
                Dirty = true;
            }
        }

        public string TranslationY
        {
            get => translationY;
            set
            {
                SetProperty(nameof(TranslationY), ref translationY, value);
                Dirty = true;
            }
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

        public string RotationZ
        {
            get => rotationZ;
            set
            {
                SetProperty(nameof(RotationZ), ref rotationZ, value);
                Dirty = true;
            }
        }

        public override void Save()
        {
            settingsModel.Lock();
            // int.Parse throws on text that is not a plain integer, and the arithmetic parser
            // receives the raw text, so the fields must already pass validation when Save runs.
            settingsModel.Branch = int.Parse(branch);
            settingsModel.TranslationX = Number.ParseDoubleArtmetic(translationX);
            settingsModel.RotationX = Number.ParseDoubleArtmetic(rotationX);
            settingsModel.TranslationY = Number.ParseDoubleArtmetic(translationY);
            settingsModel.TranslationZ = Number.ParseDoubleArtmetic(translationZ);
            settingsModel.RotationZ = Number.ParseDoubleArtmetic(rotationZ);
            // Reloads the strings from the model, which gives each field the model's own
            // formatting of the parsed number.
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
            // A model changed elsewhere while there are no local edits is simply reloaded.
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

        private string ValidateBranch()
        {
            // Branch validation ignores the bypass flag.
            return Number.Validate(branch, "", 0, 1, 3, false);
        }

        private string ValidateTranslationX()
        {
            if (_bypassValidation)
            {
                // Bypass keeps the arithmetic check but drops the -100 to 100 limit.
                return Number.ValidateAritmetic(translationX, "µm", 1, int.MinValue, int.MaxValue, false);
            }
            return Number.ValidateAritmetic(translationX, "µm", 1, -100, 100, false);
        }

        private string ValidateRotationX()
        {
            if (_bypassValidation)
            {
                return Number.ValidateAritmetic(rotationX, "µm", 1, int.MinValue, int.MaxValue, false);
            }
            return Number.ValidateAritmetic(rotationX, "deg", 1, -10, 10, false);
        }

        private string ValidateTranslationY()
        {
            if (_bypassValidation)
            {
                return Number.ValidateAritmetic(translationY, "µm", 1, int.MinValue, int.MaxValue, false);
            }
            return Number.ValidateAritmetic(translationY, "µm", 1, -200, 200, false);
        }

        private string ValidateTranslationZ()
        {
            if (_bypassValidation)
            {
                return Number.ValidateAritmetic(translationZ, "µm", 1, int.MinValue, int.MaxValue, false);
            }
            // The normal limit is -20 to 20, the same as for position alignment entries.
            return Number.ValidateAritmetic(translationZ, "µm", 1, -20, 20, false);
        }

        private string ValidateRotationZ()
        {
            if (_bypassValidation)
            {
                return Number.ValidateAritmetic(rotationZ, "µm", 1, int.MinValue, int.MaxValue, false);
            }
            return Number.ValidateAritmetic(rotationZ, "deg", 1, -10, 10, false);
        }

        private void ResetProperties()
        {
            // All six values are read under the model lock.
            settingsModel.Lock();
            Branch = Convert.ToString(settingsModel.Branch);
            TranslationX = Convert.ToString(settingsModel.TranslationX);
            RotationX = Convert.ToString(settingsModel.RotationX);
            TranslationY = Convert.ToString(settingsModel.TranslationY);
            TranslationZ = Convert.ToString(settingsModel.TranslationZ);
            RotationZ = Convert.ToString(settingsModel.RotationZ);
            settingsModel.Unlock();
        }
    }
}
