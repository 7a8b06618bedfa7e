/*
 * Edits one position preset through string copies of its fields, so the user can type freely while
 * the model keeps the numbers. Setters mark the editor dirty. Save parses the text back into the
 * model under its lock, re-reads the model to normalise formatting and then publishes through the
 * base class; Cancel only re-reads. Update, called from the device view model, reloads the editor
 * when the model changed and nothing was typed, and flags Modified when both changed. Region
 * choices come from the device's region names.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using MicroscopeCommon.Utilities;
using MicroscopeInterfaces.Devices;
using DevicePhotomanipulation.Devices;
using MicroscopeCommon.Mvvm;

namespace DevicePhotomanipulation.Mvvm
{
    public class PhotomanPositionSettingsViewModel : DeviceSettingsViewModel<PhotomanPositionSettingsModel>
    {
        // Model.

        PhotomanPositionSettingsModel settingsModel;

        // Properties.

        string offsetX, offsetY, offsetZ;
        string region;
        public ObservableCollection<string> RegionSettings { get; }

        // Constructor.

        public PhotomanPositionSettingsViewModel(PhotomanPositionSettingsModel settingsModel, DeviceSettingsCollection<PhotomanPositionSettingsModel> settingsCollection, PhotomanipulationDevice photomanipulationDevice) : base(settingsModel, settingsCollection)
        {
            // Set model.

            this.settingsModel = settingsModel;

            // Set internal properties.

            offsetX = Convert.ToString(settingsModel.OffsetX);
            offsetY = Convert.ToString(settingsModel.OffsetY);
            offsetZ = Convert.ToString(settingsModel.OffsetZ);
            region = settingsModel.Region;

            RegionSettings = photomanipulationDevice.RegionSettings.NamesCollection;

            // Register and name properties that need validation.

            RegisterProperty(nameof(OffsetX), ValidateOffsetX, new List<MicroscopeCommon.Mvvm.ViewModelCommand> { SaveCommand });
            RegisterProperty(nameof(OffsetY), ValidateOffsetY, new List<MicroscopeCommon.Mvvm.ViewModelCommand> { SaveCommand });
            RegisterProperty(nameof(OffsetZ), ValidateOffsetZ, new List<MicroscopeCommon.Mvvm.ViewModelCommand> { SaveCommand });
        }

        // Properties.

        public string OffsetX 
        { 
            get => offsetX;
            set 
            { 
                SetProperty(nameof(OffsetX), ref offsetX, value);
                // Dirty is set on every assignment, even an unchanged value and even when
                // ResetProperties writes back from the model.
                Dirty = true;
            }
        }

        public string OffsetY 
        { 
            get => offsetY;
            set 
            { 
                SetProperty(nameof(OffsetY), ref offsetY, value);
                Dirty = true;
            }
        }

        public string OffsetZ 
        { 
            get => offsetZ;
            set 
            { 
                SetProperty(nameof(OffsetZ), ref offsetZ, value);
                Dirty = true;
            }
        }

        public string Region 
        { 
            get => region;
            set 
            { 
                SetProperty(nameof(Region), ref region, value);
                Dirty = true;
            }
        }

        // Manage settings.

        public override void Save()
        {
            // Read settings model.

            settingsModel.Lock();

            // Override settings model properties with internal properties, converting types if necessary.

            settingsModel.OffsetX = Number.ParseDoubleArtmetic(offsetX);
            settingsModel.OffsetY = Number.ParseDoubleArtmetic(offsetY);
            settingsModel.OffsetZ = Number.ParseDoubleArtmetic(offsetZ);

            settingsModel.Region = region;

            // Re-read settings model properties to internal properties in order to remove formatting.

            ResetProperties();

            // Publish changes in collection.

            base.Save();

            // Unlock comes after base.Save, so the change is published while the model is still
            // held.
            settingsModel.Unlock();
        }

        /// <summary>
        /// Discards unsaved typing by re-reading the model, then lets the base class publish the
        /// cancel.
        /// </summary>
        public override void Cancel()
        {
            // Read settings model to internal properties.

            ResetProperties();

            // Publish changes in collection.

            base.Cancel();
        }

        /// <summary>
        /// Under the model's lock: if the model was modified elsewhere and nothing was typed, the
        /// editor reloads through Cancel; if both changed, Modified is set and the typed text is
        /// kept. An unmodified model leaves everything as it is.
        /// </summary>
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

            settingsModel.Unlock();
        }

        // Validation

        string ValidateOffsetX()
        {
            // Checks X against the limits −500 and 500 µm passed here; Y and Z use the same
            // arguments, so changing one limit means changing all three. A null return means
            // valid.
            return Number.ValidateAritmetic(offsetX, "µm", 1, -500, 500, false);
        }

        string ValidateOffsetY()
        {
            return Number.ValidateAritmetic(offsetY, "µm", 1, -500, 500, false);
        }

        string ValidateOffsetZ()
        {
            return Number.ValidateAritmetic(offsetZ, "µm", 1, -500, 500, false);
        }

        // Utilities.

        void ResetProperties()
        {
            // Writes go through the public setters, so each re-read passes through SetProperty and
            // sets Dirty.
            settingsModel.Lock();

            // Convert.ToString gives the double's own text, so typed formatting is dropped: "1.50"
            // saved as 1.5 comes back as "1.5".
            OffsetX = Convert.ToString(settingsModel.OffsetX);
            OffsetY = Convert.ToString(settingsModel.OffsetY);
            OffsetZ = Convert.ToString(settingsModel.OffsetZ);
            Region = settingsModel.Region;

            settingsModel.Unlock();
        }
   }
}
