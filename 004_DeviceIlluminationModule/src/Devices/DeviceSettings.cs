/*
 * Device configuration read from "<name>_Device.json": the stage device name, set-mode options, a
 * validation bypass and scanner offsets per branch. Scanner offsets come either as index lists,
 * where entry i belongs to branch i+1, or as OffsetsBase entries, which override the lists when a
 * branch has one.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using MicroscopeInterfaces.Devices;
using System.ComponentModel;
using Newtonsoft.Json.Converters;

namespace DeviceIlluminationModule.Devices
{
    public class DeviceSettings
    {
        public List<double> Scanner1Offsets { get; set; } = new List<double>();
        public List<double> Scanner2Offsets { get; set; } = new List<double>();
        public List<OffsetsBase> OffsetsBase { get; set; } = new List<OffsetsBase>();

        [JsonRequired]
        public string StageXYZDeviceName;
        [JsonRequired]
        public bool ShowTranslationY; // if true, translation in Y direction of current settings is shown

        [JsonRequired]
        [JsonConverter(typeof(StringEnumConverter))]
        public SetMode SetMode { get; set; }

        public string SetLabel { get; set; }

        public string SetLinkedDevice { get; set; }

        [DefaultValue(false)]
        public bool BypassIlluminationValidation { get; set; }

        /// <summary>
        /// Returns null when valid and an error message otherwise; every SetMode other than None
        /// needs a SetLabel.
        /// </summary>
        public string ValidateSettings()
        {
            if (SetMode != SetMode.None && SetLabel == null)
                return "SetLabel must be provided unless SetMode is set to None.";
            return null;
        }
    }
}
