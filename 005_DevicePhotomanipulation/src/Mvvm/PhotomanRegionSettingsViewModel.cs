/*
 * Edits one region preset as text: each model field is mirrored as a string that the user changes,
 * with a validator registered per field. Save parses all six strings and writes them into the
 * model only if every one parses, then re-reads the model and publishes through the base class;
 * Cancel only re-reads. Update reconciles the editor with changes made to the model elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using MicroscopeCommon.Utilities;
using DevicePhotomanipulation.Devices;
using MicroscopeCommon.Mvvm;

namespace DevicePhotomanipulation.Mvvm
{
    public class PhotomanRegionSettingsViewModel : DeviceSettingsViewModel<PhotomanRegionSettingsModel>
    {
        // Model.

        PhotomanRegionSettingsModel settingsModel;

        // Properties.

        string type;
        string width, height, rotation;
        string exposureTime, repetitions; 

        // Constructor.

        public PhotomanRegionSettingsViewModel(PhotomanRegionSettingsModel settingsModel, DeviceSettingsCollection<PhotomanRegionSettingsModel> settingsCollection) : base(settingsModel, settingsCollection)
        {
            // Set model.

            this.settingsModel = settingsModel;

            // Set internal properties.

            type = Convert.ToString(settingsModel.Type);
            width = Convert.ToString(settingsModel.Width);
            height = Convert.ToString(settingsModel.Height);
            rotation = Convert.ToString(settingsModel.Rotation);
            exposureTime = Convert.ToString(settingsModel.ExposureTime);
            repetitions = Convert.ToString(settingsModel.Repetitions);

            // Register and name properties that need validation.

            RegisterProperty(nameof(Type), ValidateType, new List<MicroscopeCommon.Mvvm.ViewModelCommand> { SaveCommand });
            RegisterProperty(nameof(Width), ValidateWidth, new List<MicroscopeCommon.Mvvm.ViewModelCommand> { SaveCommand });
            RegisterProperty(nameof(Height), ValidateHeight, new List<MicroscopeCommon.Mvvm.ViewModelCommand> { SaveCommand });
            RegisterProperty(nameof(Rotation), ValidateRotation, new List<MicroscopeCommon.Mvvm.ViewModelCommand> { SaveCommand });
            RegisterProperty(nameof(ExposureTime), ValidateExposureTime, new List<MicroscopeCommon.Mvvm.ViewModelCommand> { SaveCommand });
            RegisterProperty(nameof(Repetitions), ValidateRepetitions, new List<MicroscopeCommon.Mvvm.ViewModelCommand> { SaveCommand });
        }

        // Properties.

        public string Type 
        { 
            get => type;
            set 
            { 
                SetProperty(nameof(Type), ref type, value);
                // Dirty is set on every assignment, including the writes that ResetProperties
                // makes.
                Dirty = true;
            }
        }

        public string Width 
        { 
            get => width;
            set 
            { 
                SetProperty(nameof(Width), ref width, value);
                Dirty = true;
            }
        }

        public string Height 
        { 
            get => height;
            set 
            { 
                SetProperty(nameof(Height), ref height, value);
                Dirty = true;
            }
        }

        public string Rotation 
        { 
            get => rotation;
            set
            {
                SetProperty(nameof(Rotation), ref rotation, value);
                Dirty = true;
            }
        }

        public string ExposureTime 
        { 
            get => exposureTime;
            set 
            { 
                SetProperty(nameof(ExposureTime), ref exposureTime, value);
                Dirty = true;
            }
        }

        public string Repetitions 
        { 
            get => repetitions;
            set 
            { 
                SetProperty(nameof(Repetitions), ref repetitions, value);
                Dirty = true;
            }
        }

        // Manage settings.

        public override void Update()
        {
            // Read settings model.

            settingsModel.Lock();

            // If there is a change in settings model remove any modification.

            if (settingsModel.Modified && !Dirty)
                Cancel();

            // Update modified flag according to dirty flag.

            if (settingsModel.Modified && Dirty)
                Modified = true;

            // Released after both checks: a model change with no typed edits reloads the editor
            // through Cancel, while a model change with typed edits only sets Modified and keeps
            // the text.
            settingsModel.Unlock();
        }

        /// <summary>
        /// Parses the six strings in order and returns at the first failure, leaving the model, the
        /// text and Dirty untouched; e.g. width "abc" stops Save even though type parsed.
        /// Enum.TryParse here is case-sensitive and also accepts a numeric string such as "0".
        /// </summary>
        public override void Save()
        {
            // Convert types.

            if (!Enum.TryParse(type, out PhotomanRegionType newType))
                return;

            // TryParse checks only the format, not the 0–200 range; range limits come from the
            // validators alone.
            if (!double.TryParse(width, out double newWidth))
                return;

            if (!double.TryParse(height, out double newHeight))
                return;

            if (!double.TryParse(rotation, out double newRotation))
                return;

            if (!int.TryParse(exposureTime, out int newExposureTime))
                return;

            if (!int.TryParse(repetitions, out int newRepetitions))
                return;

            // Override settings model properties with internal properties, converting types if necessary.

            settingsModel.Type = newType;
            // Reached only after all six parses succeed, so this method never leaves the model
            // partly updated.
            settingsModel.Width = newWidth;
            settingsModel.Height = newHeight;
            settingsModel.Rotation = newRotation;
            settingsModel.ExposureTime = newExposureTime;
            settingsModel.Repetitions = newRepetitions;

            // Re-read settings model properties to internal properties in order to remove formatting.
         
            ResetProperties();

            // Publish changes in collection.

            base.Save();
        }
      
        /// <summary>
        /// Discards typed text by re-reading the model, then lets the base class publish the
        /// cancel.
        /// </summary>
        public override void Cancel()
        {
            // Read settings model to internal properties.

            ResetProperties();

            // Publish changes in collection.

            base.Cancel();
        }

        // Validation

        string ValidateType()
        {
            // Accepts any PhotomanRegionType name with exact casing, and numeric strings; null
            // means valid, otherwise the message is the error.
            if (!Enum.TryParse(type, out PhotomanRegionType newType))
                return "Not supported region type.";
            return null;
        }

        string ValidateWidth()
        {
            // Width and Height pass the same arguments, "μm", 1, 0 and 200, so both share the
            // range 0 to 200.
            return Number.Validate(width, "μm", 1, 0, 200, false);
        }

        string ValidateHeight()
        {
            return Number.Validate(height, "μm", 1, 0, 200, false);
        }

        string ValidateRotation()
        {
            // Rotation passes 0 where width passes 1 and is limited to 0–179.
            return Number.Validate(rotation, "μm", 0, 0, 179, false);
        }

        string ValidateExposureTime()
        {
            // Save parses this with int.TryParse, so a decimal text such as "20.5" is never
            // written to the model.
            return Number.Validate(exposureTime, "ms", 0, 5, 300, false);
        }

        string ValidateRepetitions()
        {
            // Repetitions use an empty unit string and run from 1 to 10; the model's default of 1
            // sits on the lower limit.
            return Number.Validate(repetitions, "", 0, 1, 10, false);
        }

        // Utilities.

        void ResetProperties()
        {
            // Writes go through the public setters, so each value passes through SetProperty and
            // Dirty ends up true after a reload.
            settingsModel.Lock();
            
            // Type becomes the enum name, e.g. "Line", and Width 10 becomes "10", so typed
            // formatting such as "10.0" is replaced.
            Type = Convert.ToString(settingsModel.Type);
            Width = Convert.ToString(settingsModel.Width);
            Height = Convert.ToString(settingsModel.Height);
            Rotation = Convert.ToString(settingsModel.Rotation);
            ExposureTime = Convert.ToString(settingsModel.ExposureTime);
            Repetitions = Convert.ToString(settingsModel.Repetitions);
            
            settingsModel.Unlock();
        }
    }

 
}
