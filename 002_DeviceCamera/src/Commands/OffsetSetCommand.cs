/*
 * Command to set an X/Y offset; JsonRequired makes deserialisation fail if either value is
 * missing.
 */
using MicroscopeCommon.Commands;

using Newtonsoft.Json;


namespace DeviceCamera.Commands
{
    public class OffsetSetCommand : CommandGeneric
    {
        [JsonRequired]
        public int OffsetX { get; set; }

        [JsonRequired]
        public int OffsetY { get; set; }
    }
}
