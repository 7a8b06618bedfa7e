/*
 * Acquire command payload: two strings that Json.NET deserialization requires to be present.
 */
using Newtonsoft.Json;

namespace DeviceAcquisitionController.Commands
{
    public class CommandAcquire
    {
        [JsonRequired]
        public string IlluminationSettings { get; set; }

        [JsonRequired]
        public string ExposureSettings { get; set; }
    }
}
