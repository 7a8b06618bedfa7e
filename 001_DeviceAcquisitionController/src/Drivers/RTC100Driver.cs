/*
 * Builds binary command messages for an RTC100 acquisition controller, and provides a simulated
 * driver plus two JSON settings classes. Each message starts with a four-letter ASCII tag and a
 * UInt32 length, followed by channel blocks. Every number is written with BitConverter, so byte
 * order follows the host. OutputCommand turns the analog and digital entries of an
 * AcquisitionCommand into one program, scaling voltages by each channel's configured range. The
 * software driver only tracks a connected flag and sleeps for a configured delay.
 */
namespace DeviceAcquisitionController.Drivers
{
    using DeviceAcquisitionController.Commands;
    using MicroscopeInterfaces.Drivers;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    public static class RTC100Commands
    {
        /// <summary>
        /// Maps each range name to its full-scale magnitude in volts. Signed and unsigned ranges
        /// share a magnitude; OutputCommand infers the sign from a leading "-". A name not in this
        /// table throws on lookup.
        /// </summary>
        public static Dictionary<string, int> voltageRanges = new Dictionary<string, int>()
        {
            {"0to5V", 5 },
            {"0to10V", 10},
            {"-5to5V", 5 },
            {"-10to10V", 10},
        };

        /// <summary>
        /// The message is "RCAR", a length of 4 (the bytes after the 8-byte header), "A", then
        /// channel, code and a zero byte, for 12 bytes in total.
        /// </summary>
        public static byte[] SetVoltageCommand(byte channel, int voltageCode)
        {
            if (voltageCode < 0 || voltageCode > 3)
            {
                throw new ArgumentOutOfRangeException("voltageCode", "Voltage code must bee between 0 and 3.");
            }

            List<byte[]> command = new List<byte[]>();

            command.Add(Encoding.ASCII.GetBytes("RCAR"));
            command.Add(BitConverter.GetBytes((UInt32)4));
            command.Add(Encoding.ASCII.GetBytes("A"));
            command.Add(new byte[] { channel, (byte)voltageCode, 0 });

            // Part sizes are summed first, so the parts can be concatenated in order into one
            // exactly sized array.
            byte[] programData = new byte[command.Sum(x => x.Length)];

            int index = 0;
            foreach (var append in command)
            {
                Buffer.BlockCopy(append, 0, programData, index, append.Length);
                index += append.Length;
            }

            return programData;
        }

        /// <summary>
        /// After the header come the analog blocks. Each has "A", the channel index, a UInt16 entry
        /// count, and 8 bytes per entry: a UInt16 sample count, a 2-byte level and a 4-byte Vd
        /// value. Then come the digital blocks: "D", the index, the count, and 4 bytes per entry.
        /// </summary>
        public static byte[] OutputCommand(AcquisitionCommand command, RTC100AcquisitionControllerSettings settings)
        {
            List<byte[]> programDataList = new List<byte[]>();

            programDataList.Add(Encoding.ASCII.GetBytes("RCDA"));
            programDataList.Add(BitConverter.GetBytes((UInt32)0));

            for (byte i = 0; i < command.AO.Count; i++)
            {
                // The AOVoltages and AOOffsetEncoding settings lists are indexed by channel, so
                // each needs at least as many items as the command has analog channels.
                var voltageRange = voltageRanges[settings.AOVoltages[i]];
                var unsigned = !settings.AOVoltages[i].StartsWith("-");
                var offsetEncoding = settings.AOOffsetEncoding[i];

                programDataList.Add(Encoding.ASCII.GetBytes("A"));
                programDataList.Add(new byte[] { i});
                programDataList.Add(BitConverter.GetBytes((UInt16)command.AO[i].Count));

                foreach (var entry in command.AO[i])
                {
                    if (unsigned)
                    {
                        // T / 5 uses integer division, so T = 12 gives 2 samples. Levels use the
                        // full 16-bit scale: with a 10 V range, Vo = 5 gives 0xFFFF * 5 / 10,
                        // truncated to 32767.
                        InsertAOCommand(programDataList, entry.T / 5,
                            (UInt16)((0xFFFF * entry.Vo) / voltageRange),
                            (int)((0xFFFFFFFF * entry.Vd) / voltageRange * 5));
                    }
                    else
                    {
                        // Offset encoding adds 0x8000 so that 0 V sits at mid-scale. In a ±5 V
                        // range, Vo = 0 gives 0x8000 and Vo = -5 gives 1.
                        if (offsetEncoding)
                        {
                            InsertAOCommand(programDataList, entry.T / 5,
                                (UInt16)((0x7FFF * entry.Vo) / voltageRange + 0x8000),
                                (int)((0x7FFFFFFF * entry.Vd) / voltageRange * 5));
                        }
                        else
                        {
                            // Without offset encoding, signed levels go through the Int16
                            // overload.
                            InsertAOCommand(programDataList, entry.T / 5,
                                (Int16)((0x7FFF * entry.Vo) / voltageRange),
                                (int)((0x7FFFFFFF * entry.Vd) / voltageRange * 5));
                        }
                    }
                }
            }


            for (byte i = 0; i < command.DO.Count; i++)
            {
                programDataList.Add(Encoding.ASCII.GetBytes("D"));
                programDataList.Add(new byte[] { i });
                programDataList.Add(BitConverter.GetBytes((UInt16)command.DO[i].Count));

                foreach (var entry in command.DO[i])
                {
                    InsertDOCommand(programDataList, entry.T / 5, entry.DO);
                }
            }

            int programDataLength = programDataList.Sum(x => x.Length);
            // The placeholder is replaced by the total length minus the 8-byte header. For
            // example, one analog channel with one entry has a 12-byte body, so the total is 20
            // bytes and the length field is 12.
            programDataList[1] = BitConverter.GetBytes((UInt32)(programDataLength - 8));

            byte[] programData = new byte[programDataLength];

            int index = 0;
            foreach (var append in programDataList)
            {
                Buffer.BlockCopy(append, 0, programData, index, append.Length);
                index += append.Length;
            }

            return programData;
        }

        /// <summary>
        /// The two overloads differ only in the type of Vo. Both append 8 bytes per entry.
        /// </summary>
        private static void InsertAOCommand(List<byte[]> command, int smaples, Int16 Vo, int Vd)
        {
            command.Add(BitConverter.GetBytes((UInt16)smaples));
            command.Add(BitConverter.GetBytes(Vo));
            command.Add(BitConverter.GetBytes(Vd));
        }

        private static void InsertAOCommand(List<byte[]> command, int smaples, UInt16 Vo, int Vd)
        {
            command.Add(BitConverter.GetBytes((UInt16)smaples));
            command.Add(BitConverter.GetBytes(Vo));
            command.Add(BitConverter.GetBytes(Vd));
        }

        /// <summary>
        /// A digital entry is 4 bytes: a UInt16 sample count, the output byte and a zero pad byte.
        /// </summary>
        private static void InsertDOCommand(List<byte[]> command, int samples, byte value)
        {
            command.Add(BitConverter.GetBytes((UInt16)samples));
            command.Add(new byte[] { value, 0 });
        }
    }

