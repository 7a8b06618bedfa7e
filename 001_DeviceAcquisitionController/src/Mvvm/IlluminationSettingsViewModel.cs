/*
 * Edits the per-source intensities of one IlluminationSettings model through seven fixed text
 * slots, Illumin1 to Illumin7. The constructor numbers the given source names from 1 in list
 * order, so the first name uses Illumin1, the second Illumin2, and so on. ResetProperties copies
 * each source's stored intensity into its slot. Save parses each slot back into the model's
 * IlluminIntensities dictionary under the source name, and Cancel reloads the slots without
 * writing. All seven slots share one validator.
 */
using DeviceAcquisitionController.Devices;
using MicroscopeCommon.Mvvm;
using MicroscopeCommon.Utilities;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DeviceAcquisitionController.Mvvm
{
    public class IlluminationSettingsViewModel : DeviceSettingsViewModel<IlluminationSettings>
    {
        private IlluminationSettings illuminationSettingsModel;

        /// <summary>
        /// Text as typed for each slot; a slot with no assigned source keeps "0".
        /// </summary>
        private string illumin1;
        private string illumin2;
        private string illumin3;
        private string illumin4;
        private string illumin5;
        private string illumin6;
        private string illumin7;

        // Associates the positions Illumin1 to Illumin7 with illumination sources. The dictonary key is the source name, the integer value is the position.
        private Dictionary<string, int> illuminationPositions;
        /// <summary>
        /// All slots start at "0", so a slot without a source shows 0 throughout.
        /// </summary>
        public IlluminationSettingsViewModel(IlluminationSettings illuminationSettingsModel, DeviceSettingsCollection<IlluminationSettings> settings, ReadOnlyCollection<string> illuminationNames) : base(illuminationSettingsModel, settings)
        {            
            // Initialize Illumin1 to Illumin7.
            illumin1 = "0";
            illumin2 = "0";
            illumin3 = "0";
            illumin4 = "0";
            illumin5 = "0";
            illumin6 = "0";
            illumin7 = "0";

            illuminationPositions = new Dictionary<string, int>();
            // Positions start at 1 to match the slot names. For example, names A, B and C give
            // A→1, B→2 and C→3. A repeated name makes Dictionary.Add throw ArgumentException, and
            // any name after the seventh gets position 8 or higher, which no switch case handles.
            int i = 1;
            foreach (string illuminationName in illuminationNames)
            {
                illuminationPositions.Add(illuminationName, i);
                i++;
            }
            // The model must be stored before the Cancel call below, because Cancel reads it
            // through ResetProperties.
            this.illuminationSettingsModel = illuminationSettingsModel;

            // Populate properties.
            Cancel();

            RegisterProperty("Illumin1", ValidateIllumin1, new List<ViewModelCommand>() { SaveCommand });
            RegisterProperty("Illumin2", ValidateIllumin2, new List<ViewModelCommand>() { SaveCommand });
            RegisterProperty("Illumin3", ValidateIllumin3, new List<ViewModelCommand>() { SaveCommand });
            RegisterProperty("Illumin4", ValidateIllumin4, new List<ViewModelCommand>() { SaveCommand });
            RegisterProperty("Illumin5", ValidateIllumin5, new List<ViewModelCommand>() { SaveCommand });
            RegisterProperty("Illumin6", ValidateIllumin6, new List<ViewModelCommand>() { SaveCommand });
            RegisterProperty("Illumin7", ValidateIllumin7, new List<ViewModelCommand>() { SaveCommand });
        }

        #region Properties
        public string Illumin1
        {
            get => illumin1;
            set { SetProperty("Illumin1", ref illumin1, value); Dirty = true; }
        }

        public string Illumin2
        {
            get => illumin2;
            set { SetProperty("Illumin2", ref illumin2, value); Dirty = true; }
        }

        public string Illumin3
        {
            get => illumin3;
            set { SetProperty("Illumin3", ref illumin3, value); Dirty = true; }
        }

        public string Illumin4
        {
            get => illumin4;
            set { SetProperty("Illumin4", ref illumin4, value); Dirty = true; }
        }

        public string Illumin5
        {
            get => illumin5;
            set { SetProperty("Illumin5", ref illumin5, value); Dirty = true; }
        }

        public string Illumin6
        {
            get => illumin6;
            set { SetProperty("Illumin6", ref illumin6, value); Dirty = true; }
        }

        public string Illumin7
        {
            get => illumin7;
            set { SetProperty("Illumin7", ref illumin7, value); Dirty = true; }
        }
        #endregion

        public override void Save()
        {
            // A source missing from IlluminIntensities first gets an entry of 0, so after Save
            // every named source has a key. A source at position 8 or higher keeps that 0 or its
            // earlier value.
            foreach (var item in illuminationPositions)
            {
                if(!illuminationSettingsModel.IlluminIntensities.ContainsKey(item.Key))
                    illuminationSettingsModel.IlluminIntensities.Add(item.Key, 0);

                // Example: if "405" is at position 2 and Illumin2 holds "25", then
                // IlluminIntensities["405"] receives the value Number.ParseDoubleArtmetic returns
                // for "25".
                switch (item.Value)
                {
                    case 1:
                        illuminationSettingsModel.IlluminIntensities[item.Key] = Number.ParseDoubleArtmetic(illumin1);
                        break;
                    case 2:
                        illuminationSettingsModel.IlluminIntensities[item.Key] = Number.ParseDoubleArtmetic(illumin2);
                        break;
                    case 3:
                        illuminationSettingsModel.IlluminIntensities[item.Key] = Number.ParseDoubleArtmetic(illumin3);
                        break;
                    case 4:
                        illuminationSettingsModel.IlluminIntensities[item.Key] = Number.ParseDoubleArtmetic(illumin4);
                        break;
                    case 5:
                        illuminationSettingsModel.IlluminIntensities[item.Key] = Number.ParseDoubleArtmetic(illumin5);
                        break;
                    case 6:
                        illuminationSettingsModel.IlluminIntensities[item.Key] = Number.ParseDoubleArtmetic(illumin6);
                        break;
                    case 7:
                        illuminationSettingsModel.IlluminIntensities[item.Key] = Number.ParseDoubleArtmetic(illumin7);
                        break;
                }
            }
            // Reloading after the write makes the slots show the stored numbers in
            // Convert.ToString form. Each setter also sets Dirty to true before base.Save runs.
            ResetProperties();
            base.Save();
        }

        public override void Cancel()
        {
            // The constructor also uses this method to fill the slots the first time.
            ResetProperties();
            base.Cancel();
        }

        /// <summary>
        /// Seven parameterless wrappers, as RegisterProperty takes them, each passing its own slot
        /// to ValidateIllumin.
        /// </summary>
        private string ValidateIllumin1()
        {
            return ValidateIllumin(illumin1);
        }

        private string ValidateIllumin2()
        {
            return ValidateIllumin(illumin2);
        }

        private string ValidateIllumin3()
        {
            return ValidateIllumin(illumin3);
        }

        private string ValidateIllumin4()
        {
            return ValidateIllumin(illumin4);
        }

        private string ValidateIllumin5()
        {
            return ValidateIllumin(illumin5);
        }

        private string ValidateIllumin6()
        {
            return ValidateIllumin(illumin6);
        }

        private string ValidateIllumin7()
        {
            return ValidateIllumin(illumin7);
        }

        public string ValidateIllumin(string value)
        {
            // Every slot goes through this one call, so changing its arguments changes the rules
            // for every source.
            return Number.ValidateAritmetic(value, "%", 1, 1, 100, true);
        }

        private void ResetProperties()
        {
            illuminationSettingsModel.Lock();
            foreach (var item in illuminationPositions)
            {
                // A source with no stored intensity shows "0". Slots whose position has no source
                // are not touched and keep their current text.
                string intensity = "0";
                if (illuminationSettingsModel.IlluminIntensities.ContainsKey(item.Key))
                    intensity = Convert.ToString(illuminationSettingsModel.IlluminIntensities[item.Key]);
                // Only positions 1 to 7 have a slot; higher positions fall through without effect.
                switch (item.Value)
                {
                    case 1:
                        Illumin1 = intensity;
                        break;
                    case 2:
                        Illumin2 = intensity;
                        break;
                    case 3:
                        Illumin3 = intensity;
                        break;
                    case 4:
                        Illumin4 = intensity;
                        break;
                    case 5:
                        Illumin5 = intensity;
                        break;
                    case 6:
                        Illumin6 = intensity;
                        break;
                    case 7:
                        Illumin7 = intensity;
                        break;
                }
            }
            illuminationSettingsModel.Unlock();            
        }
    }
}
