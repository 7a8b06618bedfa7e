/*
 * Presents one camera device to the user interface: live readings such as AOI, objective,
 * magnification, sensor temperature and storage targets, plus commands that act on the device. The
 * constructor copies the device's current values and builds two settings columns, one for camera
 * and one for storage settings, plus an image display over the device buffer. Each call to Update
 * polls the device and pushes changed values into the bound properties, then refreshes the image
 * and the base class. Connect, Disconnect and Set report failures through Message.CommandError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MicroscopeCommon.Utilities;
using MicroscopeCommon.Mvvm;
using DeviceCamera.Devices;
using MicroscopeInterfaces.Devices;

namespace DeviceCamera.Mvvm
{
    /// <summary>
    /// Camera view model.
    /// </summary>
    public class CameraViewModel : DeviceViewModel
    {
        /// <summary>
        /// Every command and every Update poll goes through this device.
        /// </summary>
        private CameraDevice cameraDevice;
        private DeviceColumnViewModel<CameraSettingsModel, CameraSettingsViewModel> cameraSettingsColumnViewModel;
        private DeviceColumnViewModel<StorageSettingsModel, StorageSettingsViewModel> storageSettingsColumnViewModel;

        /// <summary>
        /// Names of the settings entries the device reports as current, mirrored from it in Update.
        /// </summary>
        private string currentCameraSettings;
        private string currentStorageSettings;

        /// <summary>
        /// AOI and magnification are kept twice: a display string bound to the view, and a
        /// device-typed copy (the ...Device fields) that Update compares with the device to detect
        /// changes.
        /// </summary>
        private string aoiOffsetX;
        private string aoiOffsetY;
        private string aoiWidth;
        private string aoiHeight;
        private int aoiOffsetXDevice;
        private int aoiOffsetYDevice;
        private int aoiWidthDevice;
        private int aoiHeightDevice;
        private string objective;
        private string magFactor;
        private double magFactorDevice;
        private string savePath;
        private string saveDirectory;
        private string saveFile;
        private string saveFormat;
        private string saveCompression;
        private bool saveProject;
        private bool autosave;

        private string sensorTemperature;
        /// <summary>
        /// The last reading taken from the device; null while no temperature is known.
        /// </summary>
        private double? sensorTemperatureDevice;

        public CameraViewModel(CameraDevice device)
            : base(device)
        {
            this.cameraDevice = device;
            // The camera column uses the camera-specific subclass so that new entries get
            // sensor-sized defaults; storage uses the generic column.
            this.cameraSettingsColumnViewModel = new CameraColumnViewModel(device.CameraSettings, cameraDevice);
            this.storageSettingsColumnViewModel = new DeviceColumnViewModel<StorageSettingsModel, StorageSettingsViewModel>(device.StorageSettings);

            // The display reads its frames from the device's image buffer.
            this.CameraImage = new ImageBufferDisplayViewModel(cameraDevice.Buffer, cameraDevice);

            this.aoiOffsetX = Convert.ToString(cameraDevice.AOIOffsetX);
            this.aoiOffsetY = Convert.ToString(cameraDevice.AOIOffsetY);
            this.aoiWidth = Convert.ToString(cameraDevice.AOIWidth);
            this.aoiHeight = Convert.ToString(cameraDevice.AOIHeight);
            this.aoiOffsetXDevice = cameraDevice.AOIOffsetX;
            this.aoiOffsetYDevice = cameraDevice.AOIOffsetY;
            this.aoiWidthDevice = cameraDevice.AOIWidth;
            this.aoiHeightDevice = cameraDevice.AOIHeight;
            this.objective = cameraDevice.Objective;
            // F2 keeps two decimals so the display string matches the entries in MagFactors, e.g.
            // 1.5 becomes "1.50".
            this.magFactor = cameraDevice.MagFactor.ToString("F2");
            this.magFactorDevice = cameraDevice.MagFactor;
            this.MagFactors = new List<string>(cameraDevice.DeviceSettings.MagFactors.Select((x) => x.ToString("F2")));
            // These three go through the public setters, unlike the fields above. SaveDirectory,
            // SaveFile, SaveFormat and SaveCompression stay null until Update first runs.
            this.Autosave = cameraDevice.StorageAutosave;
            this.SavePath = cameraDevice.StoragePath;
            this.SaveProject = cameraDevice.StorageProject;

            // Each command wraps a public method of this class, so the same actions can also be
            // called directly.
            this.SetCommand = new ViewModelCommand(Set);
            this.ConnectCommand = new ViewModelCommand(Connect);
            this.DisconnectCommand = new ViewModelCommand(Disconnect);
            this.OffsetXUpCommand = new ViewModelCommand(OffsetXUp);
            this.OffsetXDownCommand = new ViewModelCommand(OffsetXDown);
            this.OffsetYUpCommand = new ViewModelCommand(OffsetYUp);
            this.OffsetYDownCommand = new ViewModelCommand(OffsetYDown);
            this.SaveCameraOffsetCommand = new ViewModelCommand(SaveCameraOffset);

            // Unknown until the first Update reads a value from the device; a null reading keeps
            // it.
            this.sensorTemperature = "Unknown";
            this.sensorTemperatureDevice = null;
        }

        public DeviceColumnViewModel<CameraSettingsModel, CameraSettingsViewModel> CameraSettingsColumnViewModel
        {
            get
            {
                return this.cameraSettingsColumnViewModel;
            }
        }

        public DeviceColumnViewModel<StorageSettingsModel, StorageSettingsViewModel> StorageSettingsColumnViewModel
        {
            get
            {
                return this.storageSettingsColumnViewModel;
            }
        }

        /// <summary>
        /// Update copies this from the device whenever the two differ.
        /// </summary>
        public string CurrentCameraSettings
        {
            get
            {
                return this.currentCameraSettings;
            }
            set
            {
                SetProperty(nameof(CurrentCameraSettings), ref this.currentCameraSettings, value);
            }
        }

        public string CurrentStorageSettings
        {
            get
            {
                return this.currentStorageSettings;
            }
            set
            {
                SetProperty(nameof(CurrentStorageSettings), ref this.currentStorageSettings, value);
            }
        }

        public ImageBufferDisplayViewModel CameraImage
        {
            get;
        }

        public ViewModelCommand ConnectCommand
        {
            get;
        }

        public ViewModelCommand DisconnectCommand
        {
            get;
        }

        public ViewModelCommand SetCommand
        {
            get;
        }

        public ViewModelCommand OffsetXUpCommand
        {
            get;
        }
        public ViewModelCommand OffsetXDownCommand
        {
            get;
        }
        public ViewModelCommand OffsetYUpCommand
        {
            get;
        }
        public ViewModelCommand OffsetYDownCommand
        {
            get;
        }
        public ViewModelCommand SaveCameraOffsetCommand
        {
            get;
        }

        /// <summary>
        /// Offsets are text for the view. The arrow commands change the device, and the new value
        /// appears here on the next Update.
        /// </summary>
        public string AOIOffsetX
        {
            get
            {
                return this.aoiOffsetX;
            }
            set
            {
                SetProperty(nameof(AOIOffsetX), ref aoiOffsetX, value);
            }
        }

        public string AOIOffsetY
        {
            get
            {
                return this.aoiOffsetY;
            }
            set
            {
                SetProperty(nameof(AOIOffsetY), ref aoiOffsetY, value);
            }
        }

        public string AOIWidth
        {
            get
            {
                return this.aoiWidth;
            }
            set
            {
                SetProperty(nameof(AOIWidth), ref this.aoiWidth, value);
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
                SetProperty(nameof(AOIHeight), ref this.aoiHeight, value);
            }
        }

        public string Objective
        {
            get
            {
                return this.objective;
            }
            set
            {
                SetProperty(nameof(Objective), ref this.objective, value);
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
                SetProperty(nameof(MagFactor), ref this.magFactor, value);
            }
        }

        /// <summary>
        /// Two-decimal strings of the configured factors, kept in configuration order and built
        /// once in the constructor.
        /// </summary>
        public List<string> MagFactors
        {
            get;
            private set;
        }

        /// <summary>
        /// Text with its unit, e.g. "23.5°C", or "Unknown"; set from Update.
        /// </summary>
        public string SensorTemperature
        {
            get
            {
                return this.sensorTemperature;
            }
            set
            {
                SetProperty(nameof(SensorTemperature), ref this.sensorTemperature, value);
            }
        }

        public string SavePath
        {
            get
            {
                return this.savePath;
            }
            set
            {
                SetProperty(nameof(SavePath), ref this.savePath, value);
            }
        }

        public string SaveDirectory
        {
            get
            {
                return this.saveDirectory;
            }
            set
            {
                SetProperty(nameof(SaveDirectory), ref this.saveDirectory, value);
            }
        }

        public string SaveFile
        {
            get
            {
                return this.saveFile;
            }
            set
            {
                SetProperty(nameof(SaveFile), ref this.saveFile, value);
            }
        }

        public string SaveFormat
        {
            get
            {
                return this.saveFormat;
            }
            set
            {
                SetProperty(nameof(SaveFormat), ref this.saveFormat, value);
            }
        }

        public string SaveCompression
        {
            get
            {
                return this.saveCompression;
            }
            set
            {
                SetProperty(nameof(SaveCompression), ref this.saveCompression, value);
            }
        }
        
        public bool SaveProject
        {
            get
            {
                return this.saveProject;
            }
            set
            {
                SetProperty(nameof(SaveProject), ref this.saveProject, value);
            }
        }

        public bool Autosave
        {
            get
            {
                return this.autosave;
            }
            set
            {
                SetProperty(nameof(Autosave), ref this.autosave, value);
            }
        }

        /// <summary>
        /// A non-null CommandError in the returned DeviceResult is shown with the label "Connect";
        /// otherwise nothing is reported.
        /// </summary>
        public void Connect()
        {
            DeviceResult result = cameraDevice.BeginConnect();
            if (result.CommandError != null)
            {
                Message.CommandError("Connect", result.CommandError);
            }
        }

        public void Disconnect()
        {
            DeviceResult result = cameraDevice.BeginDisconnect();
            if (result.CommandError != null)
            {
                Message.CommandError("Disconnect", result.CommandError);
            }
        }

        /// <summary>
        /// Applies the selected camera and storage entries to the device by name. Both columns must
        /// have a selection; otherwise nothing is sent and an error is shown.
        /// </summary>
        public void Set()
        {
            if (cameraSettingsColumnViewModel.SelectedSettingsModel != null &&
                storageSettingsColumnViewModel.SelectedSettingsModel != null)
            {
                cameraDevice.Set(cameraSettingsColumnViewModel.SelectedSettingsModel.Name,
                    storageSettingsColumnViewModel.SelectedSettingsModel.Name);
            }
            else
            {
                Message.CommandError("Set", "Camera and storage settings have to be selected.");
            }
        }

        /// <summary>
        /// Moves the X offset one step up, starting from the device's current value rather than the
        /// displayed text. The offset is kept within -300 to 300: at 300 the new value 301 fails
        /// the check and no call is made.
        /// </summary>
        public void OffsetXUp()
        {
            int newOffset = cameraDevice.AOIOffsetX + 1;
            if (newOffset <= 300)
            {
                // Y is passed unchanged, read from the device at the same moment.
                cameraDevice.OffsetSet(newOffset, cameraDevice.AOIOffsetY);
            }
        }
        /// <summary>
        /// Mirror of OffsetXUp: at -300 the new value -301 is refused.
        /// </summary>
        public void OffsetXDown()
        {
            int newOffset = cameraDevice.AOIOffsetX - 1;
            if (newOffset >= -300)
            {
                cameraDevice.OffsetSet(newOffset, cameraDevice.AOIOffsetY);
            }
        }
        /// <summary>
        /// The same ±300 bound applies to Y; X is passed through unchanged.
        /// </summary>
        public void OffsetYUp()
        {
            int newOffset = cameraDevice.AOIOffsetY + 1;
            if (newOffset <= 300)
            {
                cameraDevice.OffsetSet(cameraDevice.AOIOffsetX, newOffset);
            }
        }
        public void OffsetYDown()
        {
            int newOffset = cameraDevice.AOIOffsetY - 1;
            if (newOffset >= -300)
            {
                cameraDevice.OffsetSet(cameraDevice.AOIOffsetX, newOffset);
            }
        }
        /// <summary>
        /// Asks the device to store its current offsets; the view model keeps no offset state of
        /// its own to pass.
        /// </summary>
        public void SaveCameraOffset()
        {
            cameraDevice.SaveCameraOffset();
        }

        /// <summary>
        /// Polls the device and pushes differences into the bound properties. Each block reads the
        /// device on its own, so the blocks do not depend on one another.
        /// </summary>
        public override void Update()
        {
            if (sensorTemperatureDevice != cameraDevice.SensorTemperature)
            {
                sensorTemperatureDevice = cameraDevice.SensorTemperature; 
                if (sensorTemperatureDevice.HasValue)
                {
                    // Math.Round rounds to one decimal using the default to-even midpoint rule,
                    // e.g. 23.46 gives "23.5°C".
                    SensorTemperature = Math.Round(sensorTemperatureDevice.Value, 1) + "°C";
                }
                else
                {
                    // A reading that goes from a value back to null turns the text back to
                    // Unknown.
                    SensorTemperature = "Unknown";
                }
            }


            // The image display is refreshed on every call, whether or not any other value
            // changed.
            CameraImage.Update();

            // current camera, storage settings
            if (currentCameraSettings != this.cameraDevice.CurrentCameraSettings)
            {
                this.CurrentCameraSettings = this.cameraDevice.CurrentCameraSettings;
            }
            if (currentStorageSettings != this.cameraDevice.CurrentStorageSettings)
            {
                this.CurrentStorageSettings = this.cameraDevice.CurrentStorageSettings;
            }

            // The device copy is refreshed only on change, but the display string is rewritten on
            // every call, so text in the field is replaced by the device value on the next Update.
            if (aoiOffsetXDevice != cameraDevice.AOIOffsetX)
            {
                aoiOffsetXDevice = cameraDevice.AOIOffsetX;
            }

            this.AOIOffsetX = aoiOffsetXDevice.ToString();

            if (aoiOffsetYDevice != cameraDevice.AOIOffsetY)
            {
                aoiOffsetYDevice = cameraDevice.AOIOffsetY;
            }

            this.AOIOffsetY = aoiOffsetYDevice.ToString();

            if (aoiWidthDevice != cameraDevice.AOIWidth)
            {
                aoiWidthDevice = cameraDevice.AOIWidth;
            }

            this.AOIWidth = aoiWidthDevice.ToString();

            if (aoiHeightDevice != cameraDevice.AOIHeight)
            {
                aoiHeightDevice = cameraDevice.AOIHeight;
            }

            this.AOIHeight = aoiHeightDevice.ToString();

            // objective and magnification
            if (objective != cameraDevice.Objective)
            {
                Objective = cameraDevice.Objective;
            }

            // The double is compared exactly, so any change, however small, updates the copy.
            if (magFactorDevice != cameraDevice.MagFactor)
            {
                magFactorDevice = cameraDevice.MagFactor;
            }

            // Rewritten from the device value on every call, always with two decimals to match
            // MagFactors.
            this.MagFactor = magFactorDevice.ToString("F2");

            // storage settings
            if (this.SavePath != this.cameraDevice.StoragePath)
            {
                this.SavePath = this.cameraDevice.StoragePath;
            }
            if (this.SaveDirectory != this.cameraDevice.StorageDirectory)
            {
                this.SaveDirectory = this.cameraDevice.StorageDirectory;
            }
            if (this.SaveFile != this.cameraDevice.StorageFile)
            {
                this.SaveFile = this.cameraDevice.StorageFile;
            }
            if (this.SaveFormat != this.cameraDevice.StorageFormat)
            {
                this.SaveFormat = this.cameraDevice.StorageFormat;
            }
            if (this.SaveCompression != this.cameraDevice.StorageCompression)
            {
                this.SaveCompression = this.cameraDevice.StorageCompression;
            }
            if (this.SaveProject != this.cameraDevice.StorageProject)
            {
                this.SaveProject = this.cameraDevice.StorageProject;
            }
            // This compares the backing field, which the Autosave getter returns unchanged.
            if (this.autosave != this.cameraDevice.StorageAutosave)
            {
                this.Autosave = this.cameraDevice.StorageAutosave;
            }

            // The base class update runs last, after every local property has been refreshed.
            base.Update();
        }

        /// <summary>
        /// Menu entries name their commands by property name via nameof, so the keys follow any
        /// rename of the command properties.
        /// </summary>
        public override List<DeviceMenuItemInfo> GetDeviceMenuItemsInfo()
        {
            return new List<DeviceMenuItemInfo>
            {
                new DeviceMenuItemInfo(nameof(ConnectCommand), "Connect"),
                new DeviceMenuItemInfo(nameof(DisconnectCommand), "Disconnect"),
                new DeviceMenuItemInfo(nameof(SaveCameraOffsetCommand), "Save camera offset")
            };
        }

        /// <summary>
        /// In each column, selects the entry whose name the device reports as current. A column
        /// whose current name on the device is null keeps its selection.
        /// </summary>
        public override void SelectStartupSettings()
        {
            if (cameraDevice.CurrentCameraSettings != null)
            {
                var settings = cameraDevice.CameraSettings.GetItem(cameraDevice.CurrentCameraSettings);
                this.CameraSettingsColumnViewModel.SelectedSettingsModel = settings;
            }
            if (cameraDevice.CurrentStorageSettings != null)
            {
                var settings = cameraDevice.StorageSettings.GetItem(cameraDevice.CurrentStorageSettings);
                this.storageSettingsColumnViewModel.SelectedSettingsModel = settings;
            }
        }
    }
}
