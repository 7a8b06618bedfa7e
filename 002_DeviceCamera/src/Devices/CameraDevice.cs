/*
 * Wraps a camera driver as a device. The constructor loads the fixed device settings and the
 * optional objective settings from the microscope folder, sizes an image buffer from them and
 * creates the image saver. JSON commands arrive through ExecuteJsonCommand. Work that changes
 * state (Set, OffsetSet, acquisition) runs as lambdas through the base class's InvokeDeviceCommand
 * or BeginInvokeDeviceCommand, and DeviceSet and DeviceOffsetSet call Update after the driver
 * succeeds. DeviceAcquire reads the Storage* properties and VolexlXY, which only DeviceSet fills,
 * so until a DeviceSet call finds both named entries, autosave stays off and the X and Y voxel
 * size in the metadata is 0. The stage and photomanipulation devices found by
 * ConnectDependentDevices back the position helpers and the photomanipulation settings, and are
 * null when absent.
 */
using System;
using MicroscopeCommon.Commands;
using System.Threading;
using MicroscopeInterfaces.Devices;
using MicroscopeInterfaces.Drivers;
using System.Collections.Generic;
using DeviceCamera.Commands;
using DeviceCamera.Drivers;
using DeviceCamera.ImageData;
using MicroscopeCommon.Mvvm;
using MicroscopeCommon.Utilities;
using DeviceStageXYZ.Mvvm;
using DeviceStageXYZ.Devices;
using System.IO;
using MicroscopeCommon.Devices;
using DevicePhotomanipulation.Mvvm;
using DevicePhotomanipulation.Devices;

namespace DeviceCamera.Devices
{
    public class CameraDevice : DeviceBase, IDevice
    {
        /// <summary>
        /// Every hardware call goes through this driver; the same object is also passed to the base
        /// constructor.
        /// </summary>
        private ICameraDriver cameraDriver;
        private ImageSaver imageSaver;

        /// <summary>
        /// The view shown to clients is 1-based and starts at 1; the DisplayedViewSet command
        /// checks it against DeviceSettings.Views.
        /// </summary>
        private int _displayedView = 1;
        private readonly object _objectLock = new object();

        private StageXYZDevice xyzStageDevice;
        private PhotomanipulationDevice photomanipulationDevice;

        /// <summary>
        /// Holds the objective values plus the AOI offsets; DeviceOffsetSet updates the offsets,
        /// and SaveCameraOffset writes the whole object back to &lt;Name&gt;_Objective.json in
        /// microscopeFolder.
        /// </summary>
        private DeviceObjectiveSettings objectiveSettings;
        
        private string microscopeFolder;

        // Create camera device
        //
        public CameraDevice(string name, string microscopeFolder, string userFolder, ICameraDriver driver) : base(name, driver)
        {
            // Init
            //
            this.cameraDriver = driver;
            // The sensor size is copied from the driver once, here, and Update does not refresh
            // it.
            this.SensorWidth = driver.SensorWidth;
            this.SensorHeight = driver.SensorHeight;
            this.microscopeFolder = microscopeFolder;

            // Load settings
            //
            String lastError;

            DeviceSettings deviceSettings;
            // <name>_Device.json is mandatory: any load error aborts construction with an
            // exception.
            lastError = Json.TryLoadFromJsonFile<DeviceSettings>(microscopeFolder, name + "_Device.json", out deviceSettings);
            if (lastError != null)
            {
                throw new Exception("Settings file of camera device is not valid. " + lastError);
            }
            // Only one or two views are accepted; this value also sizes the image buffer below.
            if ((deviceSettings.Views != 1) && (deviceSettings.Views != 2))
                throw new Exception("Settings file of camera device is not valid. Views mut be 1 or 2.");

            // The objective file is optional; when it is missing, the defaults of a new
            // DeviceObjectiveSettings stay, which means a null Objective, zero offsets and zero
            // magnification.
            DeviceObjectiveSettings objectiveSettings = new DeviceObjectiveSettings();
            string pathObjective = Path.Combine(microscopeFolder, name + "_Objective.json");
            if (File.Exists(pathObjective))
            {
                lastError = Json.TryLoadFromJsonFile<DeviceObjectiveSettings>(microscopeFolder, name + "_Objective.json", out objectiveSettings);
                if (lastError != null)
                {
                    throw new Exception("Objective settings file of camera device is not valid. " + lastError);
                }
            }
            this.Objective = objectiveSettings.Objective;

            this.DeviceSettings = deviceSettings;
            // The local variable shadows the field of the same name; this assignment is what makes
            // the loaded values visible to DeviceSet, DeviceOffsetSet and ImageInfoGet.
            this.objectiveSettings = objectiveSettings;

            // Init settings
            //
            this.CameraSettings = new DeviceSettingsCollection<CameraSettingsModel>("Camera");
            this.StorageSettings = new DeviceSettingsCollection<StorageSettingsModel>("Storage");

            // Setup image buffer
            //
            ImageSize imageSize = new ImageSize(cameraDriver.SensorWidth, cameraDriver.SensorHeight,
                this.DeviceSettings.BufferLength, this.DeviceSettings.Channels, this.DeviceSettings.Views);
            // The buffer is allocated for the full sensor with BufferLength planes; DeviceAcquire
            // later narrows the used size through SetSize and refuses any request larger than this
            // allocation.
            this.Buffer = new ImageBuffer(imageSize, 2);

            // Create image saver
            //
            this.imageSaver = new ImageSaver(this.DeviceSettings);
            // The saver is registered through the static SetImageSaver call, and the field keeps
            // it for DeviceAcquire and TerminateDeviceThread.
            ImageSaver.SetImageSaver(imageSaver);
        }

