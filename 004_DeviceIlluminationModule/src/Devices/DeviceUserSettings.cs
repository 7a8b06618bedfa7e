using Newtonsoft.Json;

namespace DeviceIlluminationModule.Devices
{
    /// <summary>
    /// Read at user-settings load; the named preset is applied right away.
    /// </summary>
    public class DeviceUserSettings
    {
        [JsonProperty(Required = Required.AllowNull)]
        public string IlluminationSettings { get; set; } // name of settings (or null)
    }
}
