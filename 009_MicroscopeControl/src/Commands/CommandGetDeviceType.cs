using MicroscopeCommon.Commands;
using Newtonsoft.Json;

namespace MicroscopeControl.Commands
{
    /// <summary>
    /// Requests type of one of the Microscope's devices.
    /// </summary>
    public class CommandGetDeviceType : CommandGeneric
    {
        /// <summary>
        /// Name of an device in the <see cref="IDevicesCollection{T}"/> collection.
        /// </summary>
        [JsonRequired]
        public string QueryDeviceName { get; set; }
    }
}
