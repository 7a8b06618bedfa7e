/*
 * Command carrying only the required name of the illumination settings to read.
 */
using MicroscopeCommon.Commands;
using Newtonsoft.Json;

namespace DeviceIlluminationModule.Commands
{
    public class IlluminationGetCommand : CommandGeneric
    {
        [JsonRequired]
        public string Name { get; set; }
    }
}