    /// <summary>
    /// Simulates the controller without hardware. Acquire and Ping succeed only after Connect and
    /// before Disconnect.
    /// </summary>
    public class SoftwareAcquisitionControllerDriver : IAcquisitionControllerDriver
    {
        bool connected;
        SoftwareAcquisitionControllerSettings settings;

        public SoftwareAcquisitionControllerDriver(string settingsFolder, string configurationFile)
        {
            string error = MicroscopeCommon.Utilities.Json.TryLoadFromJsonFile(settingsFolder, configurationFile, out this.settings);
            if (error != null)
            {
                throw new Exception("Configuration file of software acquisition controller driver is not valid. " + error);
            }
            this.connected = false;
        }

        public DriverResult Acquire(AcquisitionCommand command)
        {
            // The delay is in milliseconds and runs before the connection check, so calls that
            // fail still wait.
            if (this.settings.Delay != 0)
            {
                System.Threading.Thread.Sleep(this.settings.Delay);
            }

            if (connected == false)
            {
                return new DriverResult("The acquisition controller device is not connected.");
            }

            return new DriverResult();
        }

        public DriverResult Connect()
        {
            if (this.settings.Delay != 0)
            {
                System.Threading.Thread.Sleep(this.settings.Delay);
            }

            connected = true;
            return new DriverResult();
        }

        public DriverResult Disconnect()
        {
            if (this.settings.Delay != 0)
            {
                System.Threading.Thread.Sleep(this.settings.Delay);
            }

            connected = false;
            return new DriverResult();
        }

        public DriverResult Ping()
        {
            if (settings.Delay != 0)
            {
                System.Threading.Thread.Sleep(this.settings.Delay);
            }

            if (connected == false)
            {
                return new DriverResult("The acquisition controller device is not connected.");
            }

            return new DriverResult();
        }

        /// <summary>
        /// Update does not sleep. It returns null when connected, and the error text otherwise.
        /// </summary>
        public string Update()
        {
            if (connected == false)
            {
                return "The acquisition controller device is not connected.";
            }

            return null;
        }


        public AcquisitionCommand GetNewAcquisitionCommand(int T)
        {
            return new AcquisitionCommand(T, 12, 12);
        }
    }

    /// <summary>
    /// Settings for TCP communication with PC object.
    /// </summary>
    public class RTC100AcquisitionControllerSettings
    {
        /// <summary>
        /// IP address of TCP server.
        /// </summary>
        [JsonRequired]
        public string IPAddress { get; set; }

        /// <summary>
        /// Port number of TCP sever.
        /// </summary>
        [JsonRequired]
        public Int32 Port { get; set; }

        /// <summary>
        /// JsonRequired makes deserialization fail when this or any other marked property is
        /// missing. Each AOVoltages entry must be a key of voltageRanges.
        /// </summary>
        [JsonRequired]
        public byte AOCount { get; set; }

        [JsonRequired]
        public List<string> AOVoltages { get; set; }

        [JsonRequired]
        public List<bool> AOOffsetEncoding { get; set; }

        [JsonRequired]
        public byte DOCount { get; set; }
    }

    /// <summary>
    /// Settings of simulated acquisition controller.
    /// </summary>
    class SoftwareAcquisitionControllerSettings
    {
        /// <summary>
        /// The delay is in milliseconds. Zero skips the sleep in every driver call.
        /// </summary>
        [JsonRequired]
        public int Delay { get; set; }
    }
}
