/*
 * A JSON request naming the position to read, where Name must be present.
 */
using Newtonsoft.Json;
using MicroscopeCommon.Commands;

namespace DeviceStageXYZ.Commands
{
    public class PositionGetCommand : CommandGeneric
    {
        [JsonRequired]
        public string Name { get; set; }
    }
}
