/*
 * Turns named illumination and exposure settings into acquisition controller commands and runs
 * them through the driver. The constructor loads the device settings file and accepts only the
 * ILM_1 and ILM_2 models. ConnectDependentDevices must run before any command, because it finds
 * the illumination module and photomanipulation devices and pushes the scanner factors into them.
 * Each public command wraps a private Device* method in InvokeDeviceCommand, which waits, or
 * BeginInvokeDeviceCommand. Each private method resets the timer, builds a parameter object,
 * computes one or more driver commands, calls the driver's Acquire and wraps the outcome in a
 * DeviceResult.
 */
namespace DeviceAcquisitionController.Devices
{
    using MicroscopeCommon;
    using MicroscopeCommon.Commands;
    using MicroscopeCommon.Devices;
    using MicroscopeCommon.Mvvm;
    using MicroscopeCommon.Utilities;
    using MicroscopeInterfaces.Devices;
    using MicroscopeInterfaces.Drivers;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using DeviceAcquisitionController.Commands;
    using DeviceAcquisitionController.Drivers;
    using System.IO;
    using Newtonsoft.Json;
    using DevicePhotomanipulation.Devices;
    using DevicePhotomanipulation.Mvvm;

    /// <summary>
    /// Represents acquisition controller device.
    /// </summary>
    public class AcquisitionControllerDevice : DeviceBase, IDevice
    {
        /// <summary>
        /// Acquisition controller device driver.
        /// </summary>
        IAcquisitionControllerDriver acquisitionControllerDriver;

        /// <summary>
        /// Loaded once in the constructor and only read afterwards. It supplies the microscope
        /// model that picks the acquisition path, the scanner factors, the camera readout time, and
        /// the illumination names and labels.
        /// </summary>
        DeviceSettings deviceSettings;

        /// <summary>
        /// Set by ConnectDependentDevices. It is null when no device name is configured, or when
        /// the named device is not an IlluminationModuleDevice, because the cast uses as. The ILM_1
        /// acquisition path treats null as "no module" and uses zero offsets.
        /// </summary>
        DeviceIlluminationModule.Devices.IlluminationModuleDevice illuminationModuleDevice1;
        DeviceIlluminationModule.Devices.IlluminationModuleDevice illuminationModuleDevice2;
        /// <summary>
        /// Holds the first connected device whose runtime type is exactly PhotomanipulationDevice.
        /// Subclasses do not match, and the field stays null when there is no such device.
        /// </summary>
        PhotomanipulationDevice photomanipulationDevice;

        /// <summary>
        /// Constructor of system device.
        /// </summary>
        public AcquisitionControllerDevice(string name, string microscopeFolder, string userFolder, IAcquisitionControllerDriver deviceDriver) : base(name, deviceDriver)
        {
            // TryLoadFromJsonFile returns an error text, or null on success, and fills the
            // settings from "<name>_Device.json" in the microscope folder.
            var error = Json.TryLoadFromJsonFile(microscopeFolder, name + "_Device.json", out this.deviceSettings);
            if (error != null)
            {
                throw new Exception("Settings file of acquisition controller is not valid.\n" + error);
            }

            // The comparison is exact and case-sensitive. DeviceAcquire later tests only for
            // "ILM_1" and sends every other value down the ILM_2 path, so this check keeps that
            // path limited to ILM_2.
            if (deviceSettings.MicroscopeModel != "ILM_1" && deviceSettings.MicroscopeModel != "ILM_2")
            {
                throw new Exception("Settings file of acquisition controller is not valid. MicroscopeModel must be ILM_1 or ILM_2");
            }

            // Both collections start empty. Their items come from LoadUserSettings, and commands
            // look up items by name with GetItem.
            this.IlluminationSettings = new DeviceSettingsCollection<IlluminationSettings>("Illumination");
            this.ExposureSettings = new DeviceSettingsCollection<ExposureSettings>("Exposure");

            this.acquisitionControllerDriver = deviceDriver;
        }

        /// <summary>
        /// Get list of illumination device names.
        /// </summary>
        public ReadOnlyCollection<string> IlluminationNames
        {
            get
            {
                // Returns a read-only wrapper over the settings list, so later changes to that
                // list show through the returned collection.
                return this.deviceSettings.IlluminNames.AsReadOnly();
            }
        }

