/*
 * Edits one ExposureSettings model through text and flag fields that can change freely, while the
 * model itself is written only by Save. The constructor copies the model's numbers into strings
 * and registers the four text properties with a validator and SaveCommand. Save parses the text
 * back into integers and then calls ResetProperties, which reloads every field from the model
 * between Lock and Unlock. Cancel does the same reload without writing anything, which drops
 * pending edits.
 */
using System;
using System.Collections.Generic;
using DeviceAcquisitionController.Devices;
using MicroscopeCommon.Mvvm;
using MicroscopeCommon.Utilities;

namespace DeviceAcquisitionController.Mvvm
{
    public class ExposureSettingsViewModel : DeviceSettingsViewModel<ExposureSettings>
    {
        private ExposureSettings exposureSettingsModel;

        /// <summary>
        /// Numbers are held as text, so a field can hold input that does not parse until it is
        /// corrected.
        /// </summary>
        private string exposureTime;
        private string range;
        private bool illumination1;
        private bool illumination2;
        private string offset1;
        private string offset2;

        public ExposureSettingsViewModel(ExposureSettings exposureSettingsModel, DeviceSettingsCollection<ExposureSettings> settings)
            : base(exposureSettingsModel, settings)
        {
            this.exposureSettingsModel = exposureSettingsModel;

            exposureTime = Convert.ToString(exposureSettingsModel.ExposureTime);
            range = Convert.ToString(exposureSettingsModel.Range);

            illumination1 = exposureSettingsModel.Illumination1;
            illumination2 = exposureSettingsModel.Illumination2;
            offset1 = Convert.ToString(exposureSettingsModel.Offset1);
            offset2 = Convert.ToString(exposureSettingsModel.Offset2);

            // ExposureTime also passes "Scans" as a further name to RegisterProperty. The two
            // illumination flags are not registered and have no validator.
            RegisterProperty("ExposureTime", ValidateExposureTime, new List<ViewModelCommand>() { SaveCommand }, new List<string>() { "Scans" });
            RegisterProperty("Range", ValidateRange, new List<ViewModelCommand>() { SaveCommand });
            RegisterProperty("Offset1", ValidateOffset1, new List<ViewModelCommand>() { SaveCommand });
            RegisterProperty("Offset2", ValidateOffset2, new List<ViewModelCommand>() { SaveCommand });
        }

        #region Properties
        public string ExposureTime
        {
            get => exposureTime;
            // Every set, including the ones ResetProperties makes, sets Dirty to true.
            set { SetProperty("ExposureTime", ref exposureTime, value); Dirty = true; }
        }

        public string Range
        {
            get => range;
            set { SetProperty("Range", ref range, value); Dirty = true; }
        }
        public bool Illumination1
        {
            get => illumination1;
            set { SetProperty("Illumination1", ref illumination1, value); Dirty = true; }
        }
        public bool Illumination2
        {
            get => illumination2;
            set { SetProperty("Illumination2", ref illumination2, value); Dirty = true; }
        }
        public string Offset1
        {
            get => offset1;
            set { SetProperty("Offset1", ref offset1, value); Dirty = true; }
        }
        public string Offset2
        {
            get => offset2;
            set { SetProperty("Offset2", ref offset2, value); Dirty = true; }
        }
        #endregion

        public override void Save()
        {
            // int.Parse throws FormatException or OverflowException on text that is not a whole
            // number in int range, so the fields must hold valid integers before Save is called.
            exposureSettingsModel.ExposureTime = int.Parse(exposureTime);
            exposureSettingsModel.Range = int.Parse(range);

            exposureSettingsModel.Illumination1 = illumination1;
            exposureSettingsModel.Illumination2 = illumination2;
            exposureSettingsModel.Offset1 = int.Parse(offset1);
            exposureSettingsModel.Offset2 = int.Parse(offset2);

            // Reloading before base.Save makes the fields show the values actually stored. For
            // example, "050" is saved as 50 and then shown as "50".
            ResetProperties();
            base.Save();
        }

        public override void Cancel()
        {
            ResetProperties();
            base.Cancel();
        }

        public string ValidateExposureTime()
        {
            string result;

            // Returns Number.Validate's message for exposureTime, with unit ms and the arguments
            // 0, 10 and 300, or null when it returns null.
            result = Number.Validate(exposureTime, "ms", 0, 10, 300);
            if (result != null)
                return result;

            return null;
        }

        public string ValidateRange()
        {
            // Range uses unit µm with the arguments 0, 0 and 1000.
            return Number.Validate(range, "µm", 0, 0, 1000);
        }

        public string ValidateOffset1()
        {
            // Both offsets use the same call, with unit µm and the arguments 0, -50 and 50.
            return Number.Validate(offset1, "µm", 0, -50, 50);
        }

        public string ValidateOffset2()
        {
            return Number.Validate(offset2, "µm", 0, -50, 50);
        }

        private void ResetProperties()
        {
            // The model reads made during the reload are wrapped in Lock and Unlock.
            exposureSettingsModel.Lock();

            ExposureTime = Convert.ToString(exposureSettingsModel.ExposureTime);
            Range = Convert.ToString(exposureSettingsModel.Range);

            Illumination1 = exposureSettingsModel.Illumination1;
            Illumination2 = exposureSettingsModel.Illumination2;
            Offset1 = Convert.ToString(exposureSettingsModel.Offset1);
            Offset2 = Convert.ToString(exposureSettingsModel.Offset2);
            
            exposureSettingsModel.Unlock();
        }
    }
}
