/*
 * Drives an illumination module through its driver using named presets. The constructor loads
 * device, objective and per-branch offset settings. DeviceSet resolves a preset, optionally takes
 * Z from a position alignment, adds the objective corrections, calls the driver and records the
 * current values and scanner offsets. ExecuteJsonCommand exposes presets, alignments and base
 * offsets as JSON commands. Position alignments mirror the position list of an XYZ stage device
 * that ConnectDependentDevices finds by name, and that stage's collection changes keep both lists
 * in step.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using MicroscopeCommon.Commands;
using MicroscopeCommon.Devices;
using MicroscopeCommon.Mvvm;
using MicroscopeCommon.Utilities;
using MicroscopeInterfaces.Devices;
using DeviceIlluminationModule.Commands;
using DeviceIlluminationModule.Mvvm;
using DeviceIlluminationModule.Drivers;
using MicroscopeInterfaces.Drivers;
using Newtonsoft.Json;
using DeviceStageXYZ.Devices;
using DeviceStageXYZ.Mvvm;

namespace DeviceIlluminationModule.Devices
{
    /// <summary>
    /// The IDevice members at the end forward explicitly to DeviceBase.
    /// </summary>
    public class IlluminationModuleDevice : DeviceBase, IDevice, ISettableDevice
    {
        /// <summary>
        /// Any invalid settings file throws, so the device is never built half-configured. Files
        /// are read from microscopeFolder with the device name as prefix, so a device "IM" reads
        /// "IM_Device.json" and "IM_Objective.json".
        /// </summary>
        public IlluminationModuleDevice(string name, string microscopeFolder, string userFolder, IIlluminationModuleDriver deviceDriver) : base(name, deviceDriver)
        {
            string error = Json.TryLoadFromJsonFile(microscopeFolder, name + "_Device.json", out DeviceSettings deviceSettings);
            if (error != null)
                throw new Exception("Settings file " + name + "_Device.json is not valid. " + error);
            DeviceSettings = deviceSettings;
            // ValidateSettings returns null when valid, otherwise the message, which is fetched a
            // second time for the exception text.
            if (DeviceSettings.ValidateSettings() != null)
                throw new Exception("Settings file " + name + "_Device.json is not valid. " + DeviceSettings.ValidateSettings());

            error = Json.TryLoadFromJsonFile(microscopeFolder, name + "_Objective.json", out deviceObjectiveSettings);
            if (error != null)
                throw new Exception("Objective settings file of illumination module is not valid. " + error);

            // Branch numbers must be unique; a second entry for the same branch aborts
            // construction rather than overwriting the first.
            offsetsBase = new Dictionary<int, OffsetsBase>();
            foreach (var offset in DeviceSettings.OffsetsBase)
            {
                if (offsetsBase.ContainsKey(offset.Branch))
                    throw new Exception("Settings file of illumination module is not valid. Base offset for branch " + offset.Branch + " defined more than once.");
                offsetsBase.Add(offset.Branch, offset);
            }

            // Both collections start empty and are filled by LoadUserSettings and by stage
            // synchronization.
            IlluminationSettings = new DeviceSettingsCollection<IlluminationSettingsModel>("Illumination");
            PositionAlignmentSettings = new DeviceSettingsCollection<PositionAlignmentSettingsModel>("Position");

            this.illuminationModuleDriver = deviceDriver;
        }

        public DeviceSettings DeviceSettings { get; private set; }

        private IIlluminationModuleDriver illuminationModuleDriver;
        /// <summary>
        /// Added to preset values when driving and subtracted again by CurrentIlluminationGet.
        /// </summary>
        DeviceObjectiveSettings deviceObjectiveSettings;

        /// <summary>
        /// Base offsets keyed by Branch; the OffsetsBaseSet command replaces the whole map.
        /// </summary>
        Dictionary<int, OffsetsBase> offsetsBase;

        /// <summary>
        /// Stays null until ConnectDependentDevices finds a StageXYZDevice with the configured
        /// name; synchronization does nothing while it is null.
        /// </summary>
        StageXYZDevice stageXYZDevice;

        ////////////// settings

        public DeviceSettingsCollection<IlluminationSettingsModel> IlluminationSettings { get; }

        public DeviceSettingsCollection<PositionAlignmentSettingsModel> PositionAlignmentSettings { get; }

        public string CurrentSettings { get; private set; }
        public string CurrentPosition { get; private set; }

        public int CurrentBranch { get; private set; }

        /// <summary>
        /// These hold the values sent to the driver, that is preset values plus objective
        /// corrections; CurrentTranslationY gets no correction.
        /// </summary>
        public double CurrentTranslationX { get; private set; }
        public double CurrentRotationX { get; private set; }
        public double CurrentTranslationY { get; private set; }
        public double CurrentTranslationZ { get; private set; }
        /// <summary>
        /// Z before the objective correction: the preset or alignment Z plus any SetOffset offset.
        /// </summary>
        public double CurrentTranslationZUser { get; private set; }
        public double CurrentRotationZ { get; private set; }

        /// <summary>
        /// Set by DeviceSet from the preset's branch; zero when neither a list entry nor a base
        /// offset exists for that branch.
        /// </summary>
        public double CurrentScanner1Offset { get; private set; }
        public double CurrentScanner2Offset { get; private set; }
        public double CurrentScanner3Offset { get; private set; }
        public double CurrentScanner4Offset { get; private set; }

        /// <summary>
        /// Null until SetScannerFactor is first called.
        /// </summary>
        public double? Scanner1Factor { get; private set; }
        public double? Scanner2Factor { get; private set; }
        public double? Scanner3Factor { get; private set; }
        public double? Scanner4Factor { get; private set; }

        public ObservableCollection<string> Settings => IlluminationSettings.NamesCollection;
        public SetMode SetMode => DeviceSettings.SetMode;

        public string SetLabel => DeviceSettings.SetLabel;
        public string SetLinkedDevice => DeviceSettings.SetLinkedDevice;

        public bool BypassIlluminationValidation => DeviceSettings.BypassIlluminationValidation;

        /// <summary>
        /// Dispatches on the command name. Each case parses the full JSON into its command type and
        /// answers in JSON, and errors are returned inside a ResponseGeneric rather than thrown.
        /// Unknown names go to DeviceBase.
        /// </summary>
        public override string ExecuteJsonCommand(string command)
        {
            string commandName = CommandGeneric.GetCommandName(command);

            if (commandName == null)
                return new ResponseGeneric("JSON representation of command is not valid.").ToJsonString();

            switch (commandName)
            {
                case "OffsetsBaseGet":
                    {
                        // Returns a new list of the current entries rather than the map itself.
                        return new OffsetsBaseGetResponse(new List<OffsetsBase>(offsetsBase.Values)).ToJsonString();
                    }

                case "OffsetsBaseSet":
                    {
                        string error = Json.TryLoadFromJsonString(command, out OffsetsBaseSetCommand c);
                        if (error != null)
                            return new ResponseGeneric("Json representation of 'OffsetsBaseSet' command is not valid. " + error).ToJsonString();
                        // The replacement map is built separately, so a duplicate branch leaves
                        // the previous map in place. Only the in-memory map changes, not
                        // DeviceSettings.OffsetsBase.
                        var dict = new Dictionary<int, OffsetsBase>();
                        foreach (var offset in c.OffsetsBase)
                        {
                            if (dict.ContainsKey(offset.Branch))
                                return new ResponseGeneric("Base offset for branch " + offset.Branch + " defined more than once.").ToJsonString();
                            dict.Add(offset.Branch, offset);
                        }
                        offsetsBase = dict;

                        return new ResponseGeneric().ToJsonString();
                    }

                case "IlluminationGet":
                    {
                        string error = Json.TryLoadFromJsonString(command, out IlluminationGetCommand c);
                        if (error != null)
                            return new ResponseGeneric("Json representation of 'GetIlluminationSettings' command is not valid. " + error).ToJsonString();

                        // GetItem returns null for an unknown name, which is reported as an error
                        // instead of an empty response.
                        var settings = IlluminationSettings.GetItem(c.Name);
                        if (settings == null)
                            return new ResponseGeneric("Illumination setting '" + c.Name + "' does not exist.").ToJsonString();

                        return new IlluminationGetResponse(settings).ToJsonString();
                    }

                case "IlluminationSet":
                    {
                        string error = Json.TryLoadFromJsonString(command, out IlluminationSetCommand c);
                        if (error != null)
                            return new ResponseGeneric("Json representation of 'SetIllumination' command is not valid. " + error).ToJsonString();

                        var settings = IlluminationSettings.GetItem(c.Name);
                        if (settings == null)
                            return new ResponseGeneric("Illumination setting '" + c.Name + "' does not exist.").ToJsonString();

                        // Writes the command's values into the stored preset. Hardware is driven
                        // only when SetDevice is true, and the Set result then becomes the
                        // response.
                        c.SetIllumination(settings);

                        if (!c.SetDevice)
                            return new ResponseGeneric().ToJsonString();

                        return new ResponseGeneric(Set(c.Name)).ToJsonString();
                    }

                case "CurrentIlluminationGet":
                    {
                        // Subtracts the objective corrections so the values read in preset terms
                        // again, while Y is reported as sent. Example: a sent Z of 13.5 with
                        // objective Z 2.5 is reported as 11.
                        return new IlluminationGetResponse(CurrentSettings, CurrentTranslationX - deviceObjectiveSettings.TranslationX, CurrentRotationX - deviceObjectiveSettings.RotationX,
                            CurrentTranslationY, CurrentTranslationZ -deviceObjectiveSettings.TranslationZ, CurrentRotationZ - deviceObjectiveSettings.RotationZ).ToJsonString();
                    }

                case "PositionAlignmentGet":
                    {
                        string error = Json.TryLoadFromJsonString(command, out PositionAlignmentGetCommand c);
                        if (error != null)
                            return new ResponseGeneric("Json representation of 'GetPositionAlignment' command is not valid. " + error).ToJsonString();

                        var settings = PositionAlignmentSettings.GetItem(c.Name);
                        if (settings == null)
                            return new ResponseGeneric("Position alignmetn setting '" + c.Name + "' does not exist.").ToJsonString();

                        return new PositionAlignmentGetResponse(settings).ToJsonString();
                    }

                case "PositionAlignmentSet":
                    {
                        string error = Json.TryLoadFromJsonString(command, out PositionAlignmentSetCommand c);
                        if (error != null)
                            return new ResponseGeneric("Json representation of 'SetPositionAlignment' command is not valid. " + error).ToJsonString();

                        var settings = PositionAlignmentSettings.GetItem(c.Name);
                        if (settings == null)
                            return new ResponseGeneric("Position alignmetn setting '" + c.Name + "' does not exist.").ToJsonString();

                        // Only the stored alignment changes; it takes effect on the next Set that
                        // names this position.
                        c.SetPositionAlignment(settings);

                        return new ResponseGeneric().ToJsonString();
                    }

                default:
                    return base.ExecuteJsonCommand(command);
            }
        }


        /// <summary>
        /// Writes both collections to directory under file names prefixed with the device name;
        /// every path returns null.
        /// </summary>
        public string SaveUserSettings(string directory)
        {
            IlluminationSettings.SaveItemsToJsonFile(Path.Combine(directory, Name + "_IlluminationSettings.json"));
            PositionAlignmentSettings.SaveItemsToJsonFile(Path.Combine(directory, Name + "_PositionAlignmentSettings.json"));

            return null;
        }

        /// <summary>
        /// Presets and alignments are loaded first, so the preset named in
        /// "&lt;Name&gt;_DeviceSettings.json" can be found and applied through Set. Returns an
        /// error message or null.
        /// </summary>
        public string LoadUserSettings(string directory)
        {
            IlluminationSettings.LoadItemsFromJsonFile(Path.Combine(directory, Name + "_IlluminationSettings.json"));
            PositionAlignmentSettings.LoadItemsFromJsonFile(Path.Combine(directory, Name + "_PositionAlignmentSettings.json"));

            string error = Json.TryLoadFromJsonFile(Path.Combine(directory, Name + "_DeviceSettings.json"), out DeviceUserSettings deviceUserSettings);
            if (error != null)
                return "Could not read user settings file '" + Name + "_DeviceSettings.json'. " + error;

            // A null preset name leaves the module as it is.
            if (deviceUserSettings.IlluminationSettings == null)
                return null;

            // Goes through the normal Set command path, so loading user settings actually drives
            // the module.
            var e = Set(deviceUserSettings.IlluminationSettings);
            if (e.CommandError != null)
                return "Could not set illumination device to settings '" + deviceUserSettings.IlluminationSettings + "'. " + e.CommandError;

            return null;
        }

        /// <summary>
        /// If several devices share the name, the last one wins. A matching device of another type
        /// leaves stageXYZDevice null, and nothing is subscribed.
        /// </summary>
        public override void ConnectDependentDevices(List<IDevice> devices)
        {
            foreach (var device in devices.Where(d => { return d.Name == DeviceSettings.StageXYZDeviceName; }))
                stageXYZDevice = device as StageXYZDevice;

            if (stageXYZDevice != null)
            {
                stageXYZDevice.PositionSettings.CollectionChanged += PositionSettings_CollectionChanged;
                // The initial sync aligns the alignment list with the stage positions present at
                // connect time.
                SynchronizePositions();
            }

            base.ConnectDependentDevices(devices);
        }

        /// <summary>
        /// Mirrors stage position edits into the alignment list. Removed names are removed, added
        /// positions get a new alignment entry, moves reuse the same indices and a reset runs a
        /// full sync; other actions such as Replace are ignored.
        /// </summary>
        private void PositionSettings_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                var oldPositionSettingsList = e.OldItems.OfType<PositionSettingsModel>();
                foreach (PositionSettingsModel positionSettings in oldPositionSettingsList)
                    PositionAlignmentSettings.Remove(positionSettings.Name);
            }
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                var newPositionSettingsList = e.NewItems.OfType<PositionSettingsModel>();

                foreach (PositionSettingsModel positionSettings in newPositionSettingsList)
                    PositionAlignmentSettings.Add(new PositionAlignmentSettingsModel(positionSettings.Name));
            }
            if (e.Action == NotifyCollectionChangedAction.Move)
            {
                // This index-based move relies on both lists being in the same order, which
                // SynchronizePositions establishes through Order.
                PositionAlignmentSettings.Move(e.OldStartingIndex, e.NewStartingIndex);
            }
            if (e.Action == NotifyCollectionChangedAction.Reset)
                SynchronizePositions();
        }

        /// <summary>
        /// Matches alignments to the stage's position names. For the first position with a
        /// PreviousName it drops any entry already under the new name, renames the old entry and
        /// returns at once, skipping the rest. Otherwise it removes entries for missing positions,
        /// adds entries for new ones and orders the list like the stage's.
        /// </summary>
        public void SynchronizePositions()
        {
            if (stageXYZDevice != null)
            {
                var positionSettings = new List<string>();
                foreach (PositionSettingsModel positionSettingsModel in stageXYZDevice.PositionSettings)
                {
                    positionSettings.Add(positionSettingsModel.Name);
                    if (positionSettingsModel.PreviousName != null)
                    {
                        PositionAlignmentSettings.Remove(positionSettingsModel.Name);
                        PositionAlignmentSettings.Rename(positionSettingsModel.PreviousName, positionSettingsModel.Name);
                        return;
                    }
                }
                // Entries are collected first and removed afterwards, so the collection isn't
                // changed while it is being enumerated.
                var redundantPositionAlignmentSettingsList = new List<PositionAlignmentSettingsModel>();
                foreach (var positionAlignmentSettingsModel in PositionAlignmentSettings)
                    if (!positionSettings.Contains(positionAlignmentSettingsModel.Name))
                        redundantPositionAlignmentSettingsList.Add(positionAlignmentSettingsModel);
                foreach (var positionAlignmentSettings in redundantPositionAlignmentSettingsList)
                    PositionAlignmentSettings.Remove(positionAlignmentSettings);
                // Each stage position without an alignment gets a default entry before Order sorts
                // the alignments by the stage's name order.
                foreach (var p in positionSettings)
                    if (!PositionAlignmentSettings.ContainsName(p))
                        PositionAlignmentSettings.Add(new PositionAlignmentSettingsModel(p));
                PositionAlignmentSettings.Order(positionSettings);
            }
        }
        /// <summary>
        /// Returns an error string or null, and description is empty on error. Values keep at most
        /// one decimal, so 12.34 gives "12.3" and 5 gives "5". The Y part appears only when
        /// ShowTranslationY is set.
        /// </summary>
        public string GetSettingsDescription(string settings, out string description)
        {
            description = "";

            var s = IlluminationSettings.GetItem(settings);
            if (s == null)
                return "Illumination settings '" + settings + "' does not exit.";

            description = $"transl. X: {s.TranslationX:0.#}µm";
            description += $", rot. X: {s.RotationX:0.#}deg";
            if (DeviceSettings.ShowTranslationY)
                description += $", transl. Y: {s.TranslationY:0.#}µm";
            description += $", transl. Z: {s.TranslationZ:0.#}µm";
            description += $", rot. Z: {s.RotationZ:0.#}deg";

            return null;
        }

        public void SetScannerFactor(double scanner1Factor, double scanner2Factor, double scanner3Factor, double scanner4Factor)
        {
            Scanner1Factor = scanner1Factor;
            Scanner2Factor = scanner2Factor;
            Scanner3Factor = scanner3Factor;
            Scanner4Factor = scanner4Factor;
        }

        /// <summary>
        /// Clears the named preset and position so neither is reported as active after
        /// disconnecting; the Current* numbers keep their last values.
        /// </summary>
        protected override DeviceResult DeviceDisconnect()
        {
            CurrentSettings = null;
            CurrentPosition = null;

            return base.DeviceDisconnect();
        }

        /// <summary>
        /// Runs DeviceSet without a Z offset through DeviceBase's InvokeDeviceCommand under the
        /// name "Set"; BeginSet uses BeginInvokeDeviceCommand instead.
        /// </summary>
        public DeviceResult Set(string settings, string position = null)
        {
            return InvokeDeviceCommand(() => { return DeviceSet(settings, position, 0); }, "Set");
        }

        public DeviceResult BeginSet(string settings, string position = null)
        {
            return BeginInvokeDeviceCommand(() => { return DeviceSet(settings, position, 0); }, "Set");
        }

        /// <summary>
        /// Resolves the preset, takes Z from an enabled position alignment when one is named, adds
        /// offsetTranslationZ and the objective corrections, calls the driver and records the
        /// result. Example: preset Z 10, offset 1 and objective Z 2.5 give CurrentTranslationZUser
        /// 11, with 13.5 sent to the driver.
        /// </summary>
        private DeviceResult DeviceSet(string settings, string position, double offsetTranslationZ)
        {
            // Starts the timing that TimerElapsed reports in the successful result.
            TimerReset();

            var settingsObject = IlluminationSettings.GetItem(settings);
            if (settingsObject == null)
                return new DeviceResult("Settings '" + settings + "' does not exit.");
            int branch = settingsObject.Branch;
            double translX = settingsObject.TranslationX;
            double rotX = settingsObject.RotationX;
            double translY = settingsObject.TranslationY;
            // offsetTranslationZ is 0 when called from Set and BeginSet.
            double translZ = settingsObject.TranslationZ + offsetTranslationZ;
            double rotZ = settingsObject.RotationZ;

            string currentPosition = null;
            // An unknown or disabled position is ignored: the preset's Z stays, and
            // CurrentPosition ends up null.
            if (position != null)
            {
                var positionSettingsObject = PositionAlignmentSettings.GetItem(position);
                if (positionSettingsObject != null)
                    if (positionSettingsObject.Enable)
                        {
                            translZ = positionSettingsObject.TranslationZ + offsetTranslationZ;
                            currentPosition = position;
                        }
            }
            // Captured before the objective correction, so it is the Z the caller asked for.
            var currentTranslZUser = translZ;

            translX += deviceObjectiveSettings.TranslationX;
            rotX += deviceObjectiveSettings.RotationX;
            translZ += deviceObjectiveSettings.TranslationZ;
            rotZ += deviceObjectiveSettings.RotationZ;

            // The driver receives 0 for translation X and rotation X, while the corrected X values
            // are still stored as current.
            var r = illuminationModuleDriver.Set(branch, 0, 0, translY, translZ, rotZ);
            // Values are recorded even if the driver reports an error; only the preset and
            // position names are cleared below.
            CurrentBranch = branch;
            CurrentTranslationX = translX;
            CurrentRotationX = rotX;
            CurrentTranslationY = translY;
            CurrentTranslationZ = translZ;
            CurrentTranslationZUser = currentTranslZUser;
            CurrentRotationZ = rotZ;

            // Scanner offsets reset to zero first. Scanners 1 and 2 then take list entries at
            // index Branch - 1, so branch 2 uses index 1 and needs at least two entries. A base
            // offset for the branch overrides all four.
            CurrentScanner1Offset = 0;
            CurrentScanner2Offset = 0;
            CurrentScanner3Offset = 0;
            CurrentScanner4Offset = 0;
            if (DeviceSettings.Scanner1Offsets.Count > settingsObject.Branch - 1)
                CurrentScanner1Offset = DeviceSettings.Scanner1Offsets[settingsObject.Branch - 1];
            if (DeviceSettings.Scanner2Offsets.Count > settingsObject.Branch - 1)
                CurrentScanner2Offset = DeviceSettings.Scanner2Offsets[settingsObject.Branch - 1];
            if (offsetsBase.TryGetValue(settingsObject.Branch, out OffsetsBase selectedOffsetsBase))
            {
                CurrentScanner1Offset = selectedOffsetsBase.Scanner1Offset;
                CurrentScanner2Offset = selectedOffsetsBase.Scanner2Offset;
                CurrentScanner3Offset = selectedOffsetsBase.Scanner3Offset;
                CurrentScanner4Offset = selectedOffsetsBase.Scanner4Offset;
            }

            // On failure the preset and position names are cleared, so no preset is reported as
            // active.
            if (r.CommandError != null)
            {
                CurrentSettings = null;
                CurrentPosition = null;
                return new DeviceResult(r);
            }
            CurrentSettings = settings;
            CurrentPosition = currentPosition;
            return new DeviceResult(r, TimerElapsed());
        }

        /// <summary>
        /// Like Set, but with no position and with offsetTranslationZ added to the preset's Z; the
        /// command is named "SetOffset".
        /// </summary>
        public DeviceResult SetOffset(string settings, double offsetTranslationZ)
        {
            return InvokeDeviceCommand(() => { return DeviceSet(settings, null, offsetTranslationZ); }, "SetOffset");
        }

        public DeviceResult BeginSetOffset(string settings, double offsetTranslationZ)
        {
            return BeginInvokeDeviceCommand(() => { return DeviceSet(settings, null, offsetTranslationZ); }, "SetOffset");
        }

        /// <summary>
        /// Explicit IDevice members forward to DeviceBase.
        /// </summary>
        DeviceState IDevice.DeviceState => base.DeviceState;
        CommandState IDevice.CommandState => base.CommandState;
        string IDevice.Name => base.Name;
        void IDevice.StartDeviceThread() => base.StartDeviceThread();
        DeviceResult IDevice.Connect() => base.Connect();
        DeviceResult IDevice.Disconnect() => base.Disconnect();
        DeviceResult IDevice.Ping() => base.Ping();

    }
}
