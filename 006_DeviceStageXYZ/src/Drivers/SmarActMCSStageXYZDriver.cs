/*
 * Drives a three-axis SmarAct MCS or MCS2 stage through an ISmarActMCS controller. It turns the
 * micrometre-based IStageXYZDriver calls into integer nanometre commands for controller axes 0, 1
 * and 2 (X, Y, Z). The constructor loads and checks the JSON settings and picks the controller
 * implementation. Connect must then succeed before any move, speed or position call, because each
 * of those returns a not-connected result while the flag is false. The flag is kept locally: a
 * successful Connect sets it and Disconnect clears it, and Ping and Update report it without
 * querying the controller.
 */
using System;
using MicroscopeCommon.Hardware;
using MicroscopeInterfaces;
using MicroscopeInterfaces.Drivers;
using Utilities = MicroscopeCommon.Utilities;

namespace DeviceStageXYZ.Drivers
{
    /// <summary>
    /// SmarAct MCS stage xyz driver.
    /// </summary>
    class SmarActMCSStageXYZDriver : IStageXYZDriver
    {
        #region fields

        /// <summary>
        /// MCS controller.
        /// </summary>
        private ISmarActMCS mcsController;

        /// <summary>
        /// SmarAct MCS stage XYZ settings.
        /// </summary>
        private SmarActMCSStageXYZSettings settings;

        /// <summary>
        /// Connection status.
        /// </summary>
        private bool connected;

        #endregion

        #region constructors
        /// <summary>
        /// Constructs instance of SmarAct MCS stage controller
        /// </summary>
        public SmarActMCSStageXYZDriver(string settingsFolder, string configurationFile)
        {
            // Any load error throws, so construction fails before any of the checks below can run
            // on bad settings.
            string error = Utilities.Json.TryLoadFromJsonFile<SmarActMCSStageXYZSettings>(settingsFolder, configurationFile, out settings);
            if (error != null)
            {
                throw new Exception("Configuration file of SmarActMCS XYZ Stage driver is not valid. " + error);
            }
            // Port must be within 0–65535 inclusive, so for example 70000 or -1 throws.
            if (settings.Port < 0 || settings.Port > 65535)
            {
                throw new Exception("Configuration file of SmarActMCS XYZ Stage driver is not valid. Port value must be between 0 and 65535.");
            }
            // Only the address syntax is checked here. The parsed value is discarded, and the
            // original string is what the controller receives.
            if (!System.Net.IPAddress.TryParse(settings.IPAddress, out _))
            {
                throw new Exception("Configuration file of SmarActMCS XYZ Stage driver is not valid. IP address '" + settings.IPAddress + "' is not valid.");
            }
            // The match is exact and case-sensitive, so "mcs2" or " MCS" falls through to the else
            // branch and throws.
            if (settings.Controller == "MCS")
            {
                mcsController = new SmarActMCS1(settings.IPAddress, settings.Port);
            }
            else if (settings.Controller == "MCS2")
            {
                mcsController = new SmarActMCS2(settings.IPAddress, settings.Port);
            }
            else
            {
                throw new Exception("Configuration file of SmarActMCS XYZ Stage driver is not valid. Controller value must be 'MCS' or 'MCS2'.");
            }
            // ReferenceOrder is only validated here and is passed unchanged to the controller in
            // Connect. Any other spelling, such as "xyz" or "YXZ", throws.
            if (settings.ReferenceOrder != "XYZ" && settings.ReferenceOrder != "ZYX")
            {
                throw new Exception("Configuration file of SmarActMCS XYZ Stage driver is not valid. ReferenceOrder value must be 'XYZ' or 'ZYX'.");
            }
            connected = false;
        }
        #endregion

        #region methods

        /// <summary>
        /// Connects to the stage
        /// </summary>
        public DriverResult Connect()
        {
            // Connect to the controller and calibrate the stage
            string error = mcsController.Connect(true, "Sample stage will now find reference mark. Sample holder must be removed from the stage!", settings.ReverseRefDirection, settings.HoldTimes[0], settings.HoldTimes[1], settings.HoldTimes[2], settings.ReferenceOrder);
            // HoldTimes is indexed 0, 1 and 2, one entry per axis, so it must hold at least three
            // values. If the settings file omits it, the default of 100 per axis applies. A
            // non-null error leaves connected false, so every later command is refused.
            if (error != null)
            {
                return new DriverResult(error, error);
            }
            connected =  true;
            return new DriverResult();
        }

        /// <summary>
        /// Disconnects from the stage
        /// </summary>
        public DriverResult Disconnect()
        {
            // The controller's disconnect outcome is not inspected. The flag is cleared
            // regardless, so later calls report not connected.
            mcsController.Disconnect();
            connected = false;
            return new DriverResult();
        }

