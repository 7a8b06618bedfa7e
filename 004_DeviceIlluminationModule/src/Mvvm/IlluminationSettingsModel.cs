/*
 * Stored form of one lightsheet setting: the branch it uses and five offset values. Every property
 * is JsonRequired, so Newtonsoft.Json rejects an entry that omits any of them.
 */
using MicroscopeCommon.Mvvm;
using Newtonsoft.Json;

namespace DeviceIlluminationModule.Mvvm
{
    public class IlluminationSettingsModel : DeviceSettingsModel
    {
        public IlluminationSettingsModel(string name) : base(name)
        {
            // New settings start on branch 1 with all offsets at zero.
            Branch = 1;
            TranslationY = 0;
            TranslationZ = 0;
            RotationZ = 0;
        }

        [JsonRequired]
        public int Branch { get; set; }
        [JsonRequired]
        public double TranslationX { get; set; }
        [JsonRequired]
        public double RotationX { get; set; }
        [JsonRequired]
        public double TranslationY { get; set; }
        [JsonRequired]
        public double TranslationZ { get; set; }
        [JsonRequired]
        public double RotationZ { get; set; }
    }
}
