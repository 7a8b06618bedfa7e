/*
 * Holds the full scheduler configuration that is read from and written to JSON: timing,
 * repetitions, experiment name, per-device settings, acquisition settings, photomanipulation
 * settings and channel presets. It derives from ObjectLock; Clone and the copy methods take the
 * lock of each model they touch while they read or write. CopyFrom updates the existing list
 * entries in place instead of replacing the lists, so objects holding references into this model
 * see the new values.
 */
using MicroscopeCommon;
using MicroscopeCommon.Utilities;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace SchedulerBasic.Mvvm
{
    public class SchedulerModel : ObjectLock
    {
        #region Constructors
        /// <summary>
        /// Used by the JSON reader and by Clone. It starts with an interval of 1 min 0 s, one
        /// repetition and empty lists, which Clone then fills.
        /// </summary>
        [JsonConstructor]
        public SchedulerModel()
        {
            this.TimeIntervalMin = 1;
            this.TimeIntervalSec = 0;
            this.Repetitions = 1;
            this.ExperimentName = "Experiment";
            this.DeviceSettings = new List<DeviceSettingsModel>();
            this.Settings = new List<SettingsModel>();
            this.Photomanipulation = new PhotomanipulationSettingsModel();
            this.ChannelPresets = new List<ChannelModel>();
        }

        /// <summary>
        /// labels is read at the same index as deviceNames, so it needs at least as many entries or
        /// the loop throws. Settings starts empty.
        /// </summary>
        public SchedulerModel(List<string> deviceNames, List<string> labels)
        {
            this.TimeIntervalMin = 1;
            this.TimeIntervalSec = 0;
            this.Repetitions = 1;
            this.ExperimentName = "Experiment";

            this.DeviceSettings = new List<DeviceSettingsModel>();
            for (int i = 0; i < deviceNames.Count; i++)
            { this.DeviceSettings.Add(new DeviceSettingsModel(deviceNames[i], labels[i])); }

            this.Settings = new List<SettingsModel>();
            this.Photomanipulation = new PhotomanipulationSettingsModel();

            this.ChannelPresets = new List<ChannelModel>();
        }

        #endregion

        #region Settings

        /// <summary>
        /// Newtonsoft rejects JSON that lacks any property marked JsonRequired, so a loaded file
        /// must contain all of them.
        /// </summary>
        [JsonRequired]
        public int TimeIntervalMin { get; set; }

        [JsonRequired]
        public double TimeIntervalSec { get; set; }

        [JsonRequired]
        public int Repetitions { get; set; }

        [JsonRequired]
        public string ExperimentName { get; set; }

        public List<DeviceSettingsModel> DeviceSettings { get; set; }

        [JsonRequired]
        public List<SettingsModel> Settings { get; set; }

        /// <summary>
        /// Not written to JSON. It refers to one entry of Settings, so a copy of the model must
        /// point it at its own entry, as Clone does.
        /// </summary>
        [JsonIgnore]
        public SettingsModel SelectedSettings { get; set; }

        public PhotomanipulationSettingsModel Photomanipulation { get; set; }

        [JsonRequired]
        public List<ChannelModel> ChannelPresets { get; set; }

        #endregion

        #region Public methods

        /// <summary>
        /// Clone model
        /// </summary>
        public SchedulerModel Clone()
        {
            // Only this model is locked. Each list entry is added as its own Clone(), not as the
            // original object.
            Lock();
            SchedulerModel clone = new SchedulerModel();
            clone.TimeIntervalSec = this.TimeIntervalSec;
            clone.TimeIntervalMin = this.TimeIntervalMin;
            clone.Repetitions = this.Repetitions;
            clone.ExperimentName = this.ExperimentName;

            foreach (DeviceSettingsModel deviceSettingsModel in DeviceSettings)
            { clone.DeviceSettings.Add(deviceSettingsModel.Clone()); }

            foreach (SettingsModel settingsModel in Settings)
            { clone.Settings.Add(settingsModel.Clone()); }

            // The clone selects its own copy of the selected settings.
            int selected = Settings.IndexOf(SelectedSettings);
            // IndexOf gives -1 when nothing is selected or the selection is not in Settings; the
            // clone then has no selection. Otherwise, e.g., index 2 selects the clone's third
            // entry.
            clone.SelectedSettings = selected < 0 ? null : clone.Settings[selected];
            clone.Photomanipulation = this.Photomanipulation.Clone();
            Unlock();
            return clone;
        }

        /// <summary>
        /// Copy from supplied model
        /// </summary>
        public void CopyFrom(SchedulerModel schedulerModel)
        {
            // Locks this model and then the source. Copies run one at a time, so two threads
            // copying in opposite directions can not each hold one lock and wait for the other.
            System.Threading.Monitor.Enter(copyLock);
            Lock();
            schedulerModel.Lock();

            //Copy global settings                 
            this.TimeIntervalMin = schedulerModel.TimeIntervalMin;
            this.TimeIntervalSec = schedulerModel.TimeIntervalSec;

            this.Repetitions = schedulerModel.Repetitions;
            this.ExperimentName = schedulerModel.ExperimentName;

            //Copy device settings
            foreach (DeviceSettingsModel deviceSettingsModel in DeviceSettings)
            {
                // Device settings are matched by Name. A local device missing from the source is
                // reset, and source devices with no local match are ignored, so the list keeps its
                // own entries.
                var schedulerModelSettings = schedulerModel.DeviceSettings.Find(item => item.Name == deviceSettingsModel.Name);
                if (schedulerModelSettings != null)
                { deviceSettingsModel.CopyFrom(schedulerModelSettings); }
                else
                { deviceSettingsModel.Reset(); }
            }

            //Copy channel settings
            for (int i = 0; i < Settings.Count; i++)
            {
                // Settings are matched by position. Local entries beyond the source's count are
                // reset with their 1-based number, e.g. with 2 source entries the fourth local
                // entry gets Reset(4). Extra source entries are dropped.
                if(schedulerModel.Settings.Count > i)
                { Settings[i].CopyFrom(schedulerModel.Settings[i]); }
                else
                { Settings[i].Reset(i + 1); }
            }

            //Copy Photomanipualation settings
            Photomanipulation.CopyFrom(schedulerModel.Photomanipulation);

            // Unlock
            schedulerModel.Unlock();
            Unlock();
            System.Threading.Monitor.Exit(copyLock);
        }

        /// <summary>
        /// Copy only channel presets from supplied model
        /// </summary>
        public void CopyChannelPresetsFrom(SchedulerModel schedulerModel)
        {
            // Takes the same static copy lock as CopyFrom, then replaces every preset with a clone
            // of the source's presets.
            System.Threading.Monitor.Enter(copyLock);
            Lock();
            schedulerModel.Lock();

            ChannelPresets.Clear();
            foreach (ChannelModel cm in schedulerModel.ChannelPresets)
            {
                ChannelPresets.Add(cm.Clone());
            }

            schedulerModel.Unlock();
            Unlock();
            System.Threading.Monitor.Exit(copyLock);
        }

        /// <summary>
        /// Held while one model is copied into another.
        /// </summary>
        private static readonly object copyLock = new object();
        #endregion
    }
}
