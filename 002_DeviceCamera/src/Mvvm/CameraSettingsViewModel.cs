/*
 * Lets the user edit one stored camera settings entry as text and write it back. AOI width, height
 * and magnification factor are held as strings so that invalid input can be typed and flagged.
 * Each field has its own validator, and the width and height validators check against the sensor
 * size passed in. Save parses the strings into the model, rewrites the strings from the model and
 * then hands over to the base class. Cancel only rewrites the strings from the model, which
 * discards the edits.
 */
using System;
using MicroscopeCommon.Utilities;
using System.Collections.Generic;
using MicroscopeCommon.Mvvm;
using DeviceCamera.Devices;

namespace DeviceCamera.Mvvm
{
    /// <summary>
    /// Camera settings view model.
    /// </summary>
    public class CameraSettingsViewModel : DeviceSettingsViewModel<CameraSettingsModel>
    {
        private CameraSettingsModel cameraSettingsModel;
        private string aoiWidth;
        private string aoiHeight;
        private string magFactor;
        /// <summary>
        /// Upper bounds used by the AOIWidth and AOIHeight validators; they stay fixed for the life
        /// of the view model.
        /// </summary>
        private int sensorWidth;
        private int sensorHeight;

        public CameraSettingsViewModel(CameraSettingsModel cameraSettingsModel, DeviceSettingsCollection<CameraSettingsModel> settings,
            int sensorWidth, int sensorHeight)
            : base(cameraSettingsModel, settings)
        {
            this.cameraSettingsModel = cameraSettingsModel;
            this.sensorWidth = sensorWidth;
            this.sensorHeight = sensorHeight;
            this.aoiWidth = Convert.ToString(cameraSettingsModel.AOIWidth);
            this.aoiHeight = Convert.ToString(cameraSettingsModel.AOIHeight);
            // "F2" fixes two decimals, so a factor of 1.5 shows as "1.50".
            this.magFactor = cameraSettingsModel.MagFactor.ToString("F2");
            // Each field is validated and can block SaveCommand, so Save parses only valid text.
            this.RegisterProperty(nameof(AOIWidth), ValidateAOIWidth, new List<ViewModelCommand> { SaveCommand });
            this.RegisterProperty(nameof(AOIHeight), ValidateAOIHeight, new List<ViewModelCommand> { SaveCommand });
            this.RegisterProperty(nameof(MagFactor), ValidateMagFactor, new List<ViewModelCommand> { SaveCommand });
        }

        public string AOIWidth
        {
            get
            {
                return this.aoiWidth;
            }
            set
            {
                this.SetProperty(nameof(AOIWidth), ref this.aoiWidth, value);
                // Every assignment marks the entry dirty, including the ones ResetProperties
                // makes.
                base.Dirty = true;
            }
        }

        public string AOIHeight
        {
            get
            {
                return this.aoiHeight;
            }
            set
            {
                this.SetProperty(nameof(AOIHeight), ref this.aoiHeight, value);
                base.Dirty = true;
            }
        }

        public string MagFactor
        {
            get
            {
                return this.magFactor;
            }
            set
            {
                this.SetProperty(nameof(MagFactor), ref this.magFactor, value);
                base.Dirty = true;
            }
        }

        public override void Save()
        {
            // These parses assume validation passed; text that int.Parse rejects throws here.
            cameraSettingsModel.AOIWidth = int.Parse(aoiWidth);
            cameraSettingsModel.AOIHeight = int.Parse(aoiHeight);
            cameraSettingsModel.MagFactor = Number.ParseDouble(magFactor);

            // Re-reading from the model normalizes the text, e.g. a factor typed as "2" becomes
            // "2.00".
            ResetProperties();

            base.Save();
        }

        /// <summary>
        /// The model is left untouched; only the edited strings are reverted before the base class
        /// runs.
        /// </summary>
        public override void Cancel()
        {
            ResetProperties();

            base.Cancel();
        }

        private string ValidateAOIWidth()
        {
            string formatResult = Number.Validate(aoiWidth, string.Empty, 0, 1, sensorWidth, false);
            if (formatResult != null)
            {
                return formatResult;
            }

            // Only text that Number.Validate accepts is parsed here; a value above sensorWidth is
            // rejected, even by one.
            if (int.Parse(aoiWidth) > sensorWidth)
            {
                return "Crop region is larger than camera sensor.";
            }

            return null;
        }

        private string ValidateAOIHeight()
        {
            string formatResult = Number.Validate(aoiHeight, string.Empty, 0, 1, sensorHeight, false);
            if (formatResult != null)
            {
                return formatResult;
            }

            if (int.Parse(aoiHeight) > sensorHeight)
            {
                return "Crop region is larger than camera sensor.";
            }

            return null;
        }

        private string ValidateMagFactor()
        {
            // Only the format is checked; the factor has no range limit here.
            return Number.TryParseDouble(magFactor, out _) ? null : "Value must be numeric.";
        }

        private void ResetProperties()
        {
            cameraSettingsModel.Lock();

            this.AOIWidth = Convert.ToString(cameraSettingsModel.AOIWidth);
            this.AOIHeight = Convert.ToString(cameraSettingsModel.AOIHeight);
            this.MagFactor = cameraSettingsModel.MagFactor.ToString("F2");

            cameraSettingsModel.Unlock();
        }
    }
}
