/*
 * Drives an illumination module through a SmarAct MCS or MCS2 controller, using a network address
 * read from a JSON settings file. The constructor throws on bad settings. Connect and Disconnect
 * set a connected flag that Ping and Update report. Set turns a branch and position values into
 * one linear target and two angle targets, then moves three controller axes in turn. It remembers
 * the last values it applied, so a repeated request causes no motion.
 */
using MicroscopeCommon.Utilities;
using MicroscopeInterfaces.Drivers;
using System;
using System.Net;
using MicroscopeCommon.Hardware;

namespace DeviceIlluminationModule.Drivers
{
    class S4X100IlluminationModuleDriver : IIlluminationModuleDriver
    {
        /// <summary>
        /// Created by the constructor from the Controller setting; every other member calls through
        /// it.
        /// </summary>
        private ISmarActMCS mcsController;
        private S4X100IlluminationModuleSettings settings;
        private bool connected;
        /// <summary>
        /// Last values fully applied by Set. They start with branch 0, which the branch check never
        /// lets through, so the first valid Set always moves.
        /// </summary>
        private int branch;
        private double translX;
        private double rotX;
        private double translY;
        private double translZ;
        private double rotZ;

        public S4X100IlluminationModuleDriver(string settingsFolder, string configurationFile)
        {
            // Read and validate configuration file
            string result = Json.TryLoadFromJsonFile(settingsFolder, configurationFile, out settings);
            // A non-null result is the loader's error text, which is appended to the thrown
            // message.
            if (result != null)
            {
                throw new Exception("Configuration file of S4X 100 illumination module driver is not valid. " + result);
            }
            if (settings.Port < 0 || settings.Port > 65535)
            {
                throw new Exception("Configuration file of S4X 100 illumination module driver is not valid. Port value must be between 0 and 65535.");
            }
            if (!IPAddress.TryParse(settings.IPAddress, out _))
            {
                throw new Exception("Configuration file of S4X 100 illumination module driver is not valid. IP address '" + settings.IPAddress + "' is not valid.");
            }
            // Set indexes each offset list by branch minus one, so each list needs exactly one
            // entry per branch.
            if (settings.Axis0Offsets.Count != settings.BranchCount ||
                settings.Axis1Offsets.Count != settings.BranchCount ||
                settings.Axis2Offsets.Count != settings.BranchCount)
            {
                throw new Exception("Configuration file of S4X 100 illumination module driver is not valid. Offset values for all branches must be provided.");
            }
            // Controller must be exactly "MCS" or "MCS2"; the comparison is case-sensitive.
            if (settings.Controller == "MCS")
            {
                mcsController = new MicroscopeCommon.Hardware.SmarActMCS1(settings.IPAddress, settings.Port);
            }
            else if (settings.Controller == "MCS2")
            {
                mcsController = new MicroscopeCommon.Hardware.SmarActMCS2(settings.IPAddress, settings.Port);
            }
            else
            {
                throw new Exception("Configuration file of S4X 100 illumination module driver is not valid. Controller value must be 'MCS' or 'MCS2'.");
            }
            connected = false;
        }

        public DriverResult Connect()
        {
            // Connect
            string result = mcsController.Connect(true, null, settings.ReverseRefDirection, 0, 0, 0, "XYZ");
            // The controller's error text fills both fields of the result, and the flag stays
            // false.
            if (result != null)
            {
                return new DriverResult(result, result);
            }
            connected = true;
            return new DriverResult();
        }

        public DriverResult Disconnect()
        {
            // Disconnect
            mcsController.Disconnect();
            // The flag is cleared and success is returned whatever the controller call does.
            connected = false;
            return new DriverResult();
        }

        public DriverResult Ping()
        {
            // Reports only the flag set by Connect and Disconnect; the controller is not queried.
            if (connected)
            {
                return new DriverResult();
            }
            return new DriverResult("The device is not connected.");
        }

        public DriverResult Set(int branch, double translX, double rotX, double translY, double translZ, double rotZ)
        {
            // Branches are numbered from 1.
            if (branch < 1 || branch > settings.BranchCount)
            {
                return new DriverResult("Branch must be larger or equal to 1 and smaller or equal to " + settings.BranchCount + ".");
            }
            // If every value exactly equals (as a double) the last applied value, all moves are
            // skipped.
            if (branch == this.branch && translX == this.translX && rotX == this.rotX &&
                translY == this.translY && translZ == this.translZ && rotZ == this.rotZ)
            {
                return new DriverResult();
            }
            // The axis 0 target is the branch offset plus translY scaled by 100000 and truncated
            // toward zero. For example, translY 2 on branch 2 adds 200000 to Axis0Offsets[1].
            int axis0NanoMeters = settings.Axis0Offsets[branch - 1] + (int)(translY * 1000 * 100);
            // Axes 1 and 2 get the same rotZ term, and the cast drops any fraction.
            int axis1NanoDegrees = (int)(rotZ * 86731);
            int axis2NanoDegrees = (int)(rotZ * 86731);
            // Worked case with translZ 7.5 and axis0NanoMeters 0: translZInRad = atan(0.001) ≈
            // 0.001 and rotObjInRad ≈ atan(114.05 × 0.001 / 66.67) ≈ 0.00171. So axis1NanoDegrees2
            // ≈ 0.00271 × 57.2958 × 500000 ≈ 77656 and axis2NanoDegrees2 ≈ 49008.
            double translZInRad = Math.Atan((translZ * 10) / 75000);
            // This depends on axis0NanoMeters, so translY and the branch's axis 0 offset also
            // shift both angle targets.
            double rotObjInRad = Math.Atan((114.05 + axis0NanoMeters / 1000000.0) * Math.Tan(translZInRad) / 66.67);
            int axis1NanoDegrees2 = (int)((translZInRad + rotObjInRad) * 180 / Math.PI * 1000000 * 0.5);
            int axis2NanoDegrees2 = (int)(rotObjInRad * 180 / Math.PI * 1000000 * 0.5);
            int totalAxis1NanoDegrees = settings.Axis1Offsets[branch - 1] + axis1NanoDegrees + axis1NanoDegrees2;
            int totalAxis2NanoDegrees = settings.Axis2Offsets[branch - 1] + axis2NanoDegrees + axis2NanoDegrees2;

            // Move
            string result = mcsController.MovePositionAbosulte(axis0NanoMeters, 0);
            if (result != null)
            {
                return new DriverResult(result, result);
            }
            result = mcsController.MoveAngleAbosulte(totalAxis1NanoDegrees, 1);
            if (result != null)
            {
                return new DriverResult(result, result);
            }
            result = mcsController.MoveAngleAbosulte(totalAxis2NanoDegrees, 2);
            if (result != null)
            {
                return new DriverResult(result, result);
            }
            // Update status
            this.branch = branch;
            this.translX = translX;
            this.rotX = rotX;
            this.translY = translY;
            this.translZ = translZ;
            this.rotZ = rotZ;
            return new DriverResult();
        }

        public string Update()
        {
            // Returns null while connected and an error message otherwise; like Ping, it reads
            // only the flag.
            if (connected)
            {
                return null;
            }
            return "The illumination module is not connected.";
        }
    }
}