        /// <summary>
        /// Get list of illumination device labels.
        /// </summary>
        public ReadOnlyDictionary<string, string> IlluminationLabels
        {
            get
            {
                // Each call builds a new read-only wrapper over the same settings dictionary.
                return new ReadOnlyDictionary<string, string>(this.deviceSettings.IlluminLabels);
            }
        }

        /// <summary>
        /// Collection of illummination setting. 
        /// </summary>
        public DeviceSettingsCollection<IlluminationSettings> IlluminationSettings { get; private set; }

        /// <summary>
        /// Collection of acquisition parameters.
        /// </summary>
        public DeviceSettingsCollection<ExposureSettings> ExposureSettings { get; private set; }

        /// <summary>
        /// Executes JSON command. 
        /// </summary>
        public override string ExecuteJsonCommand(string command)
        {
            // A null name means the text could not be read as a command. The caller then receives
            // a serialized error response rather than an exception.
            string commandName = CommandGeneric.GetCommandName(command);
            if (commandName == null)
            {
                var error = new ResponseGeneric("JSON representation of command is not valid.");
                return error.ToJsonString();
            }

            string error1;

            switch (commandName)
            {
                // Over JSON, Acquire always enables both cameras and leaves the illumination
                // overrides null, so the exposure settings decide which illuminations are on.
                case "Acquire":
                    {
                        CommandAcquire commandObject;
                        error1 = Json.TryLoadFromJsonString(command, out commandObject);
                        if (error1 != null)
                        {
                            var error = new ResponseGeneric("Json representation of 'Acquire' command is not valid. " + error1);
                            return error.ToJsonString();
                        }

                        var result = this.Acquire(commandObject.IlluminationSettings, commandObject.ExposureSettings, true, true);
                        return new ResponseGeneric(result).ToJsonString();
                    }

                case "LaserAblateUV":
                    {
                        CommandLaserAblateUV commandObject;
                        error1 = Json.TryLoadFromJsonString(command, out commandObject);
                        if (error1 != null)
                        {
                            var error = new ResponseGeneric("Json representation of 'LaserAblateUV' command is not valid. " + error1);
                            return error.ToJsonString();
                        }

                        var result = LaserAblateUV(commandObject.PulseCount);
                        return new ResponseGeneric(result).ToJsonString();
                    }

                // Names not handled here go to the base class, which handles the commands shared
                // by all devices.
                default:
                    return base.ExecuteJsonCommand(command);
            }
        }

        /// <summary>
        /// Connects device to other devices. Other devices are only available when this function is called.
        /// </summary>
        /// <param name="devices"></param>
        public override void ConnectDependentDevices(List<IDevice> devices)
        {
            // First() throws when no device has the configured name. A null configured name leaves
            // the module unset.
            this.illuminationModuleDevice1 = deviceSettings.Illumin1DeviceName == null ? null : devices.Where(d => d.Name == deviceSettings.Illumin1DeviceName).First() as DeviceIlluminationModule.Devices.IlluminationModuleDevice;
            this.illuminationModuleDevice2 = deviceSettings.Illumin2DeviceName == null ? null : devices.Where(d => d.Name == deviceSettings.Illumin2DeviceName).First() as DeviceIlluminationModule.Devices.IlluminationModuleDevice;

            // Matching is by exact type, and only the first match is kept.
            var photomanipulationDevices = devices.Where(d => ((object)d).GetType() == typeof(PhotomanipulationDevice));
            if (photomanipulationDevices.Count() > 0)
            {
                this.photomanipulationDevice = photomanipulationDevices.First() as PhotomanipulationDevice;
            }

            // Both modules receive the same four scanner factors. The null-conditional call skips
            // any module that is not connected.
            illuminationModuleDevice1?.SetScannerFactor(deviceSettings.Scanner1Factor,
                                                       deviceSettings.Scanner2Factor,
                                                       deviceSettings.Scanner3Factor,
                                                       deviceSettings.Scanner4Factor);

            illuminationModuleDevice2?.SetScannerFactor(deviceSettings.Scanner1Factor,
                                                       deviceSettings.Scanner2Factor,
                                                       deviceSettings.Scanner3Factor,
                                                       deviceSettings.Scanner4Factor);

            photomanipulationDevice?.SetScannerFactor(deviceSettings.PhotomanScannerFactor);

            // The base implementation runs last, after this device's own links are set.
            base.ConnectDependentDevices(devices);
        }