        public DeviceSettings DeviceSettings { get; private set; }



        /// These properties reflect the device status for data-bindings from the client
        /// 
        public DeviceSettingsCollection<CameraSettingsModel> CameraSettings { get; }
        public DeviceSettingsCollection<StorageSettingsModel> StorageSettings { get; }

        public DeviceSettingsCollection<PhotomanRegionSettingsModel> PhotomanipulationRegionSettings { get; private set; }
        public DeviceSettingsCollection<PhotomanPositionSettingsModel> PhotomanipulationPositionSettings { get; private set; }

        public ImageBuffer Buffer { get; }


        public String CurrentCameraSettings { get; private set; }
        public String CurrentStorageSettings { get; private set; }

        public Nullable<double> SensorTemperature { get; private set; }
        public Int32 SensorWidth { get; private set; }
        public Int32 SensorHeight { get; private set; }

        public Int32 AOIOffsetX { get; private set; }
        public Int32 AOIOffsetY { get; private set; }
        public Int32 AOIWidth { get; private set; }
        public Int32 AOIHeight { get; private set; }

        public String StoragePath { get; private set; }
        public String StorageDirectory { get; private set; }
        public String StorageFile { get; private set; }
        public String StorageFormat { get; private set; }
        public String StorageCompression { get; private set; }
        public bool StorageProject { get; private set; }
        public bool StorageAutosave { get; private set; }

        public String Objective { get; private set; }
        public Double MagFactor { get; private set; }
        public Double VolexlXY { get; private set; }

        // Displayed view
        public int DisplayedView
        {
            // Both the getter and the setter take _objectLock, so DisplayedViewSet writes and
            // other readers go through the same lock.
            get
            {
                lock (_objectLock)
                {
                    return this._displayedView;
                }
            }
            set
            {
                lock (_objectLock)
                {
                    this._displayedView = value;
                }
            }
        }

        // Perform before terminating device thread
        public override void TerminateDeviceThread()
        {
            // The saver is disposed before the base class stops the device thread.
            imageSaver.Dispose();
            base.TerminateDeviceThread();
        }

