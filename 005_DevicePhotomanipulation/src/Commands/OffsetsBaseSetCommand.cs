/*
 * Carries a required set of offsets to store. OffsetsInternal defaults to true and decides whether
 * the device replaces its internal or external offsets.
 */
using MicroscopeCommon.Commands;
using DevicePhotomanipulation.Devices;
using Newtonsoft.Json;

namespace DevicePhotomanipulation.Commands
{
    public class OffsetsBaseSetCommand : CommandGeneric
    {
        [JsonRequired]
        public OffsetsBase OffsetsBase { get; set; }
        public bool OffsetsInternal = true;
    }
}
