/*
 * Holds the photomanipulation device's calibration data: an internal and an external set of four
 * scanner base offsets, each required in JSON, plus plain X/Y offset fields. The view model's
 * base-offset calculation adds to the first two scanner offsets of both sets and serialises the
 * two sets for the clipboard.
 */
using System.Windows;
using Newtonsoft.Json;
using MicroscopeCommon.Utilities;
using MicroscopeCommon.Mvvm;
using MicroscopeInterfaces.Devices;
using DevicePhotomanipulation.Mvvm;
using DeviceStageXYZ.Devices;

namespace DevicePhotomanipulation.Devices
{
    public class DeviceSettings
    {
        // Properties.

        [JsonProperty(Required = Required.Always)]
        public OffsetsBase OffsetsBaseInternal { get; set; } = new OffsetsBase();

        [JsonProperty(Required = Required.Always)]
        public OffsetsBase OffsetsBaseExternal { get; set; } = new OffsetsBase();

        public double InternalOffsetX;
        public double InternalOffsetY;

        public double ExternalOffsetX;
        public double ExternalOffsetY;

        public DeviceSettings()
        {

        }
    }

    public class OffsetsBase
    {
        /// <summary>
        /// All four scanner values are required, so a JSON object missing any one of them fails to
        /// deserialise.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public double Scanner1Offset { get; set; }

        [JsonProperty(Required = Required.Always)]
        public double Scanner2Offset { get; set; }

        [JsonProperty(Required = Required.Always)]
        public double Scanner3Offset { get; set; }

        [JsonProperty(Required = Required.Always)]
        public double Scanner4Offset { get; set; }

    }
}