        /// <summary>
        /// Writes "&lt;Name&gt;_IlluminationSettings.json" and "&lt;Name&gt;_ExposureSettings.json"
        /// into the given directory, and returns null.
        /// </summary>
        public string SaveUserSettings(string directory)
        {
            this.IlluminationSettings.SaveItemsToJsonFile(Path.Combine(directory, Name + "_IlluminationSettings.json"));
            this.ExposureSettings.SaveItemsToJsonFile(Path.Combine(directory, Name + "_ExposureSettings.json"));
            return null;
        }

        /// <summary>
        /// Reads the same two file names that SaveUserSettings writes, so a save followed by a load
        /// into the same directory round-trips the collections. It returns null.
        /// </summary>
        public string LoadUserSettings(string directory)
        {
            this.IlluminationSettings.LoadItemsFromJsonFile(Path.Combine(directory, Name + "_IlluminationSettings.json"));
            this.ExposureSettings.LoadItemsFromJsonFile(Path.Combine(directory, Name + "_ExposureSettings.json"));
            return null;
        }

        /// <summary>
        /// Runs the acquisition through InvokeDeviceCommand under the command name "Acquire". A
        /// null illumination override means the flag is taken from the exposure settings; true or
        /// false replaces that flag.
        /// </summary>
        public DeviceResult Acquire(string illuminationSettings, string exposureSettings, bool camera1, bool camera2, bool? illumination1 = null, bool? illumination2 = null)
        {
            Func<DeviceResult> function = () =>
            {
                return DeviceAcquire(illuminationSettings, exposureSettings, camera1, camera2, illumination1, illumination2);
            };

            return InvokeDeviceCommand(function, "Acquire");
        }

        /// <summary>
        /// Identical to Acquire, but queued through BeginInvokeDeviceCommand under the same command
        /// name.
        /// </summary>
        public DeviceResult BeginAcquire(string illuminationSettings, string exposureSettings, bool camera1, bool camera2, bool? illumination1 = null, bool? illumination2 = null)
        {
            Func<DeviceResult> function = () =>
            {
                return DeviceAcquire(illuminationSettings, exposureSettings, camera1, camera2, illumination1, illumination2);
            };

            return BeginInvokeDeviceCommand(function, "Acquire");
        }