        // Execute other commands - these don't change device status and can execute regardless of device status
        // Called from base device to execute JSON command
        //
        public override string ExecuteJsonCommand(string command)
        {
            // A null name means the text could not be read as a command, and the caller gets a
            // generic error response.
            String commandName = CommandGeneric.GetCommandName(command);
            if (commandName == null)
            {
                ResponseGeneric rsp = new ResponseGeneric("JSON representation of command is not valid.");
                return rsp.ToJsonString();
            }

            switch (commandName)
            {

                case "DisplayedViewSet":
                    {
                        String lastJsonError = Json.TryLoadFromJsonString<DisplayedViewSetCommand>(command, out DisplayedViewSetCommand cmd);
                        if (lastJsonError != null)
                        {
                            ImageGetResponse rdsrp = new ImageGetResponse("Json representation of 'DisplayedViewSet' command is not valid. " + lastJsonError);
                            return rdsrp.ToJsonString();
                        }

                        // Views from 1 to Views are accepted; with Views = 2, a view of 0 or 3 is
                        // rejected.
                        if ((cmd.View < 1) || (cmd.View > this.DeviceSettings.Views))
                        {
                            ImageGetResponse rdsrp = new ImageGetResponse(String.Format("View is not valid, should be between 1 and {0}.", this.DeviceSettings.Views));
                            return rdsrp.ToJsonString();
                        }

                        this.DisplayedView = cmd.View;
                        ResponseGeneric rsp = new ResponseGeneric((string)null);
                        return rsp.ToJsonString();
                    }
                

                case "ImageInfoGet":
                    // The response reports the buffer together with the objective's numerical
                    // aperture, which is 0 when no objective file was loaded.
                    ImageInfoGetResponse iigrsp = new ImageInfoGetResponse(Buffer, this.objectiveSettings.NumericalAperture);
                    return iigrsp.ToJsonString();

                case "ImageGet":
                    {
                        String lastJsonError = Json.TryLoadFromJsonString<ImageGetCommand>(command, out ImageGetCommand cmd);
                        if (lastJsonError != null)
                        {
                            ImageGetResponse rdsrp = new ImageGetResponse("Json representation of 'ImageGet' command is not valid. " + lastJsonError);
                            return rdsrp.ToJsonString();
                        }

                        ImageSize imageSize;
                        int? microscopeSettingsIndex;
                        // Channel and view arrive 0-based; the plane arrives 1-based and is
                        // converted to the 0-based buffer index, e.g. plane 1 becomes index 0.
                        byte[] imageData = Buffer.GetImage(cmd.ChannelIndex, cmd.ViewIndex, cmd.Plane - 1, out microscopeSettingsIndex, out imageSize);
                        // A null result from GetImage becomes an error response that names the
                        // requested channel index, view index and plane.
                        if (imageData == null)
                        {
                            ImageGetResponse rsp = new ImageGetResponse("No image data for channel index " + cmd.ChannelIndex.ToString() + ", view index " + cmd.ViewIndex.ToString() + ", plane " + cmd.Plane.ToString() + " are available.");
                            return rsp.ToJsonString();
                        }                        
                        ImageGetResponse igrsp = new ImageGetResponse(imageData, imageSize, cmd);
                        return igrsp.ToJsonString();
                    }

                case "OffsetGet":
                    OffsetGetResponse offsetrsp = new OffsetGetResponse(AOIOffsetX, AOIOffsetY);
                    return offsetrsp.ToJsonString();

                case "OffsetSet":
                    {
                        String lastJsonError = Json.TryLoadFromJsonString<OffsetSetCommand>(command, out OffsetSetCommand cmd);
                        if (lastJsonError != null)
                        {
                            ImageGetResponse rdsrp = new ImageGetResponse("Json representation of 'OffsetSet' command is not valid. " + lastJsonError);
                            return rdsrp.ToJsonString();
                        }

                        // We need to at least keep 10px
                        // Only if we have offsets, the other two sides can be resized
                        //
                        if ((cameraDriver.SensorWidth - Math.Abs(cmd.OffsetX) < 10) || (cameraDriver.SensorHeight - Math.Abs(cmd.OffsetY) < 10))
                        {
                            // Reached when a sensor dimension minus the absolute offset is under
                            // 10. For example, a width of 2048 with OffsetX -2040 leaves 8.
                            // Negative and positive offsets are checked alike.
                            ImageGetResponse rdsrp = new ImageGetResponse("Offsets are not valid, resulting image size would be smaller than 10px.");
                            return rdsrp.ToJsonString();
                        }

                        // SaveCameraOffset writes objectiveSettings whatever dr holds, but the
                        // offsets in it change only on success, so a failed set writes the
                        // previous values back.
                        DeviceResult dr = this.OffsetSet(cmd.OffsetX, cmd.OffsetY);
                        this.SaveCameraOffset();

                        ResponseGeneric offsetresp = new ResponseGeneric(dr);
                        return offsetresp.ToJsonString();
                    }

                default:
                    return base.ExecuteJsonCommand(command);
            }
        }

