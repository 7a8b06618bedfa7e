using System.Collections.Generic;
using Newtonsoft.Json;

namespace MicroscopeControl.Loader
{
    /// <summary>
    /// Loaded from a resource built into the assembly; every dictionary must be present in the
    /// JSON.
    /// </summary>
    public class DeviceList
    {
        /// <summary>
        /// Dictionary containing all possible device drivers for the specific type of the device.
        /// Key is a unique device driver name, Value is the assembly-qualified class name that Type.GetType resolves
        /// </summary>
        [JsonRequired] public Dictionary<string, string> Drivers;


        /// <summary>
        /// Dictionary containing all available device components.
        /// Key is a unique device name, Value is the assembly-qualified class name that Type.GetType resolves
        /// </summary>
        [JsonRequired] public Dictionary<string, string> Devices;


        /// <summary>
        /// Dictionary containing all available device view models.
        /// Key is a unique device name, Value is the assembly-qualified class name that Type.GetType resolves
        /// </summary>
        [JsonRequired] public Dictionary<string, string> ViewModels;


        /// <summary>
        /// Dictionary containing all available device views (UserControls).
        /// Key is a unique device name, Value is the assembly-qualified class name that Type.GetType resolves
        /// </summary>
        [JsonRequired] public Dictionary<string, string> Panels;


        /// <summary>
        /// Dictionary containing all available device windows.
        /// Key is a unique device name, Value is the assembly-qualified class name that Type.GetType resolves
        /// </summary>
        [JsonRequired] public Dictionary<string, string> Windows;
    }
}
