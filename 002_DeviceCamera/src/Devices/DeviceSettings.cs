/*
 * Fixed per-device settings loaded at construction; BufferLength, Channels and MagFactors must be
 * present, and the other fields fall back to the defaults shown.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace DeviceCamera.Devices
{
    // Read only settings.
    //
    public class DeviceSettings
    {
        [JsonRequired]
        public int BufferLength;
        [JsonRequired]
        public int Channels;
        public int Views = 1;
        public int Cameras = 1;
        [JsonRequired]
        public List<double> MagFactors;
        public List<List<string>> Overlays = new List<List<string>>();

        public bool JetrawEnable;
        public string JetrawLiceseKey;
        public string JetrawDevice;
    }
}
