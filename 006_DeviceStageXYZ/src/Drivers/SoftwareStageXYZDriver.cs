/*
 * Simulates an XYZ stage entirely in memory for exercising the GUI without hardware. Positions are
 * three doubles stored in whatever units the caller passes, with no conversion or limits. A Delay
 * from the JSON settings, in milliseconds, is slept before Connect, Disconnect, Ping and each move
 * to imitate a slow device, while speed calls, GetPosition and Update return at once. Disconnect
 * zeroes the position, and Connect zeroes it only when coming from the disconnected state. Among
 * the commands, only Ping, GetPosition and Update refuse while disconnected; moves are accepted
 * either way.
 */
using System;
using System.Threading;
using MicroscopeInterfaces;
using MicroscopeInterfaces.Drivers;
using Utilities = MicroscopeCommon.Utilities;

namespace DeviceStageXYZ.Drivers
{

    /// <summary>
    /// Class to test GUI
    /// </summary>
    public class SoftwareStageXYZDriver : IStageXYZDriver
    {
        #region fields

        /// <summary>
        /// Current position of X axis
        /// </summary>
        private double currentPositionX;

        /// <summary>
        /// Current position of Y axis
        /// </summary>
        private double currentPositionY;

        /// <summary>
        /// Current position of z axis
        /// </summary>
        private double currentPositionZ;

        /// <summary>
        /// Connection status.
        /// </summary>
        private bool connected;

        /// <summary>
        /// Software stage settings.
        /// </summary>
        private SoftwareStageXYZSettings settings;

        #endregion

        /// <summary>
        /// Constructs instance of software stage driver
        /// </summary>
        public SoftwareStageXYZDriver(string settingsFolder, string configurationFile)
        {
            // Any load error throws. Otherwise the stage starts disconnected at 0, 0, 0.
            string error = Utilities.Json.TryLoadFromJsonFile<SoftwareStageXYZSettings>(settingsFolder, configurationFile, out settings);
            if (error != null)
            {
                throw new Exception("Configuration file of software stage driver is not valid. " + error);
            }
            connected = false;
            currentPositionX = 0;
            currentPositionY = 0;
            currentPositionZ = 0;
        }

        /// <summary>
        /// Connects to the stage
        /// </summary>
        public DriverResult Connect()
        {
            // A Delay of 0 skips sleeping. Thread.Sleep treats -1 as an infinite wait and throws
            // for values below -1, so Delay must be zero or positive.
            if (settings.Delay != 0)
            {
                Thread.Sleep(settings.Delay);
            }
            // Zeroing happens only on the transition from disconnected, so a repeated Connect
            // keeps the current position. Coordinates stored by moves while disconnected are
            // discarded here.
            if (!connected)
            {
                currentPositionX = 0;
                currentPositionY = 0;
                currentPositionZ = 0;
            }
            connected = true;
            return new DriverResult();
        }

        /// <summary>
        /// Disconnects from the stage
        /// </summary>
        public DriverResult Disconnect()
        {
            if (settings.Delay != 0)
            {
                Thread.Sleep(settings.Delay);
            }
            // The position is always zeroed on disconnect, so the next Connect starts at the
            // origin.
            currentPositionX = 0;
            currentPositionY = 0;
            currentPositionZ = 0;
            connected = false;
            return new DriverResult();
        }

        /// <summary>
        /// Test of connection
        /// </summary>
        public DriverResult Ping()
        {
            if (settings.Delay != 0)
            {
                Thread.Sleep(settings.Delay);
            }
            if (connected)
            {
                return new DriverResult();
            }
            else
            {
                return new DriverResult("The stage device is not connected.");
            }
        }

        /// <summary>
        /// There is no connection check: the new coordinates are stored and the call succeeds even
        /// while disconnected, though the next Connect zeroes them.
        /// </summary>
        public DriverResult Move(double x, double y, double z)
        {
            if (settings.Delay != 0)
            {
                Thread.Sleep(settings.Delay);
            }
            currentPositionX = x;
            currentPositionY = y;
            currentPositionZ = z;
            return new DriverResult();
        }

        /// <summary>
        /// Each single-axis move waits the same Delay and leaves the other two coordinates
        /// unchanged.
        /// </summary>
        public DriverResult MoveX(double x)
        {
            if (settings.Delay != 0)
            {
                Thread.Sleep(settings.Delay);
            }
            currentPositionX = x;
            return new DriverResult();
        }

        public DriverResult MoveY(double y)
        {
            if (settings.Delay != 0)
            {
                Thread.Sleep(settings.Delay);
            }
            currentPositionY = y;
            return new DriverResult();
        }

        public DriverResult MoveZ(double z)
        {
            if (settings.Delay != 0)
            {
                Thread.Sleep(settings.Delay);
            }
            currentPositionZ = z;
            return new DriverResult();
        }

        /// <summary>
        /// Speed is not simulated. The value is ignored, no Delay is applied, and the call succeeds
        /// in any state.
        /// </summary>
        public DriverResult SetSpeedX(double speedX)
        {
            return new DriverResult();
        }

        public DriverResult SetSpeedY(double speedY)
        {
            return new DriverResult();
        }

        public DriverResult SetSpeedZ(double speedZ)
        {
            return new DriverResult();
        }

        public DriverResult GetPosition(out double x, out double y, out double z)
        {
            // No Delay applies here, so reading the position is immediate. When disconnected, the
            // outs are set to zero because C# requires them on every path.
            if (connected)
            {
                x = currentPositionX;
                y = currentPositionY;
                z = currentPositionZ;
                return new DriverResult();
            }
            else
            {
                x=0;
                y=0;
                z=0;
                return new DriverResult("The stage device is not connected.");
            }
        }

        /// <summary>
        /// Checks if all proeprties of device are correct and device is in the right state.
        /// </summary>
        /// <returns>Null if correct state, error message if incorrect.</returns>
        public string Update()
        {
            // Uses the same flag test as Ping, but without the Delay and with null meaning
            // connected.
            if(connected)
            {
                return null;
            }
            else
            {
                return "The stage device is not connected.";
            }
        }
    }
}
