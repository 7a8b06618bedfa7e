/*
 * Simulates an illumination module without hardware. It reads a branch count and delay from a JSON
 * configuration and tracks only a connected flag. Connect and Disconnect set the flag, Ping and
 * Update report it, and Set checks the branch range and otherwise accepts any axis values.
 * Connect, Disconnect, Ping and Set wait the configured delay first.
 */
using System;
using MicroscopeInterfaces.Drivers;
using MicroscopeCommon.Utilities;

namespace DeviceIlluminationModule.Drivers
{
    public class SoftwareIlluminationModuleDriver : IIlluminationModuleDriver
    {
        public SoftwareIlluminationModuleDriver(string settingsFolder, string configurationFile)
        {
            string error = Json.TryLoadFromJsonFile(settingsFolder, configurationFile, out settings);
            if (error != null)
                throw new Exception("Configuration file of software illumination module driver is not valid. " + error);

            connected = false;
        }

        public DriverResult Connect()
        {
            // Delay is in milliseconds, as Thread.Sleep expects; zero skips the wait.
            if (settings.Delay != 0)
                System.Threading.Thread.Sleep(settings.Delay);

            connected = true;

            return new DriverResult();
        }

        public DriverResult Disconnect()
        {
            if (settings.Delay != 0)
                System.Threading.Thread.Sleep(settings.Delay);

            connected = false;

            return new DriverResult();
        }

        public DriverResult Ping()
        {
            if (settings.Delay != 0)
                System.Threading.Thread.Sleep(settings.Delay);

            if (connected)
                return new DriverResult();
            else
                return new DriverResult("The illumination module is not connected.");
        }

        public DriverResult Set(int branch, double translX, double rotX, double translY, double translZ, double rotZ)
        {
            // Branches are numbered from 1, so with BranchCount 3 only 1, 2 and 3 pass; the
            // connected flag isn't checked here.
            if (branch < 1 || branch > settings.BranchCount)
                return new DriverResult("Branch must be larger or equal to 1 and smaller or equal to " + settings.BranchCount + ".");

            if (settings.Delay != 0)
                System.Threading.Thread.Sleep(settings.Delay);

            return new DriverResult();
        }

        /// <summary>
        /// Returns null when connected, otherwise an error message, with no delay.
        /// </summary>
        public string Update()
        {
            if (connected)
                return null;
            else
                return "The illumination module is not connected.";
        }

        bool connected;

        SoftwareIlluminationModuleSettings settings;
    }
}