        /// <summary>
        /// Test of connection
        /// </summary>
        public DriverResult Ping()
        {
            // Reports only the local flag set by Connect. The controller is not contacted, so this
            // cannot tell whether the link is still alive.
            if (connected)
            {
                return new DriverResult();
            }
            else
            {
                return new DriverResult("The device is not connected.");
            }
        }

        /// <summary>
        /// Moves the axes one after another in X, Y, Z order to absolute targets. The first failing
        /// axis returns its error, and any axis already commanded keeps its new target.
        /// </summary>
        public DriverResult Move(double x, double y, double z)
        {
            if (!connected)
            {
                return new DriverResult("The device is not connected.");
            }
            // Driver uses um, mcs in nm
            int xnm = (int)(x * 1000);
            // Each coordinate is multiplied by 1000 and cast to int, which truncates toward zero.
            // For example, 12.3456 µm gives 12345.6 and then 12345 nm, and -0.0007 gives 0. The
            // int range limits targets to about ±2,147,483 µm.
            int ynm = (int)(y * 1000);
            int znm = (int)(z * 1000);
            // Move to the absolute position
            string error = mcsController.MovePositionAbosulte(xnm, 0);
            if (error != null)
            {
                return new DriverResult(error, error);
            }
            error = mcsController.MovePositionAbosulte(ynm, 1);
            if (error != null)
            {
                return new DriverResult(error, error);
            }
            error = mcsController.MovePositionAbosulte(znm, 2);
            if (error != null)
            {
                return new DriverResult(error, error);
            }
            return new DriverResult();
        }

        /// <summary>
        /// MoveX, MoveY and MoveZ map to controller axes 0, 1 and 2. They share MoveAxis, which
        /// applies the same connection check and µm-to-nm truncation as Move.
        /// </summary>
        public DriverResult MoveX(double x)
        {
            return MoveAxis(x, 0);
        }

        public DriverResult MoveY(double y)
        {
            return MoveAxis(y, 1);
        }

        public DriverResult MoveZ(double z)
        {
            return MoveAxis(z, 2);
        }

        private DriverResult MoveAxis(double position, int axis)
        {
            if (!connected)
            {
                return new DriverResult("The device is not connected.");
            }
            // Same conversion as Move, e.g. 2.5 µm becomes 2500 nm.
            int postionnm = (int)(position * 1000);
            string error = mcsController.MovePositionAbosulte(postionnm, axis);
            if (error != null)
            {
                return new DriverResult(error, error);
            }
            return new DriverResult();
        }

        public DriverResult SetSpeedX(double speedX)
        {
            return SetSpeedAxis(speedX, 0);
        }

        public DriverResult SetSpeedY(double speedY)
        {
            return SetSpeedAxis(speedY, 1);
        }

        public DriverResult SetSpeedZ(double speedZ)
        {
            return SetSpeedAxis(speedZ, 2);
        }

        /// <summary>
        /// Speed is scaled by 1000 and truncated like positions, so 1.5 becomes 1500, then passed
        /// to the controller for the given axis index.
        /// </summary>
        private DriverResult SetSpeedAxis(double speed, int axis)
        {
            if (!connected)
            {
                return new DriverResult("The device is not connected.");
            }
            int speednm = (int)(speed * 1000);
            string error = mcsController.SetSpeed(speednm, axis);
            if (error != null)
            {
                return new DriverResult(error, error);
            }
            return new DriverResult();
        }

        /// <summary>
        /// The outs are zeroed first because C# requires every out parameter to be assigned on each
        /// return path. Every failed call therefore yields 0, 0, 0.
        /// </summary>
        public DriverResult GetPosition(out double x, out double y, out double z)
        {
            x = 0;
            y = 0;
            z = 0;
            if (!connected)
            {
                return new DriverResult("The device is not connected.");
            }
            int xnm, ynm, znm;
            string error = mcsController.GetPosition(out xnm, out ynm, out znm);
            if (error != null)
            {
                return new DriverResult(error, error);
            }
            // Converts the controller's nanometre integers back to micrometres in double
            // arithmetic, e.g. 12345 nm becomes 12.345 µm.
            x = ((double)xnm) / 1000;
            y = ((double)ynm) / 1000;
            z = ((double)znm) / 1000;
            return new DriverResult();
        }

        /// <summary>
        /// Checks if all proeprties of device are correct and device is in the right state.
        /// </summary>
        /// <returns>Null if correct state, error message if incorrect.</returns>
        public string Update()
        {
            // Null means the device is in a usable state. This is the same local flag test that
            // Ping uses.
            if(connected)
            {
                return null;
            }
            else
            {
                return "The stage device is not connected.";
            }
        }
        #endregion
    }
}
