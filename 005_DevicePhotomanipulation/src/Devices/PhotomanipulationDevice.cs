/*
 * A photomanipulation device that loads its settings from "<name>_Device.json" and fails to
 * construct if that file is invalid. It exposes internal and external offset sets stored inside
 * those settings, answers the OffsetsBaseGet and OffsetsBaseSet JSON commands, and passes every
 * other command to the base device. Once ConnectDependentDevices finds a StageXYZDevice, the
 * position-coordinate collection follows that stage's position list by name, both through
 * collection-change events and through SynchronizePositions. Region and coordinate collections are
 * saved to and loaded from per-user JSON files named after the device.
 */
using DevicePhotomanipulation.Commands;
using DevicePhotomanipulation.Mvvm;
using DeviceStageXYZ.Devices;
using MicroscopeCommon.Commands;
using MicroscopeCommon.Devices;
using MicroscopeCommon.Mvvm;
using MicroscopeCommon.Utilities;
using MicroscopeInterfaces.Drivers;
using MicroscopeInterfaces.Devices;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;

namespace DevicePhotomanipulation.Devices
{
    public class PhotomanipulationDevice : DeviceBase, IDevice
    {
        /// <summary>
        /// Set by ConnectDependentDevices. It stays null when no stage is among the dependents, and
        /// SynchronizePositions then does nothing.
        /// </summary>
        StageXYZDevice stageXYZDevice;

        /// <summary>
        /// These explicit IDevice members forward straight to the matching DeviceBase members.
        /// </summary>
        DeviceState IDevice.DeviceState => base.DeviceState;
        CommandState IDevice.CommandState => base.CommandState;
        string IDevice.Name => base.Name;
        void IDevice.StartDeviceThread() => base.StartDeviceThread();
        DeviceResult IDevice.Connect() => base.Connect();
        DeviceResult IDevice.Disconnect() => base.Disconnect();
        DeviceResult IDevice.Ping() => base.Ping();


        public PhotomanipulationDevice(string name, string microscopeFolder, string userFolder, IDeviceDriver deviceDriver) : base(name, deviceDriver)
        {
            // Load device settings
            string message = Json.TryLoadFromJsonFile(microscopeFolder, name + "_Device.json", out DeviceSettings deviceSettings);
            // A missing or invalid settings file stops construction, so a created device always
            // has non-null DeviceSettings.
            if (message != null)
                throw new Exception("Settings file " + name + "_Device.json is not valid. " + message);
            DeviceSettings = deviceSettings;
            // The label offsets are copied from the settings once, here. Nothing in this class
            // writes later changes back into DeviceSettings.
            OffsetInternalX = deviceSettings.InternalOffsetX;
            OffsetInternalY = deviceSettings.InternalOffsetY;
            OffsetExternalX = deviceSettings.ExternalOffsetX;
            OffsetExternalY = deviceSettings.ExternalOffsetY;

            // Create collections for GUI
            RegionSettings = new DeviceSettingsCollection<PhotomanRegionSettingsModel>("Region");

            // Starts empty. It is filled from the stage's positions after ConnectDependentDevices,
            // or from the user file by LoadUserSettings.
            PositionCoordinatesSettings = new DeviceSettingsCollection<PhotomanPositionSettingsModel>("Position");

        }

        public DeviceSettings DeviceSettings { get; private set; }
        
        // settings collections for GUI
        public DeviceSettingsCollection<PhotomanRegionSettingsModel> RegionSettings { get; }

        public DeviceSettingsCollection<PhotomanPositionSettingsModel> PositionCoordinatesSettings { get; }

        // Microscope offsets
        public OffsetsBase OffsetsBaseInternal
        {
            // These pass straight through to DeviceSettings, so OffsetsBaseSet replaces the object
            // held there. The change is kept in memory only and is not written to the settings
            // file.
            get => DeviceSettings.OffsetsBaseInternal;
            set => DeviceSettings.OffsetsBaseInternal = value;
        }

        public OffsetsBase OffsetsBaseExternal
        {
            get => DeviceSettings.OffsetsBaseExternal;
            set => DeviceSettings.OffsetsBaseExternal = value;
        }

        // Photomanipulation label offsets
        public double OffsetInternalX { get; set; }
        public double OffsetInternalY { get; set; }
        public double OffsetExternalX { get; set; }
        public double OffsetExternalY { get; set; }


        /// <summary>
        /// Stays null until SetScannerFactor is called.
        /// </summary>
        public double? ScannerFactor { get; private set; }

