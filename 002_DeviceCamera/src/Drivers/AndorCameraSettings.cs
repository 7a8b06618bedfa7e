/*
 * Driver settings read from JSON: the buffer length and the sensor width and height are required;
 * Temperature is optional, and Cooling defaults to true.
 */
using Newtonsoft.Json;
using System;

namespace DeviceCamera.Drivers
{
    class AndorCameraSettings
    {
        [JsonRequired]
        public Int32 BufferLength { get; set; }
        [JsonRequired]
        public Int32 SensorWidth { get; set; }
        [JsonRequired]
        public Int32 SensorHeight { get; set; }

        public String Temperature { get; set; }
        public Boolean Cooling { get; set; } = true;
    }
}
