/*
 * Describes one named region shape: type, size, rotation, exposure time and repetition count. Only
 * Type is required in JSON and is written as its enum name; other absent properties keep their
 * initialisers, e.g. Width 10, ExposureTime 20, Repetitions 1, Height and Rotation 0.
 */
using Newtonsoft.Json;
using MicroscopeCommon.Mvvm;
using Newtonsoft.Json.Converters;

namespace DevicePhotomanipulation.Mvvm
{
    public class PhotomanRegionSettingsModel : DeviceSettingsModel
    {
        // Properties.

        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(StringEnumConverter))]
        public PhotomanRegionType Type { get; set; }

        public double Width { get; set; } = 10;
        
        public double Height { get; set; }
        
        public double Rotation { get; set; }
        
        public int ExposureTime { get; set; } = 20;
        
        public int Repetitions { get; set; } = 1;

        // Constructor.

        public PhotomanRegionSettingsModel(string name) : base(name)
        {
            // Initialize properties.
            Type = PhotomanRegionType.Line;
        }
   }
}
