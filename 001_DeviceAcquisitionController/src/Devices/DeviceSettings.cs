/*
 * Hardware map, deserialized with Json.NET, that AcquisitionParameters reads to build acquisition
 * programs. It says which digital and analog lines drive the cameras, scanners, lasers and frame
 * marker. It also holds the offsets and factors that turn user percentages into scanner levels.
 * Deserialization throws when a JsonRequired field is absent, while IlluminAOMaxVoltage falls back
 * to 5.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.ComponentModel;

namespace DeviceAcquisitionController.Devices
{
    /// <summary>
    /// Settings for acquisition.
    /// </summary>
    public class DeviceSettings
    {
        #region Essential settings

        /// <summary>
        /// Microscope that the plugin is loaded onto (e.g., Epic, ASLM).
        /// </summary>
        [JsonRequired]
        public string MicroscopeModel;

        /// <summary>
        /// Lasers names with int matching the DO Lasers. Used for Camera Trigger.
        /// </summary>
        [JsonRequired]
        public List<string> IlluminNames;

        /// <summary>
        /// Laser Labels.
        /// </summary>
        [JsonRequired]
        public Dictionary<string, string> IlluminLabels;

        /// <summary>
        /// Laser Channel Correspondancy
        /// </summary>
        [JsonRequired]
        public Dictionary<string, byte> IlluminAOChannels;

        /// <summary>
        /// Laser Power Max Voltage
        /// </summary>
        [DefaultValue(5)]
        [JsonPropertyAttribute(DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate)]
        public int IlluminAOMaxVoltage;

        /// <summary>
        /// Laser DO Channel Correspondancy
        /// </summary>
        [JsonRequired]
        public Dictionary<string, byte> IlluminDOChannels;
        #region Device Hardware
        /// <summary>
        /// When Camera1Enabled is set, this line is held at 1 for the delay and exposure spans,
        /// then at 0 for the final span.
        /// </summary>
        [JsonRequired]
        public byte Camera1DOChannel;

        [JsonRequired]
        public byte Camera2DOChannel;

        [JsonRequired]
        public int CameraReadoutTime;

        /// <summary>
        /// Marker line: high for all but the last 5 µs of each acquisition or ablation program,
        /// then low.
        /// </summary>
        [JsonRequired]
        public byte FrameDOChannel;

        public string Illumin1DeviceName;

        public string Illumin2DeviceName;

        /// <summary>
        /// When Illumin1Enable is set, this channel ramps from the low to the high level over the
        /// first half of the exposure and back over the second half.
        /// </summary>
        [JsonRequired]
        public byte Illumin1Scanner1AOChannel;

        [JsonRequired]
        public byte Illumin1Scanner2AOChannel;

        [JsonRequired]
        public byte Illumin2Scanner1AOChannel;

        [JsonRequired]
        public byte Illumin2Scanner2AOChannel;
        #endregion

        #region Illumination Configuration
        #region General Settings

        #region Illumin1 Scanner1
        [JsonRequired]
        public double Illumin1Scanner1Offset;

        /// <summary>
        /// Scales ScanRange into the ramp height and Illumin1Offset into a center shift. Example:
        /// ScanRange 100, factor 0.02 and Illumin1Offset 3 give height 2 and shift 0.06; with
        /// Scanner1Offset 0.1 and a rotation term of 0.2, the ramp runs from -0.64 to 1.36.
        /// </summary>
        [JsonRequired]
        public double Illumin1Scanner1Factor;

        /// <summary>
        /// Constant level this channel holds for the whole cycle when Illumin1Enable is false.
        /// </summary>
        [JsonRequired]
        public double Illumin1Scanner1Disabled;
        #endregion

        #region Illumin1 Scanner2

        [JsonRequired]
        public double Illumin1Scanner2Offset;

        /// <summary>
        /// Multiplies Illumin1Rotation; the product sets scanner 2's constant level and, times
        /// Illumin1ScannerRelation, shifts scanner 1's ramp center.
        /// </summary>
        [JsonRequired]
        public double Illumin1Scanner2Factor;
        #endregion

        /// <summary>
        /// 1 for relation equa, -1 for relation inv
        /// </summary>
        [JsonRequired]
        public int Illumin1ScannerRelation;


        #region Illumin2 Scanner1
        [JsonRequired]
        public double Illumin2Scanner1Offset;

        [JsonRequired]
        public double Illumin2Scanner1Factor;
        /// <summary>
        /// Same role as Illumin1Scanner1Disabled, for the second module when Illumin2Enable is
        /// false.
        /// </summary>
        [JsonRequired]
        public double Illumin2Scanner1Disabled;
        #endregion

        #region Illumin2 Scanner2
        [JsonRequired]
        public double Illumin2Scanner2Offset;

        [JsonRequired]
        public double Illumin2Scanner2Factor;
        #endregion

        /// <summary>
        /// 1 for relation equa, -1 for relation inv
        /// </summary>
        [JsonRequired]
        public int Illumin2ScannerRelation;
        #endregion
        #endregion
        #region Photomanipulation Configuration
        #region Scanners
        public byte Scanner1AO;
        public byte Scanner2AO;
        public byte Scanner3AO;
        public byte Scanner4AO;

        public double Scanner1Factor;

        public double Scanner2Factor;

        public double Scanner3Factor;

        public double Scanner4Factor;
        #endregion

        #region Shutter
        public byte PhotomanShutterDO;
        #endregion

        #region External Analog
        public byte PhotomanExternalDO;

        public byte PhotomanExternalAO;

        public List<double> PhotomanExternalPercentage;

        public List<double> PhotomanExternalVoltage;
        #endregion

        /// <summary>
        /// Calibration of the Photomanipulation Scanners.
        /// </summary>
        public double PhotomanScannerFactor;
        #endregion
        /// <summary>
        /// Pulsed 100 µs high then 900 µs low for each requested pulse, so 3 pulses run 3000 µs.
        /// </summary>
        public byte AblationLaserUVDOChannel;
        #endregion
    }
}
