/*
 * Command carrying only the required name of the position alignment settings to read.
 */
using MicroscopeCommon.Commands;
using Newtonsoft.Json;

namespace DeviceIlluminationModule.Commands
{
    public class PositionAlignmentGetCommand : CommandGeneric
    {
        [JsonRequired]
        public string Name { get; set; }
    }
}
