/*
 * Drives a filter wheel over a serial port whose command strings and reply formats come from the
 * JSON settings. Connect opens the configured COM port or, when none is set, the single port whose
 * VID, PID and optional SN prefix match the settings. Move and GetPosition each clear pending
 * input, write a command, optionally read back its echo, and then read a fixed-length reply, with
 * every read bounded by the configured read timeout. Ping and Update report success without
 * touching the port.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using DeviceFilterWheel.Devices;
using MicroscopeCommon.Utilities;
using MicroscopeInterfaces.Drivers;
using Newtonsoft.Json;

namespace DeviceFilterWheel.Drivers
{
    public class SerialFilterWheelDriver : IFilterWheelDriver
    {
        #region Public members

        /// <summary>
        /// Throws when the settings file fails to load, so a driver object never exists without
        /// settings.
        /// </summary>
        public SerialFilterWheelDriver(string settingsFolder, string configurationFile)
        {
            string errors = MicroscopeCommon.Utilities.Json.TryLoadFromJsonFile(settingsFolder, configurationFile, out settings);
            if (errors != null)
            {
                throw new Exception("Configuration file of serial filter wheel driver is not valid. " + errors);
            }
        }

        public DriverResult Connect()
        {
            // A repeated Connect returns success without reopening the port.
            if (connected)
            {
                return new DriverResult();
            }

            string errorMessage = null;
            string portName;
            if (settings.COM != null)
            {
                portName = settings.COM;
            }
            else
            {
                errorMessage = DetectSerialPort(out portName);
            }

            if (errorMessage != null)
            {
                return new DriverResult("Can not connect to serial filter wheel. " + errorMessage, "Can not connect to serial filter wheel. " + errorMessage);
            }

            try
            {
                // Framing is fixed at 8 data bits, no parity and one stop bit; only the baud rate
                // and read timeout come from the settings. Stale input is discarded so the first
                // reply read belongs to the first command.
                serialPort = new SerialPort(portName, settings.BaudRate, Parity.None, 8, StopBits.One);
                serialPort.ReadTimeout = settings.ReadTimeout;
                serialPort.Open();
                serialPort.DiscardInBuffer();
            }
            catch (UnauthorizedAccessException)
            {
                errorMessage = "Can not connect to serial filter wheel. Port " + portName + " is opened by another application.";
                return new DriverResult(errorMessage, errorMessage);
            }
            catch (System.IO.IOException)
            {
                errorMessage = "Can not connect to serial filter wheel. Can not open port " + portName + ".";
                return new DriverResult(errorMessage, errorMessage);
            }

            connected = true;

            return new DriverResult();
        }

        /// <summary>
        /// Works even when not connected, because the null-conditional calls skip a missing port.
        /// An IOException from Close is ignored so the port is still disposed and cleared.
        /// </summary>
        public DriverResult Disconnect()
        {
            try
            {
                serialPort?.Close();
            }
            catch(System.IO.IOException)
            {
            }
            serialPort?.Dispose();
            serialPort = null;
            connected = false;
            return new DriverResult();
        }

        /// <summary>
        /// Reports success without any port traffic; Update likewise never reports an error.
        /// </summary>
        public DriverResult Ping()
        {
            return new DriverResult();
        }

        public string Update()
        {
            return null;
        }

        /// <summary>
        /// Sends MoveCommandPrefix + position + MoveCommandSuffix; for example, prefix "P",
        /// position 4 and a CR suffix give "P4" followed by CR. Any exception, including a read
        /// timeout or a port that was never opened, becomes a communication error result. Success
        /// requires the reply to equal MoveCommandResponse exactly.
        /// </summary>
        public DriverResult Move(int position)
        {
            string command = settings.MoveCommandPrefix + position.ToString() + settings.MoveCommandSuffix;
            try
            {
                serialPort.DiscardInBuffer();
                serialPort.Write(command);
            }
            catch(Exception)
            {
                return new DriverResult("Could not move filter wheel to the specified position.", "Device communication error.");
            }

            // With Echo set, command.Length bytes are read and dropped first, so the echoed
            // command is not compared as the reply.
            if (settings.Echo)
            {
                byte[] echoBytes = new byte[command.Length];
                try
                {
                    int count = 0;
                    // Read may return fewer bytes than requested, so the loop runs until the full
                    // length arrives or ReadTimeout makes Read throw.
                    while (count < command.Length)
                    {
                        count += serialPort.Read(echoBytes, count, command.Length - count);
                    }
                }
                catch(Exception)
                {
                    return new DriverResult("Could not move filter wheel to the specified position.", "Device communication error.");
                }
            }

            string response = settings.MoveCommandResponse;
            // Exactly as many bytes as MoveCommandResponse has characters are read. Any extra
            // reply bytes stay in the input buffer until the next DiscardInBuffer.
            byte[] responseBytes = new byte[response.Length];
            try
            {
                int count = 0;
                while (count < response.Length)
                {
                    count += serialPort.Read(responseBytes, count, response.Length - count);
                }
            }
            catch(Exception)
            {
                return new DriverResult("Could not move filter wheel to the specified position.", "Device communication error.");
            }

            if (Encoding.ASCII.GetString(responseBytes) != response)
            {
                return new DriverResult("Received an error response from filter wheel.");
            }

            return new DriverResult();
        }

        /// <summary>
        /// position stays -1 on every failure path. A successful reply is read as one or two ASCII
        /// digits.
        /// </summary>
        public DriverResult GetPosition(out int position)
        {
            position = -1; 
            string command = settings.GetPositionCommand;
            try
            {
                serialPort.DiscardInBuffer();
                serialPort.Write(command);
            }
            catch (Exception)
            {
                return new DriverResult("Could not move filter wheel to the specified position.", "Device communication error.");
            }

            if (settings.Echo)
            {
                byte[] echoBytes = new byte[command.Length];
                try
                {
                    int count = 0;
                    while (count < command.Length)
                    {
                        count += serialPort.Read(echoBytes, count, command.Length - count);
                    }
                }
                catch (Exception)
                {
                    return new DriverResult("Could not move filter wheel to the specified position.", "Device communication error.");
                }
            }

            // Exactly two bytes are read, even for a one-digit position.
            byte hex1, hex2;
            try
            {
                hex1 = (byte)serialPort.ReadByte();
                hex2 = (byte)serialPort.ReadByte();
            }
            catch (Exception)
            {
                return new DriverResult("Could not move filter wheel to the specified position.", "Device communication error.");
            }
            // 48 to 57 are the ASCII codes of '0' to '9', so the first byte must be a digit.
            if(hex1 < 48 || hex1 > 57)
            {
                return new DriverResult("Received an error response from filter wheel.");
            }
            // A non-digit second byte ends a one-digit number, so '3' followed by CR gives 3. Two
            // digits such as '1' and '2' give 10*1+2 = 12.
            if (hex2 < 48 || hex2 > 57)
            {
                position = hex1 - 48;
            }
            else
            {
               position = 10 * (hex1 - 48) + (hex2 - 48);
            }

            return new DriverResult();
        }
        #endregion

        #region Private members

        /// <summary>
        /// Keeps ports whose VID and PID are both in the configured lists; when SNs is set, the
        /// port's SN must also start with one of its prefixes. Returns an error unless exactly one
        /// match is found, and then leaves that port's COM name in portName.
        /// </summary>
        private string DetectSerialPort(out string portName)
        {
            portName = null;
            foreach (SerialPortInfo info in SerialPortInfo.ListSerialPorts())
            {
                if (settings.VIDs.Contains(info.VID) && settings.PIDs.Contains(info.PID))
                {
                    if (settings.SNs == null)
                    {
                        if (portName == null)
                        {
                            portName = info.COM;
                        }
                        else
                        {
                            return "Multiple matching serial ports found.";
                        }
                    }
                    else
                    {
                        foreach (string SN in settings.SNs)
                        {
                            if (info.SN.StartsWith(SN))
                            {
                                if (portName == null)
                                {
                                    portName = info.COM;
                                }
                                else
                                {
                                    return "Multiple matching serial ports found.";
                                }
                            }
                        }
                    }
                }
            }

            if (portName == null)
            {
                return "No matching serial port found.";
            }
            return null;
        }

        private SerialFilterWheelSettings settings;
        private bool connected;
        private SerialPort serialPort;

        #endregion
    }


    /// <summary>
    /// Settings read from the driver's JSON file, where JsonRequired makes loading fail if a marked
    /// property is absent. COM is optional and, when set, bypasses port detection.
    /// </summary>
    class SerialFilterWheelSettings
    {
        #region Public members
        [JsonRequired]
        public List<string> VIDs { get; set; }

        [JsonRequired]
        public List<string> PIDs { get; set; }

        [JsonRequired]
        public List<string> SNs { get; set; }

        public string COM { get; set; }

        [JsonRequired]
        public int BaudRate { get; set; }

        [JsonRequired]
        public int ReadTimeout { get; set; }

        [JsonRequired]
        public string MoveCommandPrefix { get; set; }

        [JsonRequired]
        public string MoveCommandSuffix { get; set; }

        [JsonRequired]
        public string MoveCommandResponse { get; set; }

        [JsonRequired]
        public string GetPositionCommand { get; set; }

        [JsonRequired]
        public bool Echo { get; set; }
        #endregion
    }
}
