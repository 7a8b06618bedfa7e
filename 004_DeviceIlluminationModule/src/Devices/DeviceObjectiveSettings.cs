/*
 * Objective mounting corrections in µm and degrees. They are added to preset values before driving
 * the module and subtracted when the current values are reported.
 */
using Newtonsoft.Json;

namespace DeviceIlluminationModule.Devices
{
    public class DeviceObjectiveSettings
    {
        [JsonRequired]
        public double TranslationX { get; set; } // [um]
        [JsonRequired]
        public double RotationX { get; set; } // [deg]
        [JsonRequired]
        public double TranslationZ { get; set; } // [um]
        [JsonRequired]
        public double RotationZ { get; set; } // [deg]
    }
}
