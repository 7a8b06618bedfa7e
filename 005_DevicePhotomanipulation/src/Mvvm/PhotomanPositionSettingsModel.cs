/*
 * Stores one named position preset: X, Y and Z offsets and a region name, all required in JSON.
 * The constructor starts every number at zero and the region as an empty string, which the editor
 * view model then shows as text.
 */
using Newtonsoft.Json;
using MicroscopeCommon.Mvvm;

namespace DevicePhotomanipulation.Mvvm
{
    public class PhotomanPositionSettingsModel : DeviceSettingsModel
    {
        // Properties.

        [JsonProperty(Required = Required.Always)]
        public double OffsetX { get; set; }

        [JsonProperty(Required = Required.Always)]
        public double OffsetY { get; set; }

        [JsonProperty(Required = Required.Always)]
        public double OffsetZ { get; set; }

        [JsonProperty(Required = Required.Always)]
        public string Region { get; set; }

        // Constructor.

        public PhotomanPositionSettingsModel(string name) : base(name)
        {
            // Initialize properties.

            OffsetX = 0.0;
            OffsetY = 0.0;
            OffsetZ = 0.0;
            Region = "";
        }
   }
}