        public override void ConnectDependentDevices(List<IDevice> devices)
        {
            // Get a stage device
            //
            xyzStageDevice = null;
            // The first StageXYZDevice in the list wins; if there is none, the field ends up null
            // and the position helpers below do nothing.
            foreach (IDevice device in devices)
            {
                xyzStageDevice = device as StageXYZDevice;
                if (xyzStageDevice != null) break;
            }

            // Get a photomanipulation device
            photomanipulationDevice = null;
            foreach (IDevice device in devices)
            {
                photomanipulationDevice = device as PhotomanipulationDevice;
                if (photomanipulationDevice != null) break;
            }
            // Without a photomanipulation device, both settings properties become null.
            this.PhotomanipulationPositionSettings = this.photomanipulationDevice?.PositionCoordinatesSettings;
            this.PhotomanipulationRegionSettings = this.photomanipulationDevice?.RegionSettings;

            base.ConnectDependentDevices(devices);
        }

        // Save user settings
        //
        public String SaveUserSettings(string directory)
        {
            // Writes the two collections to <Name>_CameraSettings.json and
            // <Name>_StorageSettings.json in the given directory and always returns null.
            this.CameraSettings.SaveItemsToJsonFile(Path.Combine(directory, Name + "_CameraSettings.json"));
            this.StorageSettings.SaveItemsToJsonFile(Path.Combine(directory, Name + "_StorageSettings.json"));

            return null;
        }

        // Load user settings
        //
        public String LoadUserSettings(string directory)
        {
            this.CameraSettings.LoadItemsFromJsonFile(Path.Combine(directory, Name + "_CameraSettings.json"));
            this.StorageSettings.LoadItemsFromJsonFile(Path.Combine(directory, Name + "_StorageSettings.json"));

            // Load device setting
            String lastError = Json.TryLoadFromJsonFile<DeviceUserSettings>(Path.Combine(directory, Name + "_DeviceSettings.json"), out DeviceUserSettings deviceSettings);
            // The collections are loaded first so that Set can look up the names read from
            // <Name>_DeviceSettings.json; a missing or invalid file is returned as an error
            // string.
            if (lastError != null)
            {
                return "Could not read user settings file '" + Name + "_DeviceSettings.json'. " + lastError;
            }

			// Set values
			DeviceResult dr = Set(deviceSettings.CameraSettings, deviceSettings.StorageSettings);
            // A non-null CommandError from Set becomes the returned message, which names both
            // settings.
            if (dr.CommandError != null)
            {
                return "Could not set camera to settings '" + deviceSettings.CameraSettings + "' and storage to settings to '" + deviceSettings.StorageSettings + "'. " + dr.CommandError;
            }

            return null;
        }

        public PositionSettingsModel GetPosition(String name)
        {
            if (name == null) return null;
            // Returns null when the name is null or when no stage device is connected.
            return xyzStageDevice?.PositionSettings.GetItem(name);
        }


        public String GetClosestPosition(Double x, Double y, out Double distance)
        {
            distance = 0;
            // When no stage is connected, distance stays 0 and null is returned; otherwise the
            // stage fills in both.
            return xyzStageDevice?.GetClosestPosition(x, y, out distance);
        }

        public void ComputeOffsetBetweenPositions(Double x1, Double y1, Double z1, Double x2, Double y2, Double z2, out Double offsetX, out Double offsetY, out Double offsetZ)
        {
            offsetX = 0;
            offsetY = 0;
            offsetZ = 0;
            // The offsets are preset to 0 because the conditional call leaves them untouched when
            // there is no stage.
            xyzStageDevice?.ComputeOffsetBetweenPositions(x1, y1, z1, x2, y2, z2, out offsetX, out offsetY, out offsetZ);
        }

