/*
 * Drives a controller reached over TCP. The constructor loads a JSON settings file, checks the
 * port, the analogue range strings and the IP address, and creates the connection without opening
 * it. Connect opens the socket and sends one voltage-range command per analogue channel. It marks
 * the driver connected only after every reply passes. Acquire sends the bytes built from an
 * AcquisitionCommand and checks the two-byte reply. ResponseOK is the shared reply check: a bad
 * reply closes the link and clears the connected flag, so the next call has to begin with Connect.
 */
using MicroscopeCommon.Utilities;
using MicroscopeInterfaces.Drivers;
using System;
using System.Collections.Generic;
using System.Net;

namespace DeviceAcquisitionController.Drivers
{
    public class RTC100AcquisitionControllerDriver : IAcquisitionControllerDriver, IDeviceDriver
    {
        /// <summary>
        /// Set only by Connect after every range reply passes; cleared by Disconnect and by any
        /// failed reply check.
        /// </summary>
        bool connected;
        RTC100AcquisitionControllerSettings settings;
        TcpConnection connection;
        public RTC100AcquisitionControllerDriver(string settingsFolder, string configurationFile)
        {
            // Load configuration settings.
            string result = Json.TryLoadFromJsonFile(settingsFolder, configurationFile, out settings);
            // A non-null string from TryLoadFromJsonFile is the error text, and construction stops
            // with it.
            if (result != null)
                throw new Exception("Configuration file of RTC 100 acquisition controller driver is not valid. " + result);

            // Validate the configuration settings.
            // Validate the port.
            if (settings.Port < 0 || settings.Port > 65535)
                throw new Exception("Configuration file of RTC 100 acquisition controller driver is not valid. Port value must be between 0 and 65535." + result);

            // Check all AO channels specified.
            if (settings.AOVoltages.Count != settings.AOCount)
                throw new Exception("Configuration file of RTC 100 acquisition controller driver is not valid. Voltage of every AO channel must be specified.");

            // Check AO voltage are vald
            List<string> validSettingList = new List<string>() { "0to5V", "0to10V", "-5to5V", "-10to10V" };
            // Each configured range string must be one of these four, because Connect sends the
            // string's position in the same list.
            foreach(var ao in settings.AOVoltages)
                if (!validSettingList.Contains(ao))
                    throw new Exception("Configuration file of RTC 100 acquisition controller driver is not valid. AO voltage setting '" + ao + "' is not valid.");

            //Validat the IP address.
            IPAddress address;
            // The address is only parsed here as a check; TcpConnection receives the original
            // string.
            if (!IPAddress.TryParse(settings.IPAddress, out address))
                throw new Exception("Configuration file of RTC 100 acquisition controller driver is not valid. IP address '" + settings.IPAddress + "' is not valid.");

            // The connection object exists from here on, but it is opened only by Connect.
            connection = new TcpConnection(settings.IPAddress, settings.Port);

            connected = false;
        }

        public DriverResult Acquire(AcquisitionCommand command)
        {
            // While not connected, the command is refused before anything is sent.
            if (!connected)
                return new DriverResult("The acquisition controller device is not connected.");

            // Send the command
            byte[] buffer = RTC100Commands.OutputCommand(command, settings);
            connection.Send(buffer);

            // See if the communication is okay.
            if (!ResponseOK())
                return new DriverResult("Received error response received from RTC 100 controller.", "Received error response received from RTC 100 controller.");

            return new DriverResult();
        }
        
        public DriverResult Connect()
        {
            // A second Connect while connected sends nothing and reports success.
            if (connected)
                return new DriverResult();

            // Open the TCP connection.
            if(!connection.Connect())
            {
                string message = "Can not connect to RTC 100 acquisition controller at IP address '" + settings.IPAddress + "'.";
                return new DriverResult(message, message);
            }

            // Set analogue channel voltage ranges.
            List<string> validSettingList = new List<string>() { "0to5V", "0to10V", "-5to5V", "-10to10V" };
            // The counter is a byte because it is passed as the channel number to
            // SetVoltageCommand.
            for(byte i=0; i<settings.AOCount; i++)
            {
                // The sent index is the string's position in this list. For example, "0to5V" sends
                // 0 and "-10to10V" sends 3, so the order of this list decides what the device
                // receives.
                int index = validSettingList.IndexOf(settings.AOVoltages[i]);
                byte[] command = RTC100Commands.SetVoltageCommand(i, index);
                connection.Send(command);

                // A failed reply has already closed the connection inside ResponseOK, so this
                // return leaves connected false.
                if (!ResponseOK())
                    return new DriverResult("Error while setting output voltage reange.", "Error while setting output voltage reange.");
            }

            connected = true;
            return new DriverResult();
        }

        public DriverResult Disconnect()
        {
            // Runs whether or not the driver was connected.
            connection.Disconnect();
            connected = false;
            return new DriverResult();
        }
        
        public DriverResult Ping()
        {
            // Ping and Update only report the local flag and send nothing to the device.
            if (connected)
                return new DriverResult();

            return new DriverResult("The acquisition controller device is not connected.");
        }
        
        public string Update()
        {
            if (connected)
                return null;

            return "The acquisition controller device is not connected.";
        }

        public AcquisitionCommand GetNewAcquisitionCommand(int T)
        {
            // One channel list for each analogue and digital channel of the configuration.
            return new AcquisitionCommand(T, settings.AOCount, settings.DOCount);
        }

        private bool ResponseOK()
        {
            byte[] response = new byte[2];
            // Reads the two-byte reply that is checked below.
            connection.Receive(response, 2000);

            // OK is 0x4F, 0x4B.
            if (response[0] != 0x4F || response[1] != 0x4B)
            {
                // On a mismatch the link is closed here, so callers must call Connect again before
                // sending further commands.
                connection.Disconnect();
                connected = false;
                return false;
            }

            return true;
        }
    }
}
