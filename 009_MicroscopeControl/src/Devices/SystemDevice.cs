/*
 * Answers commands addressed to the "System" component: the command name is read from the JSON
 * text and selects a reply, and each reply is returned as a JSON string. The device list given to
 * the constructor is held by reference and read on every call, so GetDeviceList and GetDeviceType
 * see that list as it stands at call time.
 */
using System;
using System.Collections.Generic;
using MicroscopeCommon.Commands;
using Newtonsoft.Json.Linq;
using MicroscopeControl.Commands;
using MicroscopeCommon;
using MicroscopeCommon.Utilities;
using MicroscopeControl.Settings;

namespace MicroscopeControl.Devices
{
    public class SystemDevice
    {
        private List<DeviceComponents> loadedDevicesList;

        public SystemDevice(List<DeviceComponents> loadedDevicesList)
        {
            this.loadedDevicesList = loadedDevicesList;
        }

        public string ExecuteJsonCommand(string command)
        {
            //identity command type
            string commandName = CommandGeneric.GetCommandName(command);
            // A missing or unreadable name ends here, before any command-specific parsing.
            if (commandName == null)
                return new ResponseGeneric("Json representation of command is not valid, field 'CommandName' not found.").ToJsonString();
                
            
            string errorString;
            switch (commandName)
            {
                case "Ping":
                    // Ping carries no data; null is passed where the other branches pass an error
                    // message.
                    return new ResponseGeneric((string)null).ToJsonString();
                    

                case "GetDeviceList":
                    var nameList = new List<string>();
                    var typeList = new List<string>();
                    // Both lists are filled in the same order, so index i of each describes the
                    // same device.
                    foreach (var s in this.loadedDevicesList)
                    {
                        nameList.Add(s.Name);
                        typeList.Add(s.Type);
                    }
                    return new ResponseGetDeviceList(nameList, typeList).ToJsonString();


                case "GetDeviceType":

                    CommandGetDeviceType getDeviceTypeCommand;
                    errorString = Json.TryLoadFromJsonString<CommandGetDeviceType>(command, out getDeviceTypeCommand);
                    if (errorString != null)
                        return new ResponseGetDeviceType(null, "Json representation of 'GetDeviceType' command is not valid. " + errorString).ToJsonString();
                        
                    // Find returns the first device whose name matches exactly, or null when none
                    // matches.
                    var device = this.loadedDevicesList.Find(deviceComponent => deviceComponent.Name == getDeviceTypeCommand.QueryDeviceName);
                    if (device == null)
                        return new ResponseGetDeviceType(null, "Device with name '" + getDeviceTypeCommand.QueryDeviceName + "' does not exist in the system.").ToJsonString();

                    return new ResponseGetDeviceType(device.Type, null).ToJsonString();
                // Any other name yields an error response rather than an exception.
                default:
                    return new ResponseGeneric("Command '" + commandName + "' does not exist device.").ToJsonString();
            }
        }
    }
}
