using System.Collections.Generic;
using Newtonsoft.Json;

using MicroscopeCommon;
using MicroscopeCommon.Commands;

namespace MicroscopeControl.Commands
{
    #region Microscope specific device commands

    /// <summary>
    /// Request for the type of the device named in QueryDeviceName.
    /// </summary>
    public class CommandGetDeviceType : CommandGeneric
    {
        [JsonRequired] public string QueryDeviceName { get; set; }

    }

    #endregion

    #region Microscope specific responses

    /// <summary>
    /// The name and type lists are parallel: entry i of each describes the same device.
    /// </summary>
    public class ResponseGetDeviceList : ResponseGeneric
    {
        [JsonRequired] public List<string> DeviceNameList { get; set; }
        [JsonRequired] public List<string> DeviceTypeList { get; set; }

        public ResponseGetDeviceList(List<string> deviceNameList, List<string> deviceTypeList)
        {
            this.DeviceNameList = deviceNameList;
            this.DeviceTypeList = deviceTypeList;
        }

    }

    public class ResponseGetDeviceType : ResponseGeneric
    {
        [JsonRequired] public string QueryDeviceType { get; set; }

        /// <summary>
        /// On error queryDeviceType is null, and the error text goes to the base response.
        /// </summary>
        public ResponseGetDeviceType(string queryDeviceType, string error): base(error) 
        {
            this.QueryDeviceType = queryDeviceType;
        }
    }

    #endregion
}
