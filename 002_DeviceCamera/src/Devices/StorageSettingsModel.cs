/*
 * A named storage preset that says where and how acquired images are saved and whether autosave
 * runs. The constructor fills in defaults for a new entry. When the preset is read from JSON,
 * every property except Project is required.
 */
using MicroscopeCommon.Mvvm;
using Newtonsoft.Json;
using System;
using System.ComponentModel;

namespace DeviceCamera.Devices
{
    public class StorageSettingsModel : DeviceSettingsModel
    {
        public StorageSettingsModel(String name) : base(name)
        {
            this.Path = @"C:\Temp";
            this.Directory = "[P]_[S]_[CH]";
            this.File = "[T]_[Z]";
            this.Format = "TIFF Image";
            this.Compression = "None";
            this.Project = false;
            this.Autosave = false;
        }

        [JsonRequired]
        public String Path { get; set; }
        [JsonRequired]
        public String Directory { get; set; }
        [JsonRequired]
        public String File { get; set; }
        [JsonRequired]
        public String Format { get; set; }
        [JsonRequired]
        public String Compression { get; set; }

        [DefaultValue(false)]
        public bool Project { get; set; }
        [JsonRequired]
        public bool Autosave { get; set; }
    }
}
