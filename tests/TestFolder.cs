using System;
using System.IO;
using MicroscopeInterfaces.Devices;
using Newtonsoft.Json.Linq;

namespace Tests
{
    public static class TestFolder
    {
        /// <summary>
        /// A new empty folder under the system's temporary folder for a test's settings files.
        /// </summary>
        public static string Create()
        {
            string dir = Path.Combine(Path.GetTempPath(), "MicroscopeTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Sends a JSON command, as the TCP server hands it on, and parses the answer.
        /// </summary>
        public static JObject Execute(IDevice device, string command)
        {
            return JObject.Parse(device.ExecuteJsonCommand("{\"ComponentName\":\"" + device.Name + "\"," + command.Substring(1)));
        }
    }
}
