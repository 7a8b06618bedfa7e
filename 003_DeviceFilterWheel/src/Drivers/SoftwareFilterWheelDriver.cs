using System.Threading;
using MicroscopeCommon.Utilities;
using MicroscopeInterfaces.Drivers;

namespace DeviceFilterWheel.Drivers
{
    /// <summary>
    /// Simulated filter wheel that has no hardware. Every call except GetPosition and Update waits
    /// Delay milliseconds first.
    /// </summary>
    public class SoftwareFilterWheelDriver : IFilterWheelDriver
    {
        /// <summary>
        /// Positions start at 1. 0 means disconnected.
        /// </summary>
        private int currentPosition;

        /// <summary>
        /// Flag if the driver is connected.
        /// </summary>
        private bool connected;

        /// <summary> Settings file of the driver. </summary>
        private SoftwareFilterWheelSettings settings;

        public SoftwareFilterWheelDriver(string settingsFolder, string configurationFile)
        {
            // try to load settings
            string errorMessage = Json.TryLoadFromJsonFile(settingsFolder, configurationFile, out this.settings);
            if (errorMessage != null) throw new System.Exception("Configuration file of software filter wheel driver is not valid. " + errorMessage);

            // initial parameters
            this.connected = false;
            this.currentPosition = 0;
        }

        /// <summary>
        /// Connect to the filter wheel.
        /// </summary>
        /// <returns>Driver result.</returns>
        public DriverResult Connect()
        {
            if (settings.Delay != 0) Thread.Sleep(settings.Delay);
            // The wheel resets to position 1 only on the first connect. Connecting again while
            // connected keeps the current position.
            if (!this.connected) this.currentPosition = 1;
            this.connected = true;
            return new DriverResult();
        }

        /// <summary>
        /// Disconnect from filter wheel.
        /// </summary>
        /// <returns>Driver result.</returns>
        public DriverResult Disconnect()
        {
            if (settings.Delay != 0) Thread.Sleep(settings.Delay);
            this.connected = false;
            this.currentPosition = 0;
            return new DriverResult();
        }

        /// <summary>
        /// If the filter wheel is connected.
        /// Must be defined. 
        /// </summary>
        /// <returns>Driver result.</returns>
        public DriverResult Ping()
        {
            if (settings.Delay != 0) Thread.Sleep(settings.Delay);
            if (connected) return new DriverResult(); else return new DriverResult("The filter wheel device is not connected.");
        }

        /// <summary>
        /// Move the filter wheel to position.
        /// Starts at position 1.
        /// Must be defined.
        /// </summary>
        /// <param name="position">Wheel position as integer. Starts at 1.</param>
        /// <returns>Driver result.</returns>
        public DriverResult Move(int position)
        {
            // The range check runs before the delay and works even when disconnected, so Move does
            // not require Connect in this simulator.
            if (position < 1 || position > settings.FilterCount) return new DriverResult("Filter position must be larger or equal to 1 and smaller or equal to " + settings.FilterCount + ".");
            if (settings.Delay != 0) Thread.Sleep(settings.Delay);

            // Setting an error position outside 1..FilterCount, for example 0, disables that
            // simulated error. A failed move leaves currentPosition unchanged.
            if (position == settings.CommandErrorPosition)
            {
                return new DriverResult("Software simulated command error ocurred.");
            }
            if (position == settings.DeviceErrorPosition)
            {
                // The second argument is also filled here, unlike the command error, so callers
                // can tell a device error from a command error.
                return new DriverResult("Software simulated device error ocurred.", "Software simulated device error ocurred.");
            }

            currentPosition = position;
            return new DriverResult();

        }

        /// <summary>
        /// Get the current wheel position.
        /// Must be defined.
        /// </summary>
        /// <param name="position">Current wheel position.</param>
        /// <returns>Driver result.</returns>
        public DriverResult GetPosition(out int position)
        {
            if (connected)
            {
                position = currentPosition;
                return new DriverResult();
            }
            else
            {
                // Callers must check the result, because 0 is returned when disconnected and is
                // never a valid position.
                position = 0;
                return new DriverResult("The filter wheel device is not connected.");
            }
        }

        /// <summary>
        /// Update the present status of driver.
        /// </summary>
        /// <returns>Error message as string if update failed. Null if update succeeded.</returns>
        public string Update()
        {
            if (connected)
            {
                return null;
            }
            else
            {
                return "The filter wheel device is not connected.";
            }
        }
    }
}
