using System;
using System.Collections.Generic;
using MicroscopeCommon.Mvvm;
using Utilities = MicroscopeCommon.Utilities;

namespace DeviceStageXYZ.Mvvm
{
    /// <summary>
    /// Z stack settings view model.
    /// </summary>
    public class ZStackSettingsViewModel : DeviceSettingsViewModel<ZStackSettingsModel>
    {
        #region fields

        /// <summary>
        /// Z stack settings model.
        /// </summary>
        private ZStackSettingsModel zStackSettingsModel;

        /// <summary>
        /// Step and Planes are held as the raw text the user typed, so invalid input can be shown
        /// and validated before it reaches the model.
        /// </summary>
        private string step;
        private string planes;
        #endregion

        #region constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ZStackSettingsViewModel"/> class.
        /// </summary>
        /// <param name="zStackSettingsModel">Z stack settings model.</param>
        public ZStackSettingsViewModel(ZStackSettingsModel zStackSettingsModel, DeviceSettingsCollection<ZStackSettingsModel> settings) : base(zStackSettingsModel, settings)
        {
            this.zStackSettingsModel = zStackSettingsModel;

            // Seed the editable text from the model so the form opens on the values currently in
            // use.
            step = Convert.ToString(zStackSettingsModel.Step);
            planes = Convert.ToString(zStackSettingsModel.Planes);

            // Registering SaveCommand with each property means its enabled state follows the
            // validation result of Step and Planes.
            RegisterProperty("Step", ValidateStep, new List<ViewModelCommand>() { SaveCommand });
            RegisterProperty("Planes", ValidatePlanes, new List<ViewModelCommand>() { SaveCommand });
        }
        #endregion

        #region properties

        /// <summary>
        /// Step between planes.
        /// </summary>
        public string Step
        {
            get { return step; }
            set
            {
                SetProperty<string>("Step", ref step, value);
                Dirty = true;
                // Range depends on Step, so it is re-announced whenever Step changes.
                OnPropertyChanged("Range");
            }
        }

        /// <summary>
        /// Number of planes in z stack.
        /// </summary>
        public string Planes
        {
            get { return planes; }
            set
            {
                SetProperty<string>("Planes", ref planes, value);
                Dirty = true;
                // Range depends on Planes as well, so it is re-announced here too.
                OnPropertyChanged("Range");
            }
        }

        /// <summary>
        /// Calculated Range of z stack (Planes -1 * step).
        /// </summary>
        public string Range
        {
            get
            {
                // Range is only computed when both inputs validate; otherwise null is returned so
                // no value is shown for bad input.
                if (ValidatePlanes() == null && ValidateStep() == null)
                {
                    // The covered depth is (planes - 1) * step, since n planes have n - 1 gaps;
                    // for example 11 planes at 0.5 µm give 5.
                    return Convert.ToString((Utilities.Number.ParseIntArtmetic(planes) - 1) * Utilities.Number.ParseDoubleArtmetic(step));
                }
                else return null;
            }
        }
        #endregion

        #region methods

        /// <summary>
        /// Implements command to save current settings in ZStackSettingsModel (for example to add new item into button's GUI and then save it into configuration file).
        /// </summary>
        public override void Save()
        {
            // Parsing here relies on validation having passed, as Save is bound to the validation
            // state of both properties.
            zStackSettingsModel.Step = Utilities.Number.ParseDoubleArtmetic(step);
            zStackSettingsModel.Planes = Utilities.Number.ParseIntArtmetic(planes);
            // Reset after writing so the text fields reflect the values now stored in the model.
            ResetProperties();
            base.Save();
        }

        /// <summary>
        /// Implements command to cancel all settings made and return GUI settings into previous value.
        /// </summary>
        public override void Cancel()
        {
            ResetProperties();
            base.Cancel();
        }

        /// <summary>
        /// Validate step.
        /// </summary>
        /// <returns>  Error message, null if validation is correct. </returns>
        public string ValidateStep()
        {
            string result = Utilities.Number.ValidateAritmetic(step, "µm", 3, 0, 100, false);
            if (result != null)
            {
                return result;
            }
            return null;
        }

        /// <summary>
        /// Validate planes.
        /// </summary>
        /// <returns>  Error message, null if validation is correct. </returns>
        public string ValidatePlanes()
        {
            // Planes is a whole number from 1 to 500; a single plane gives a range of 0.
            string result = Utilities.Number.ValidateAritmetic(planes, "µm", 0, 1, 500, false);
            if (result != null)
            {
                return result;
            }
            return null;
        }

        /// <summary>
        /// Resets all properties to currently used in settings. This method disables validation of input values.
        /// </summary>
        private void ResetProperties()
        {
            // The model is locked while the setters run, as the ResetProperties summary says
            // validation is disabled during the reset.
            zStackSettingsModel.Lock();
            Step = Convert.ToString(zStackSettingsModel.Step);
            Planes = Convert.ToString(zStackSettingsModel.Planes);
            zStackSettingsModel.Unlock();
        }
        #endregion
    }
}
