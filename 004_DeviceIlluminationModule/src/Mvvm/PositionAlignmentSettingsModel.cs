/*
 * Stored form of one position alignment entry: a Z translation and an enable flag, both required
 * in JSON.
 */
using MicroscopeCommon.Mvvm;
using Newtonsoft.Json;

namespace DeviceIlluminationModule.Mvvm
{
    public class PositionAlignmentSettingsModel : DeviceSettingsModel
    {
        public PositionAlignmentSettingsModel(string name) : base(name)
        {
            TranslationZ = 0;
            Enable = false;
        }

        [JsonRequired]
        public double TranslationZ { get; set; }

        [JsonRequired]
        public bool Enable { get; set; }

        /// <summary>
        /// Derived from Enable, so it is not written to JSON.
        /// </summary>
        [JsonIgnore]
        public override bool ShowIcon => Enable;
    }
}