        public void AddNewPosition(Double centerX, Double centerY, Double centerZ, Double offsetX, Double offsetY, Double offsetZ)
        {
            xyzStageDevice?.AddNewPosition(centerX, centerY, centerZ, offsetX, offsetY, offsetZ);
        }

        public void UpdatePosition(String positionName, Double centerX, Double centerY, Double centerZ, Double offsetX, Double offsetY, Double offsetZ)
        {
            xyzStageDevice?.UpdatePosition(positionName, centerX, centerY, centerZ, offsetX, offsetY, offsetZ);
        }

        public void SaveCameraOffset()
        {
            // Writes the whole objective object, including Objective, Magnification and
            // NumericalAperture, not just the offsets.
            Json.TrySaveToJsonFile(Path.Combine(microscopeFolder, Name + "_Objective.json"), this.objectiveSettings);
        }


        protected override string Update()
        {
            // The base status is refreshed first, and an error from it skips the camera-specific
            // part.
            String error = base.Update();
            if (error != null) return error;
                        
            // Sensor temperature
            DriverResult dr = cameraDriver.ReadSensorTemperature(out double sensorTemperature);
            // A failed temperature read leaves SensorTemperature null, and that error is what
            // Update returns, even though the AOI values below are still copied.
            if (dr.CommandError == null)
            {
                SensorTemperature = sensorTemperature;
            } else
            {
                SensorTemperature = null;
            }
            
            // The AOI properties mirror the driver's current values, which change after SetAOI.
            if (AOIOffsetX != cameraDriver.AOIOffsetX) AOIOffsetX = cameraDriver.AOIOffsetX;
            if (AOIOffsetY != cameraDriver.AOIOffsetY) AOIOffsetY = cameraDriver.AOIOffsetY;
            if (AOIWidth != cameraDriver.AOIWidth) AOIWidth = cameraDriver.AOIWidth;
            if (AOIHeight != cameraDriver.AOIHeight) AOIHeight = cameraDriver.AOIHeight;

            return dr.CommandError;
        }

        protected override DeviceResult DeviceConnect()
        {
            DeviceResult dr = base.DeviceConnect();
            // AOI values are read from the driver only after a successful connect.
            if (dr.CommandError == null)
            {
                // Update current settings
                AOIOffsetX = cameraDriver.AOIOffsetX;
                AOIOffsetY = cameraDriver.AOIOffsetY;
                AOIWidth = cameraDriver.AOIWidth;
                AOIHeight = cameraDriver.AOIHeight;
            }
            return dr;
        }

        public DeviceResult AcquireStart(AcquisitionSettings settings, bool disableAutosave = false)
        {
            // The event and the result holder let the caller wait only until DeviceAcquire has
            // initialized the cameras, not for the whole acquisition.
            ManualResetEventSlim acquireStartFinished = new ManualResetEventSlim();
            DriverResultReference acquireStartResult = new DriverResultReference();

            DeviceResult dr = BeginInvokeDeviceCommand(
                () => { return DeviceAcquire(settings, disableAutosave, acquireStartFinished, acquireStartResult); }, "Acquire");
            if (dr.CommandError != null) {
                return dr;
            }

            // DeviceAcquire sets the event when the buffer check fails or when AcquireInitialize
            // returns, so the result returned here is the initialization outcome, not the
            // acquisition's.
            acquireStartFinished.Wait();
            return new DeviceResult(acquireStartResult.Value);
        }

        /// <summary>
        /// Queues the acquisition without waiting for camera initialization; autosave is allowed
        /// and no event is passed.
        /// </summary>
        public DeviceResult BeginAcquireStart(AcquisitionSettings settings)
        {
            return BeginInvokeDeviceCommand(
                () => { return DeviceAcquire(settings); }, "Acquire");
        }

