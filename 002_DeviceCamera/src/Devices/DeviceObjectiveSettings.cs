/*
 * Holds the objective name, magnification, numerical aperture and AOI offsets, which are read from
 * and written back to JSON.
 */
using Newtonsoft.Json;

namespace DeviceCamera.Devices
{ 
    public class DeviceObjectiveSettings
    {
        [JsonRequired]
        public string Objective;

        public int OffsetX;
        public int OffsetY;

        [JsonRequired]
        public double Magnification;

        [JsonRequired]
        public double NumericalAperture;
    }
}
