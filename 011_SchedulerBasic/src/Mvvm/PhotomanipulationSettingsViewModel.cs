/*
 * Edits the photomanipulation part of the scheduler settings. It keeps text and flag copies of a
 * PhotomanipulationSettingsModel that the user can change freely. Save parses and range-checks
 * these values into the model, and Cancel reloads them from it. The constructor finds the required
 * devices in the component list and fills the choice lists for illumination filters, illuminations
 * and stage positions from them. Every property setter raises Dirty for the owning view model, and
 * each validator checks its field only while the flag that makes it matter is set. Without a
 * photomanipulation device, Installed is false and Save and Cancel do nothing.
 */
using MicroscopeCommon;
using MicroscopeCommon.Mvvm;
using MicroscopeCommon.Utilities;
using DevicePhotomanipulation.Devices;
using MicroscopeInterfaces.Devices;
using DeviceAcquisitionController.Devices;
using SchedulerBasic.Scheduler;
using DeviceStageXYZ.Devices;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace SchedulerBasic.Mvvm
{
    public class PhotomanipulationSettingsViewModel : ViewModelBase
    {
        #region Private members

        // Status

        private bool _enabled;
        private string _name;
        private bool _illuminationInternal;
        private string _illuminationFilterSetting;
        private string _illuminationSetting;
        private string _illuminationIntensityExternal;
        private string _positions;
        private string _timePoint;
        /// <summary>
        /// Used only by NextTimePoint, to read the scheduler's current time point.
        /// </summary>
        private Scheduler.Scheduler _scheduler;


        #endregion

        #region Constructors

        /// <summary>
        /// Throws unless the list holds an AcquisitionControllerDevice, an ISettableDevice under
        /// the component name ILFW and a StageXYZDevice. The photomanipulation device is optional.
        /// When several components match the same check, the last one in the list is kept.
        /// </summary>
        public PhotomanipulationSettingsViewModel(PhotomanipulationSettingsModel model, List<DeviceComponents> deviceComponentsList, Scheduler.Scheduler scheduler)
        {
            // Model
            this.Model = model;

            _scheduler = scheduler;

            // Look through component list for component names
            DeviceAcquisitionController.Devices.AcquisitionControllerDevice acquisitionControllerDevice = null;
            MicroscopeInterfaces.Devices.ISettableDevice filterWheel = null;
            DevicePhotomanipulation.Devices.PhotomanipulationDevice photoDevice = null;
            DeviceStageXYZ.Devices.StageXYZDevice stage = null;
            foreach (DeviceComponents dc in deviceComponentsList)
            {
                if (dc.Device is AcquisitionControllerDevice)
                { acquisitionControllerDevice = dc.Device as AcquisitionControllerDevice; }

                if (dc.Name == "ILFW")
                {
                    if (dc.Device is MicroscopeInterfaces.Devices.ISettableDevice)
                    { filterWheel = dc.Device as ISettableDevice; }
                }

                if (dc.Device is PhotomanipulationDevice)
                { photoDevice = dc.Device as PhotomanipulationDevice; }

                if (dc.Device is StageXYZDevice)
                {
                    stage = dc.Device as StageXYZDevice;
                }
            }

            // Did we find the component names
            if (acquisitionControllerDevice == null)
            {
                throw new Exception("Can not find acquisition controller device!");
            }
            if (filterWheel == null)
            {
                throw new Exception("Can not find illumination filter wheel!");
            }
            if(stage == null)
            {
                throw new Exception("Can not find XYZ stage device!");
            }

            // Without a photomanipulation device the constructor returns here, so the command,
            // choice lists and registered validators stay unset. Cancel and Save check Installed
            // before touching anything.
            if (photoDevice == null)
            {
                Installed = false;
                return;
            }
            Installed = true;

            NextTimePointCommand = new ViewModelCommand(NextTimePoint);

            // Filter names come from the ILFW wheel's settings, illumination names from the
            // acquisition controller and position names from the stage.
            this.IlluminationFilterSettings = filterWheel.Settings;

            this.IlluminationSettings = acquisitionControllerDevice.IlluminationSettings.NamesCollection;
            PositionSettings = stage.PositionSettings.NamesCollection;

            // Register properties (depencency checking)
            RegisterProperty("IlluminationInternal", null, new List<string>(){ 
                "IlluminationFilterSetting", "IlluminationSetting", "IlluminationIntensityExternal"});
            // IlluminationInternal is registered with the three illumination fields because their
            // validators read it. With internal illumination, filter and illumination must be
            // chosen; otherwise only the external intensity is checked.
            RegisterProperty(nameof(IlluminationFilterSetting), ValidateIlluminationFilter);
            RegisterProperty(nameof(IlluminationSetting), ValidateIllumination);
            RegisterProperty(nameof(IlluminationIntensityExternal), ValidateIlluminationIntensity);
            // Enabled is listed with Positions and TimePoint for the same reason: both are only
            // checked while Enabled is true.
            RegisterProperty("Enabled", null, new List<string>(){
                "Positions",
                "TimePoint"});
            RegisterProperty(nameof(Positions), ValidatePositions);
            RegisterProperty(nameof(TimePoint), ValidateTimePoint);
            

            // Load properties
            Cancel();

        }

        #endregion

        #region Public properties (bindable)

        public bool Installed { get; }

        public bool Enabled
        {
            get { return _enabled; }
            set
            {
                // OnDirty runs after every assignment, including those made by Cancel and Save, so
                // the owner must clear its own dirty flag after calling either of them.
                SetProperty(nameof(Enabled), ref _enabled, value);
                this.OnDirty();
            }
        }

        public string Name
        {
            get { return _name; }
            set
            {
                SetProperty(nameof(Name), ref _name, value);
                this.OnDirty();
            }
        }

        public bool IlluminationInternal
        {
            get { return _illuminationInternal; }
            set
            {
                SetProperty(nameof(IlluminationInternal), ref _illuminationInternal, value);
                this.OnDirty();
            }
        }

        /// <summary>
        /// Choices offered for IlluminationFilterSetting; left null when Installed is false.
        /// </summary>
        public ObservableCollection<string> IlluminationFilterSettings { get; }

        public string IlluminationFilterSetting
        {
            get { return _illuminationFilterSetting; }
            set
            {
                SetProperty(nameof(IlluminationFilterSetting), ref _illuminationFilterSetting, value);
                this.OnDirty();
            }
        }

        public ObservableCollection<string> IlluminationSettings { get; }

        public string IlluminationSetting
        {
            get { return _illuminationSetting; }
            set
            {
                SetProperty(nameof(IlluminationSetting), ref _illuminationSetting, value);
                this.OnDirty();
            }
        }

        /// <summary>
        /// Kept as text so that invalid input can be shown and validated; Save turns it into a
        /// number.
        /// </summary>
        public string IlluminationIntensityExternal
        {
            get { return _illuminationIntensityExternal; }
            set
            {
                SetProperty(nameof(IlluminationIntensityExternal), ref _illuminationIntensityExternal, value);
                this.OnDirty();
            }
        }

        public ObservableCollection<string> PositionSettings { get; }

        /// <summary>
        /// Free text that Save stores in the model unchanged; validation only requires it to be
        /// non-empty while Enabled.
        /// </summary>
        public string Positions
        {
            get { return _positions; }
            set
            {
                SetProperty(nameof(Positions), ref _positions, value);
                this.OnDirty();
            }
        }

        public string TimePoint
        {
            get { return _timePoint; }
            set
            {
                SetProperty(nameof(TimePoint), ref _timePoint, value);
                this.OnDirty();
            }
        }

        public PhotomanipulationSettingsModel Model { get; }

        public ViewModelCommand NextTimePointCommand { get; }
        private void NextTimePoint()
        {
            // A missing scheduler time point counts as 0, so null yields "1" and a current time
            // point of 4 yields "5".
            int currentTimePoint = _scheduler.State.TimePoint.GetValueOrDefault();
            
            TimePoint = (currentTimePoint + 1).ToString();
        }

        #endregion

        #region Model to ViewModel                   
        /// <summary>
        /// Set ViewModel from model
        /// </summary>
        public void Cancel()
        {
            if (!Installed) return;

            // The model is locked while its fields are read, so all values come from one
            // consistent state.
            Model.Lock();

            Name = Model.Name;
            Enabled = Model.Enabled;
            IlluminationInternal = Model.IlluminationInternal;
            IlluminationSetting = Model.IlluminationSetting;
            IlluminationFilterSetting = Model.IlluminationFilterSetting;
            // Numeric model values become text for editing; Save parses them back.
            IlluminationIntensityExternal = Model.IlluminationIntensityExternal.ToString();
            Positions = Model.Positions;
            TimePoint = Model.TimePoint.ToString();
            Model.Unlock();
        }
        #endregion

        #region ViewModel to Model
        /// <summary>
        /// Set model from ViewModel
        /// </summary>
        public void Save()
        {
            if (!Installed) return;
            
            Model.Lock();

            Model.Name = Name;
            Model.Enabled = Enabled;
            Model.IlluminationInternal = IlluminationInternal;
            Model.IlluminationSetting = IlluminationSetting;
            Model.IlluminationFilterSetting = IlluminationFilterSetting;
            // The intensity defaults to 0 and is replaced only by a parsed value that is exactly 0
            // or from 1 to 100. For example "50" stores 50, while "0.5", "150" or "abc" store 0.
            Model.IlluminationIntensityExternal = 0;
            double ie0;
            if (Double.TryParse(IlluminationIntensityExternal, out ie0))
            {
                if (ie0 >= 1 || ie0 == 0)
                {
                    if (ie0 <= 100)
                    {
                        Model.IlluminationIntensityExternal = ie0;
                    }
                }
            }
            // The text is rewritten from the stored value so the view shows what was actually
            // saved, e.g. "150" becomes "0". This assignment raises Dirty again.
            IlluminationIntensityExternal = Model.IlluminationIntensityExternal.ToString();
            Model.Positions = Positions;
            int tp;
            // Int32.TryParse leaves 0 in tp on failure, so unparsable text saves time point 0 and
            // is shown back as "0".
            Int32.TryParse(TimePoint, out tp);
            Model.TimePoint = tp;
            TimePoint = tp.ToString();
            Model.Unlock();
        }
        #endregion

        #region Validation

        /// <summary>
        /// Validators return null when the value is acceptable and an error message otherwise.
        /// </summary>
        private string ValidateIlluminationFilter()
        {
            if (!IlluminationInternal)
            { return null; }
            if (string.IsNullOrEmpty(IlluminationFilterSetting))
            { return "Illumination filter must be defined."; }
            return null;
        }

        private string ValidateIllumination()
        {
            if (!IlluminationInternal)
            { return null; }
            if (string.IsNullOrEmpty(IlluminationSetting))
            { return "Illumination must be defined."; }
            return null;
        }

        /// <summary>
        /// Checked only for external illumination. The check is delegated to Number.Validate with
        /// the unit "%".
        /// </summary>
        private string ValidateIlluminationIntensity()
        {
            if(IlluminationInternal)
            { return null;  }
            return Number.Validate(IlluminationIntensityExternal, "%", 1, 1, 100, true);
        }
        /// <summary>
        /// An empty position text is only an error while photomanipulation is enabled.
        /// </summary>
        private string ValidatePositions()
        {
            if (!Enabled)
            { return null; }

            if (string.IsNullOrEmpty(Positions))
            { return "Positions must be defined."; }
            return null;
        }
        private string ValidateTimePoint()
        {
            if (!Enabled)
            { return null; }
            
            // TimePoint is checked by Number.Validate only while Enabled.
            return Number.Validate(TimePoint, "", 0, 1, 9999, false);
        }
        #endregion

        #region Dirty event
        public event EventHandler Dirty;
        /// <summary>
        /// Listeners get no information about which property changed, only that something did.
        /// </summary>
        private void OnDirty()
        {
            Dirty?.Invoke(this, new EventArgs());
        }
        #endregion
    }
}