        private DeviceResult DeviceAcquire(AcquisitionSettings settings, bool disableAutosave = false, ManualResetEventSlim acquireStartFinished = null, DriverResultReference acquireInitializeResult = null)
        {
            // The event and the holder work as a pair: the holder is filled and then the event is
            // signalled.
            if ((acquireStartFinished == null) ^ (acquireInitializeResult == null))
            {
                throw new ArgumentException("Arguments acquireStartFinished and acquireStartResult must either both be null or both have a value.");
            }

            // Check parameters
            if ((Buffer.AllocatedSize.Channels < settings.ChannelCount) || (Buffer.AllocatedSize.Width < cameraDriver.AOIWidth)
                || (Buffer.AllocatedSize.Height < cameraDriver.AOIHeight) || (Buffer.AllocatedSize.Planes < settings.FrameCount))
            {
                // The used size can only be narrowed: the channels, the AOI width and height, and
                // the frame count must all fit the allocation made in the constructor. For
                // example, a BufferLength of 100 rejects a FrameCount of 101.
                DriverResult t_dr = new DriverResult("Requested number of channels or planes does not fit into image buffer.");

                // The waiting caller must also be released on this early exit.
                if (acquireStartFinished != null)
                {
                    acquireInitializeResult.Value = t_dr;
                    acquireStartFinished.Set();
                }

                return new DeviceResult(t_dr);               
            }

            // Determine views
            bool cam1 = false;
            bool cam2 = false;
            // When View2 is set, the flags come straight from View1 and View2; otherwise every
            // camera number in every CameraSequence entry is scanned, so a sequence that names
            // only Cam2 still enables camera 2.
            if (settings.View2)
            {
                cam1 = settings.View1;
                cam2 = settings.View2;
            }
            else
            {
                foreach (List<int> plane in settings.CameraSequence)
                {
                    foreach (int cam in plane)
                    {
                        if (cam == (int)ECameraView.Cam1) cam1 = true;
                        if (cam == (int)ECameraView.Cam2) cam2 = true;
                    }
                }
            }

            DriverResult dr = cameraDriver.AcquireInitialize(cam1, cam2);

            // The event is signalled before dr is checked, so AcquireStart receives both success
            // and failure of initialization.
            if (acquireStartFinished != null)
            {
                acquireInitializeResult.Value = dr;
                acquireStartFinished.Set();
            }

            if (dr.CommandError != null)
            {
                return new DeviceResult(dr);
            }


            // Prepare metadata
            //            
            ImageMetadata md = new ImageMetadata(settings.Position, settings.Settings, settings.TimePoint, settings.Interval,
                VolexlXY, VolexlXY, settings.VoxelZ, settings.Coordinates);

            // Set image buffer size and metadata
            //            
            int views = 0;
            // The view count is the number of flags set, from 0 to 2; for example, View1 alone
            // gives a buffer size with 1 view.
            if (settings.View1) views++;
            if (settings.View2) views++;
            Buffer.SetSize(new ImageSize(cameraDriver.AOIWidth, cameraDriver.AOIHeight, settings.FrameCount, settings.ChannelCount,views),
                settings.ChannelNames, settings.ChannelColors, md);

            // Start image saver
            //
            bool autosave = !disableAutosave && StorageAutosave;
            // Autosave needs both the StorageAutosave preset from DeviceSet and no disableAutosave
            // request; the saver writes under StoragePath combined with the per-acquisition
            // directory.
            if (autosave)
            {
                imageSaver.StartSavingImages(
                    Path.Combine(StoragePath, settings.Directory), StorageDirectory, StorageFile, StorageFormat, StorageCompression, StorageProject,
                    settings.Position, settings.Settings, settings.TimePoint, Buffer);
            }

            // Start acquisition
            //
            DriverResult acquisitionResponse = cameraDriver.Acquire(settings.FrameCount, settings.ChannelSequence, Buffer, settings.View1, settings.View2, settings.CameraSequence);            

            // After the driver returns, a successful run waits for the saver to finish, and an
            // error aborts the pending saves.
            if (!disableAutosave && autosave && acquisitionResponse.IsSuccess)
            {
                imageSaver.WaitSavingComplete();
            }

            if (!disableAutosave && autosave && acquisitionResponse.IsError)
            {
                imageSaver.AbortSavingImages();
            }

            return new DeviceResult(acquisitionResponse);            
        }

        public DeviceResult Set(String cameraSettings, String storageSettings)
        {
            return InvokeDeviceCommand(
              () => { return DeviceSet(cameraSettings, storageSettings);  }, "Set");
        }

        public DeviceResult BeginSet(String cameraSettings, String storageSettings)
        {
            return BeginInvokeDeviceCommand(
              () => { return DeviceSet(cameraSettings, storageSettings); }, "Set");
        }

