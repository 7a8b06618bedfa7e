/*
 * Command carrying a list of OffsetsBase entries. Deserialization fails if the JSON omits that
 * list or sets it to null.
 */
using Newtonsoft.Json;
using MicroscopeCommon.Commands;
using DeviceIlluminationModule.Devices;
using System.Collections.Generic;

namespace DeviceIlluminationModule.Commands
{
    public class OffsetsBaseSetCommand : CommandGeneric
    {
        [JsonRequired]
        public List<OffsetsBase> OffsetsBase { get; set; }
    }
}