        /// <summary>
        /// Both settings names are resolved first. A missing name returns an error result before
        /// any command reaches the driver.
        /// </summary>
        private DeviceResult DeviceAcquire(string illuminationSettings, string exposureSettings, bool camera1, bool camera2, bool? illumination1 = null, bool? illumination2 = null)
        {
            // Resetting here makes TimerElapsed at the end cover the whole command, including the
            // ILM_2 readout step.
            TimerReset();

            var parametersIllumin = this.IlluminationSettings.GetItem(illuminationSettings);
            if (parametersIllumin == null) return new DeviceResult("Illumination settings '" + illuminationSettings + "' does not exit.");

            var parametersExpos = this.ExposureSettings.GetItem(exposureSettings);
            if (parametersExpos == null) return new DeviceResult("Exposure settings '" + exposureSettings + "' does not exit.");

            AcquisitionCommand commandAcquire;

            // Only the exact value "ILM_1" takes this branch; the constructor guarantees that any
            // other value is "ILM_2".
            if (deviceSettings.MicroscopeModel == "ILM_1")
            {
                AcquisitionParameters parameters = new AcquisitionParameters();

                parameters.ExposureTime = parametersExpos.ExposureTime;
                parameters.ScanNumber = parametersExpos.Scans;
                parameters.ScanRange = parametersExpos.Range;

                parameters.Camera1Enabled = camera1;
                parameters.Camera2Enabled = camera2;

                // The camera readout time serves as both the delay before and the delay after the
                // scan.
                parameters.DelayBefore = deviceSettings.CameraReadoutTime;
                parameters.DelayAfter = deviceSettings.CameraReadoutTime;

                // For example, illumination1 = false disables illumination 1 even when the
                // exposure settings enable it.
                if (illumination1 == null)
                {
                    parameters.Illumin1Enable = parametersExpos.Illumination1;
                }
                else
                {
                    parameters.Illumin1Enable = (bool)illumination1;
                }

                if (illumination2 == null)
                {
                    parameters.Illumin2Enable = parametersExpos.Illumination2;
                }
                else
                {
                    parameters.Illumin2Enable = (bool)illumination2;
                }

                if (illuminationModuleDevice1 != null)
                {
                    // The exposure offset is added to the module's current X translation. For
                    // example, Offset1 = 2.0 with a translation of 0.5 gives 2.5.
                    parameters.Illumin1Offset = parametersExpos.Offset1 + illuminationModuleDevice1.CurrentTranslationX;
                    parameters.Illumin1Rotation = illuminationModuleDevice1.CurrentRotationX;
                    parameters.Illumin1Scanner1Offset = illuminationModuleDevice1.CurrentScanner1Offset;
                    parameters.Illumin1Scanner2Offset = illuminationModuleDevice1.CurrentScanner2Offset;
                }
                else
                {
                    // With no module, the offset comes from the exposure settings alone, and the
                    // rotation and scanner offsets are zero.
                    parameters.Illumin1Offset = parametersExpos.Offset1;
                    parameters.Illumin1Rotation = 0;
                    parameters.Illumin1Scanner1Offset = 0;
                    parameters.Illumin1Scanner2Offset = 0;
                }

                if (illuminationModuleDevice2 != null)
                {
                    parameters.Illumin2Offset = parametersExpos.Offset2 + illuminationModuleDevice2.CurrentTranslationX;
                    parameters.Illumin2Rotation = illuminationModuleDevice2.CurrentRotationX;
                    parameters.Illumin2Scanner1Offset = illuminationModuleDevice2.CurrentScanner1Offset;
                    parameters.Illumin2Scanner2Offset = illuminationModuleDevice2.CurrentScanner2Offset;
                }
                else
                {
                    parameters.Illumin2Offset = parametersExpos.Offset2;
                    parameters.Illumin2Rotation = 0;
                    parameters.Illumin2Scanner1Offset = 0;
                    parameters.Illumin2Scanner2Offset = 0;
                }

                // The intensities are copied into a new dictionary, so changes to the parameters
                // do not reach the stored illumination settings.
                parameters.IlluminIntensities = new Dictionary<string, double>(parametersIllumin.IlluminIntensities);
                commandAcquire = parameters.CalculateAcquisitionCommand(this.acquisitionControllerDriver, this.deviceSettings);
            }
            else
            {
                // The ILM_2 path reads X and Z translation and rotation, plus four scanner
                // offsets, from both modules. It does not use the exposure Offset1 and Offset2
                // values.
                AcquisitionParametersILM2 parameters = new AcquisitionParametersILM2();

                parameters.ScanRange = parametersExpos.Range;
                parameters.ExposureTime = parametersExpos.ExposureTime;

                parameters.Camera1Enabled = camera1;
                parameters.Camera2Enabled = camera2;

                parameters.IlluminIntensities = new Dictionary<string, double>(parametersIllumin.IlluminIntensities);
                
                if (illumination1 == null)
                {
                    parameters.Illumin1Enable = parametersExpos.Illumination1;
                }
                else
                {
                    parameters.Illumin1Enable = (bool)illumination1;
                }

                parameters.Illumin1TranslationX = illuminationModuleDevice1.CurrentTranslationX;
                parameters.Illumin1RotationX = illuminationModuleDevice1.CurrentRotationX;
                parameters.Illumin1TranslationZ = illuminationModuleDevice1.CurrentTranslationZ;
                parameters.Illumin1RotationZ = illuminationModuleDevice1.CurrentRotationZ;
                parameters.Illumin1Scanner1Offset = illuminationModuleDevice1.CurrentScanner1Offset;
                parameters.Illumin1Scanner2Offset = illuminationModuleDevice1.CurrentScanner2Offset;
                parameters.Illumin1Scanner3Offset = illuminationModuleDevice1.CurrentScanner3Offset;
                parameters.Illumin1Scanner4Offset = illuminationModuleDevice1.CurrentScanner4Offset;

                if (illumination2 == null)
                {
                    parameters.Illumin2Enable = parametersExpos.Illumination2;
                }
                else
                {
                    parameters.Illumin2Enable = (bool)illumination2;
                }

                parameters.Illumin2TranslationX = illuminationModuleDevice2.CurrentTranslationX;
                parameters.Illumin2RotationX = illuminationModuleDevice2.CurrentRotationX;
                parameters.Illumin2TranslationZ = illuminationModuleDevice2.CurrentTranslationZ;
                parameters.Illumin2RotationZ = illuminationModuleDevice2.CurrentRotationZ;
                parameters.Illumin2Scanner1Offset = illuminationModuleDevice2.CurrentScanner1Offset;
                parameters.Illumin2Scanner2Offset = illuminationModuleDevice2.CurrentScanner2Offset;
                parameters.Illumin2Scanner3Offset = illuminationModuleDevice2.CurrentScanner3Offset;
                parameters.Illumin2Scanner4Offset = illuminationModuleDevice2.CurrentScanner4Offset;

                // The readout command is sent first. Its driver result is not kept: the returned
                // outcome comes only from the acquisition command sent after it.
                var commandReadout = parameters.CalculateReadoutCommand(this.acquisitionControllerDriver, this.deviceSettings);
                acquisitionControllerDriver.Acquire(commandReadout);

                commandAcquire = parameters.CalculateAcquisitionCommand(this.acquisitionControllerDriver, this.deviceSettings);
            }

            // A failed result carries no elapsed time; only a successful one includes
            // TimerElapsed.
            var acqusitionResult = acquisitionControllerDriver.Acquire(commandAcquire);
            if (acqusitionResult.CommandError != null)
            {
                return new DeviceResult(acqusitionResult);
            }

            return new DeviceResult(acqusitionResult, TimerElapsed());
        }

