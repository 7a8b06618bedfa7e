/*
 * Simulator configuration: branch count and per-call delay in milliseconds, both required.
 */
using Newtonsoft.Json;

namespace DeviceIlluminationModule.Drivers
{
    internal class SoftwareIlluminationModuleSettings
    {
        [JsonRequired]
        public int BranchCount { get; set; }
        [JsonRequired]
        public int Delay { get; set; }
    }
}
