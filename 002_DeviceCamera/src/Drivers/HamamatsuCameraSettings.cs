/*
 * Holds camera driver settings read with Newtonsoft.Json. Deserialization fails unless
 * BufferLength, SensorWidth and SensorHeight are present, while the view names, flip flags and
 * Temperature are optional. Cooling stays true when the JSON omits it.
 */
using DeviceCamera.ImageData;
using System.Windows;
using Newtonsoft.Json;

namespace DeviceCamera.Drivers
{
    class HamamatsuCameraSettings
    {
        /// <summary>
        /// Must be present, and null when only the view 2 camera is in use.
        /// </summary>
        [JsonProperty(Required = Required.AllowNull)]
        public string View1Camera1 { get; set; }
        public bool View1Camera1FlipVertically { get; set; }
        public string View2Camera1 { get; set; }
        public bool View2Camera1FlipVertically { get; set; }
        [JsonRequired]
        public int BufferLength { get; set; }
        [JsonRequired]
        public int SensorWidth { get; set; }
        [JsonRequired]
        public int SensorHeight { get; set; }
        public string Temperature { get; set; }
        public bool Cooling { get; set; } = true;
    }
}