        /// <summary>
        /// Runs a UV laser ablation of the given pulse count through InvokeDeviceCommand under the
        /// command name "LaserAblateUV".
        /// </summary>
        public DeviceResult LaserAblateUV(int pulseCount)
        {
            Func<DeviceResult> function = () =>
            {
                return DeviceLaserAblateUV(pulseCount);
            };

            return InvokeDeviceCommand(function, "LaserAblateUV");
        }

        /// <summary>
        /// Identical to LaserAblateUV, but queued through BeginInvokeDeviceCommand.
        /// </summary>
        public DeviceResult BeginLaserAblateUV(int pulseCount)
        {
            Func<DeviceResult> function = () =>
            {
                return DeviceLaserAblateUV(pulseCount);
            };

            return BeginInvokeDeviceCommand(function, "LaserAblateUV");
        }

        private DeviceResult DeviceLaserAblateUV(int pulseCount)
        {
            TimerReset();

            // An ILM_1-style parameter object is used on both microscope models. Here it serves
            // only to compute the ablation command from the device settings and the pulse count.
            AcquisitionParameters parameters = new AcquisitionParameters();

            var commandLaserAblation = parameters.CalculateLaserAblationUVCommand(this.acquisitionControllerDriver, this.deviceSettings, pulseCount);

            var acqusitionResult = acquisitionControllerDriver.Acquire(commandLaserAblation);
            if (acqusitionResult.CommandError != null)
            {
                return new DeviceResult(acqusitionResult);
            }

            return new DeviceResult(acqusitionResult, TimerElapsed());
        }

        /// <summary>
        /// Runs a photomanipulation through InvokeDeviceCommand under the command name
        /// "Photomanipulate". BeginPhotomanip is its queued counterpart.
        /// </summary>
        public DeviceResult Photomanipulate(string illuminationSettings, PhotomanRegionSettingsModel regionSettings, bool illuminationInternal, double illuminationIntensityExternal)
        {
            Func<DeviceResult> function = () =>
            {
                return DevicePhotomanipulate(illuminationSettings, regionSettings, illuminationInternal, illuminationIntensityExternal);
            };

            return InvokeDeviceCommand(function, "Photomanipulate");
        }

        public DeviceResult BeginPhotomanip(string illuminationSettings, PhotomanRegionSettingsModel regionSettings, bool illuminationInternal, double illuminationIntensityExternal)
        {
            Func<DeviceResult> function = () =>
            {
                return DevicePhotomanipulate(illuminationSettings, regionSettings, illuminationInternal, illuminationIntensityExternal);
            };

            return BeginInvokeDeviceCommand(function, "Photomanipulate");
        }

