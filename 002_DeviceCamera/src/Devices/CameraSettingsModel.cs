/*
 * Camera settings with an area-of-interest width and height defaulting to 1000 and a magnification
 * factor defaulting to 1.0, each marked required for Json.NET deserialization.
 */
using MicroscopeCommon.Mvvm;
using Newtonsoft.Json;

namespace DeviceCamera.Devices
{
    public class CameraSettingsModel: DeviceSettingsModel
    {
        public CameraSettingsModel(string name) : base(name)
        {
            AOIWidth = 1000;
            AOIHeight = 1000;
            MagFactor = 1.0;
        }

        [JsonRequired]
        public int AOIWidth { get; set; }
        [JsonRequired]
        public int AOIHeight { get; set; }
        [JsonRequired]
        public double MagFactor { get; set; }
    }
}
