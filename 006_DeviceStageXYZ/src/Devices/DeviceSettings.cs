/*
 * Holds stage configuration read from JSON: imaging and load positions, each with a move-order
 * string, plus per-axis limit lists and a stack direction, with every field marked required.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace DeviceStageXYZ.Devices
{
#region "Config"
    public class DeviceSettings
    {
        [JsonRequired]
        public double ImagingPositionX;
        [JsonRequired]
        public double ImagingPositionY;
        [JsonRequired]
        public double ImagingPositionZ;
        [JsonRequired]
        public string ImagingPositionMoveOrder;

        [JsonRequired]
        public double LoadPositionX;
        [JsonRequired]
        public double LoadPositionY;
        [JsonRequired]
        public double LoadPositionZ;
        [JsonRequired]
        public string LoadPositionMoveOrder;

        [JsonRequired]
        public List<double> PositionXLimit;
        [JsonRequired]
        public List<double> PositionYLimit;
        [JsonRequired]
        public List<double> PositionZLimit;
        [JsonRequired]
        public int StackDirection;

        /// <summary>
        /// Only -1 or 1 are accepted for the stack direction. For example, 0 or 2 throws
        /// ArgumentException, so any instance built through this constructor holds one of those two
        /// values.
        /// </summary>
        public DeviceSettings(int stackDirection)
        {
            if (stackDirection != -1 && stackDirection != 1)
            {
                throw new ArgumentException("Value of StackDirection must be -1 or 1.");
            }
            StackDirection = stackDirection;
        }

    }
#endregion
}