        /// <summary>
        /// With internal illumination, the intensities come from the named illumination settings.
        /// With external illumination, the name is ignored and the single external intensity is
        /// used.
        /// </summary>
        private DeviceResult DevicePhotomanipulate(string illuminationSettings, PhotomanRegionSettingsModel regionSettings, bool illuminationInternal, double illuminationIntensityExternal)
        {
            TimerReset();

            IlluminationSettings parametersIllumin = null;
            if (illuminationInternal)
            {
                // A null or empty name is rejected only for internal illumination.
                if (illuminationSettings == null || illuminationSettings == "")
                {
                    return new DeviceResult("Illumination settings is not selected.");
                }

                parametersIllumin = this.IlluminationSettings.GetItem(illuminationSettings);
                if (parametersIllumin == null)
                {
                    return new DeviceResult("Illumination settings '" + illuminationSettings + "' does not exit.");
                }
            }

            AcquisitionParametersILM2 parameters = new AcquisitionParametersILM2();

            parameters.PhotomanInternal = illuminationInternal;
            if (illuminationInternal)
            {
                parameters.PhotomanIntensities = new Dictionary<string, double>(parametersIllumin.IlluminIntensities);
            }
            else
            {
                parameters.PhotomanIntensityExternal = illuminationIntensityExternal;
            }

            // All region values, including the repetition count, are read between Lock and Unlock,
            // so the command uses one consistent set of them.
            regionSettings.Lock();
            parameters.PhotomanExposureTime = regionSettings.ExposureTime;
            parameters.PhotomanRegionType = regionSettings.Type;
            parameters.PhotomanWidth = regionSettings.Width;
            parameters.PhotomanHeight = regionSettings.Height;
            parameters.PhotomanRotation = regionSettings.Rotation;
            int repetitions = regionSettings.Repetitions;
            regionSettings.Unlock();

            // The base offsets and the X and Y adjustments all come from the internal or external
            // set on the photomanipulation device, chosen together.
            var offsetsBase = illuminationInternal ? photomanipulationDevice.OffsetsBaseInternal : photomanipulationDevice.OffsetsBaseExternal;

            double scanner1OffsetAdjust = illuminationInternal ? photomanipulationDevice.OffsetInternalX : photomanipulationDevice.OffsetExternalX;
            double scanner2OffsetAdjust = illuminationInternal ? photomanipulationDevice.OffsetInternalY : photomanipulationDevice.OffsetExternalY;

            // The axes cross over: scanner 1 uses the Y adjustment and scanner 2 uses the negated
            // X adjustment, both scaled by PhotomanScannerFactor. For example, with zero base
            // offsets, Y = 2, X = 3 and a factor of 0.1, scanner 1 gets 0.2 and scanner 2 gets
            // -0.3.
            parameters.PhotomanScanner1Offset = offsetsBase.Scanner1Offset + scanner2OffsetAdjust * deviceSettings.PhotomanScannerFactor;
            parameters.PhotomanScanner2Offset = offsetsBase.Scanner2Offset - scanner1OffsetAdjust * deviceSettings.PhotomanScannerFactor;
            parameters.PhotomanScanner3Offset = offsetsBase.Scanner3Offset;
            parameters.PhotomanScanner4Offset = offsetsBase.Scanner4Offset;

            // The region program is computed and repeated only when the start command succeeds.
            var commandStart = parameters.CalculatePhotomanStartCommand(this.acquisitionControllerDriver, this.deviceSettings);
            var acqusitionResult = acquisitionControllerDriver.Acquire(commandStart);
            if (acqusitionResult.CommandError == null)
            {
                var commandPhotoman = parameters.CalculatePhotomanipulateCommand(this.acquisitionControllerDriver, this.deviceSettings);
                // With zero repetitions the region program is never sent, and the result of the
                // start program is reported. The first failing repetition ends the loop.
                for (int i = 0; i < repetitions && acqusitionResult.CommandError == null; i++)
                {
                    acqusitionResult = acquisitionControllerDriver.Acquire(commandPhotoman);
                }
            }

            // The stop command is sent in every case, including after a failed start or a failed
            // repetition.
            var commandStop = parameters.CalculatePhotomanStopCommand(this.acquisitionControllerDriver, this.deviceSettings);
            var commandResult = acquisitionControllerDriver.Acquire(commandStop);

            // An error from the start command or a repetition takes precedence. A stop error is
            // returned only when everything before it succeeded.
            if (acqusitionResult.CommandError != null)
            {
                return new DeviceResult(acqusitionResult);
            }

            if (commandResult.CommandError != null)
            {
                return new DeviceResult(commandResult);
            }

            return new DeviceResult(acqusitionResult, TimerElapsed());
        }


        //Interface IDevice
        DeviceState IDevice.DeviceState { get { return base.DeviceState; } }
        /// <summary>
        /// These explicit IDevice members forward to the DeviceBase implementations.
        /// </summary>
        CommandState IDevice.CommandState { get { return base.CommandState; } }
        string IDevice.Name { get { return base.Name; } }
        void IDevice.StartDeviceThread() => base.StartDeviceThread();
        DeviceResult IDevice.Connect() => base.Connect();
        DeviceResult IDevice.Disconnect() => base.Disconnect();
        DeviceResult IDevice.Ping() => base.Ping();

    }
}