        private DeviceResult DeviceSet(String cameraSettings, String storageSettings)
        {
            TimerReset();

            // Camera settings
            CameraSettingsModel t_Model = CameraSettings.GetItem(cameraSettings);
            // A missing camera entry returns before anything changes, and a missing storage entry
            // returns before the Storage* properties are touched.
            if (t_Model == null)
            {
                return new DeviceResult("Camera settings '" + cameraSettings + "' does not exit.");
            }

            // Storage settings
            StorageSettingsModel st_Model = StorageSettings.GetItem(storageSettings);
            if (st_Model == null)
            {
                return new DeviceResult("Storage settings '" + storageSettings + "' does not exit.");
            }
            StoragePath = st_Model.Path;
            StorageDirectory = st_Model.Directory;
            StorageFile = st_Model.File;
            StorageFormat = st_Model.Format;
            StorageCompression = st_Model.Compression;
            StorageProject = st_Model.Project;
            StorageAutosave = st_Model.Autosave;

            // Ready to use settings, inform Update() to also update internal status
            //
            CurrentCameraSettings = cameraSettings;
            CurrentStorageSettings = storageSettings;
            // MagFactor and VolexlXY, like the current setting names, are recorded before SetAOI,
            // so they remain even when the driver call fails.
            MagFactor = t_Model.MagFactor;
            // For example, a Magnification of 10 and a MagFactor of 1 give 6.5 / 10 = 0.65,
            // rounded to three decimals; DeviceAcquire uses this value for the X and Y voxel sizes
            // in the metadata.
            VolexlXY = Math.Round(6.5 / (objectiveSettings.Magnification * MagFactor), 3);

            // Execution
            // 
            DriverResult dr = cameraDriver.SetAOI(t_Model.AOIWidth, t_Model.AOIHeight, objectiveSettings.OffsetX, objectiveSettings.OffsetY);

            // Update internal status
            //
            if (dr.IsSuccess) Update();
            
            // The AOI size comes from the camera preset and its offsets come from
            // objectiveSettings; Update runs only after a successful SetAOI.
            return new DeviceResult(dr);
        }

        public DeviceResult OffsetSet(Int32 offsetX, Int32 offsetY)
        {
            return InvokeDeviceCommand(
              () => { return DeviceOffsetSet(offsetX, offsetY); }, "OffsetSet");
        }

        public DeviceResult BeginOffsetSet(Int32 offsetX, Int32 offsetY)
        {
            return BeginInvokeDeviceCommand(
              () => { return DeviceOffsetSet(offsetX, offsetY); }, "OffsetSet");
        }

        private DeviceResult DeviceOffsetSet(Int32 offsetX, Int32 offsetY)
        {
            TimerReset();
            // The width and height stay at the current AOI values; only the offsets change.
            DriverResult dr = cameraDriver.SetAOI(this.AOIWidth, this.AOIHeight, offsetX, offsetY);
            if (dr.IsSuccess)
            {
                // The new offsets are stored only on success, so the next DeviceSet applies them
                // again and SaveCameraOffset persists them.
                objectiveSettings.OffsetX = offsetX;
                objectiveSettings.OffsetY = offsetY;
                Update();
            }
            return new DeviceResult(dr);
        }

        /// <summary>
        /// The explicit IDevice members forward to the base implementations.
        /// </summary>
        DeviceState IDevice.DeviceState => base.DeviceState;

        CommandState IDevice.CommandState => base.CommandState;

        String IDevice.Name => base.Name;

        void IDevice.StartDeviceThread()
        {
            base.StartDeviceThread();
        }

        DeviceResult IDevice.Connect()
        {
            return base.Connect();
        }

        DeviceResult IDevice.Disconnect()
        {
            return base.Disconnect();
        }

        DeviceResult IDevice.Ping()
        {
            return base.Ping();
        }

        /// <summary>
        /// A mutable holder shared between AcquireStart and the queued DeviceAcquire call, used to
        /// pass back the initialization result.
        /// </summary>
        private class DriverResultReference
        {
            public DriverResult Value { get; set; }
        }
    }
}
