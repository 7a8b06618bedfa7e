using System.Collections.Generic;
using MicroscopeCommon.Commands;
using MicroscopeInterfaces;

namespace MicroscopeControl.Commands
{
    internal class ResponseGetDeviceList : ResponseGeneric
    {
        /// <summary>
        /// A successful response passes a null error to the base; the two lists are kept as given,
        /// so index i of each describes the same device.
        /// </summary>
        public ResponseGetDeviceList(List<string> deviceNames, List<string> deviceTypes) : base((string)null)
        {
            DeviceNames = deviceNames;
            DeviceTypes = deviceTypes;
        }
        public ResponseGetDeviceList(string errorMessage) : base(errorMessage)
        {
            // On error both lists are null rather than empty, so callers must check the error
            // before reading them.
            DeviceNames = null;
            DeviceTypes= null;
        }

        /// <summary>
        /// Collection of device names corresponding with each of the devices in <seealso cref="IDevicesCollection{T}"/>.
        /// </summary>
        public List<string> DeviceNames { get; }

        /// <summary>
        /// Collection of device types corresponding with each of the devices in <seealso cref="IDevicesCollection{T}"/>.
        /// </summary>
        public List<string> DeviceTypes { get; }
    }
}