        public override string ExecuteJsonCommand(string command)
        {
            // The name is read first so the command can be dispatched. A null name means the JSON
            // could not be read, and an error response is returned.
            string commandName = CommandGeneric.GetCommandName(command);
            if (commandName == null)
                return new ResponseGeneric("JSON representation of command is not valid.").ToJsonString();

            switch (commandName)
            {
                case "OffsetsBaseGet":
                    {
                        // The full command is parsed into its typed form. If OffsetsInternal is
                        // missing from the JSON, it keeps its initializer value of true, so the
                        // internal offsets are returned.
                        string messageC = Json.TryLoadFromJsonString(command, out OffsetsBaseGetCommand commandC);
                        if (messageC != null)
                            return new ResponseGeneric("Json representation of 'OffsetsBaseGet' command is not valid. " + messageC).ToJsonString();
                        if (commandC.OffsetsInternal)
                            return new OffsetsBaseGetResponse(OffsetsBaseInternal).ToJsonString();
                        return new OffsetsBaseGetResponse(OffsetsBaseExternal).ToJsonString();
                    }
                case "OffsetsBaseSet":
                    {
                        // OffsetsBase is marked JsonRequired, so Newtonsoft rejects a Set command
                        // that lacks it. That keeps a null offset set from replacing the current
                        // one.
                        string messageC = Json.TryLoadFromJsonString(command, out OffsetsBaseSetCommand commandC);
                        if (messageC != null)
                            return new ResponseGeneric("Json representation of 'OffsetsBaseSet' command is not valid. " + messageC).ToJsonString();
                        if (commandC.OffsetsInternal)
                            OffsetsBaseInternal = commandC.OffsetsBase;
                        else
                            OffsetsBaseExternal = commandC.OffsetsBase;
                        // An empty response with no error message means success.
                        return new ResponseGeneric().ToJsonString();
                    }
            }

            // Any command name not handled above goes to the base device.
            return base.ExecuteJsonCommand(command);
        }

        public override void ConnectDependentDevices(List<IDevice> devices)
        {
            // Each iteration overwrites the field with the result of the cast. The loop therefore
            // ends holding the first StageXYZDevice found, or null if there is none, even if a
            // stage was connected earlier.
            foreach (IDevice device in devices)
            {
                stageXYZDevice = device as StageXYZDevice;
                if (stageXYZDevice != null)
                    break;
            }

            if (stageXYZDevice != null)
            {
                // Subscribing first and then synchronizing straight away means positions that
                // already exist on the stage are mirrored, as well as later changes.
                stageXYZDevice.PositionSettings.CollectionChanged += PositionSettings_CollectionChanged;
                SynchronizePositions();
            }

            base.ConnectDependentDevices(devices);
        }

        void PositionSettings_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Removals and additions are matched by name. Move reuses the stage's indices as they
            // are, which relies on SynchronizePositions having put both collections in the same
            // order. Reset triggers a full resync.
            if (e.Action == NotifyCollectionChangedAction.Remove)
                foreach (var item in e.OldItems.OfType<DeviceStageXYZ.Mvvm.PositionSettingsModel>())
                    PositionCoordinatesSettings.Remove(item.Name);
            if (e.Action == NotifyCollectionChangedAction.Add)
                foreach (var item in e.NewItems.OfType<DeviceStageXYZ.Mvvm.PositionSettingsModel>())
                    PositionCoordinatesSettings.Add(new PhotomanPositionSettingsModel(item.Name));
            if (e.Action == NotifyCollectionChangedAction.Move)
                PositionCoordinatesSettings.Move(e.OldStartingIndex, e.NewStartingIndex);
            if (e.Action == NotifyCollectionChangedAction.Reset)
                SynchronizePositions();
        }

        public void SynchronizePositions()
        {
            if (stageXYZDevice != null)
            {
                // Collects the stage's position names in stage order, for removal, addition and
                // ordering below.
                var names = new List<string>();
                foreach (var item in stageXYZDevice.PositionSettings)
                {
                    names.Add(item.Name);
                    // synchronize names changes
                    if (item.PreviousName != null)
                    {
                        // A non-null PreviousName marks a rename. Any entry already under the new
                        // name is dropped first, so the old entry can be renamed without a clash
                        // and keeps its data. For example, when "A" becomes "B", the existing "B"
                        // is removed and "A" is renamed to "B". The early return means each call
                        // handles one rename and skips the rest of the sync.
                        PositionCoordinatesSettings.Remove(item.Name);
                        PositionCoordinatesSettings.Rename(item.PreviousName, item.Name);
                        return; // return after rename, renaming has to be done one by one
                    }
                }
                // Entries are gathered into a separate list first, because removing from the
                // collection while enumerating it would invalidate the enumerator.
                var removePositionNames = new List<PhotomanPositionSettingsModel>();
                foreach (var item in PositionCoordinatesSettings)
                    if (!names.Contains(item.Name))
                        removePositionNames.Add(item);
                foreach (var item in removePositionNames)
                    PositionCoordinatesSettings.Remove(item);
                // Any stage position with no entry gets a new default model under its name.
                foreach (var name in names)
                    if (!PositionCoordinatesSettings.ContainsName(name))
                        PositionCoordinatesSettings.Add(new PhotomanPositionSettingsModel(name));
                // Reorders the entries to match the stage order, so later Move events line up by
                // index.
                PositionCoordinatesSettings.Order(names);
            }
        }

        public string SaveUserSettings(string directory)
        {
            // File names are built from the device Name, so each device instance uses its own pair
            // of files. Both methods always return null.
            RegionSettings.SaveItemsToJsonFile(Path.Combine(directory, Name + "_RegionSettings.json"));
            PositionCoordinatesSettings.SaveItemsToJsonFile(Path.Combine(directory, Name + "_CoordinatesSettings.json"));
            return null;
        }

        public string LoadUserSettings(string directory)
        {
            RegionSettings.LoadItemsFromJsonFile(Path.Combine(directory, Name + "_RegionSettings.json"));
            PositionCoordinatesSettings.LoadItemsFromJsonFile(Path.Combine(directory, Name + "_CoordinatesSettings.json"));
            return null;
        }

        public void SetScannerFactor(double photomanipulationScannerFactor)
        {
            // The value is only stored here and exposed through ScannerFactor.
            ScannerFactor = photomanipulationScannerFactor;
        }
    }
}
