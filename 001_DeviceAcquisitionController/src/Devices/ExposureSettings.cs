/*
 * Named settings model for one exposure, with constructor defaults: exposure time 10, one scan,
 * range 100, both illuminations on, offsets 3 and -3, and MLS off.
 */
using MicroscopeCommon.Mvvm;
using Newtonsoft.Json;

namespace DeviceAcquisitionController.Devices
{
    public class ExposureSettings : DeviceSettingsModel
    {
        public ExposureSettings(string name) : base(name)
        {
            ExposureTime = 10;
            Scans = 1;
            Range = 100;
            Illumination1 = true;
            Illumination2 = true;
            Offset1 = 3;
            Offset2 = -3;
            MLS = false;
        }

        /// <summary>
        /// Each property is JsonRequired, so JSON lacking one fails to deserialize even though the
        /// constructor sets a default.
        /// </summary>
        [JsonRequired]
        public int ExposureTime { get; set; }

        [JsonRequired]
        public int Scans { get; set; }

        [JsonRequired]
        public int Range { get; set; }

        [JsonRequired]
        public bool Illumination1 { get; set; }

        [JsonRequired]
        public bool Illumination2 { get; set; }

        [JsonRequired]
        public int Offset1 { get; set; }

        [JsonRequired]
        public int Offset2 { get; set; }

        [JsonRequired]
        public bool MLS { get; set; }
    }
}
