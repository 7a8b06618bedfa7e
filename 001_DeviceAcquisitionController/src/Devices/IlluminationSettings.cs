/*
 * Named settings model holding an intensity for each illumination name; the constructor starts the
 * map empty, and Json.NET requires it in input.
 */
using MicroscopeCommon.Mvvm;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace DeviceAcquisitionController.Devices
{
    public class IlluminationSettings : DeviceSettingsModel
    {
        public IlluminationSettings(string name) : base(name)
        {
            IlluminIntensities = new Dictionary<string, double>();
        }
        [JsonRequired]
        public Dictionary<string, double> IlluminIntensities { get; set; }
    }
}
