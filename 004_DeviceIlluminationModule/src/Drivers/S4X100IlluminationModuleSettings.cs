/*
 * Driver configuration in which every property is required. It holds the branch count, connection
 * data (IPAddress, Port, Controller), a flag array for reversing reference direction and integer
 * offset lists for axes 0, 1 and 2.
 */
using System.IO.Ports;
using MicroscopeInterfaces.Drivers;
using MicroscopeCommon.Utilities;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace DeviceIlluminationModule.Drivers
{
    internal class S4X100IlluminationModuleSettings
    {
        [JsonRequired]
        public int BranchCount { get; set; }
        [JsonRequired]
        public string IPAddress { get; set; }
        [JsonRequired]
        public int Port { get; set; }
        [JsonRequired]
        public string Controller { get; set; }
        [JsonRequired]
        public bool[] ReverseRefDirection { get; set; }
        [JsonRequired]
        public List<int> Axis0Offsets { get; set; }
        [JsonRequired]
        public List<int> Axis1Offsets { get; set; }
        [JsonRequired]
        public List<int> Axis2Offsets { get; set; }
    }
}
