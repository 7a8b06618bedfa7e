using System;
using MicroscopeCommon.Commands;
using Newtonsoft.Json;

namespace MicroscopeControl.Commands
{
    //Sealed as we call this response constructor in Microscope command handling.
    public sealed class ResponseGetDeviceType : ResponseGeneric
    {
        public ResponseGetDeviceType(string deviceType, string error = null) : base(error)
        {
            // Every response must carry either a device type or an error message; both being null
            // is rejected here.
            if(deviceType == null && error == null) { throw new ArgumentNullException(nameof(error), "Error can not be null if deviceType is null."); }
            DeviceType = deviceType;
        }

        /// <summary>
        /// Type of the requested device. Null if the command had an error.
        /// </summary>
        public string DeviceType { get; }
    }
}
