using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Management; // Note: manually add System.Management to project references

namespace DeviceFilterWheel.Drivers
{
    /// <summary>
    /// Describes one serial port found through WMI. Instances exist only when a VID, a PID and a
    /// COM name were all found.
    /// </summary>
    class SerialPortInfo
    {
        /// <summary>Get the Port Name (COM Port).</summary>
        public string COM { get; }
        /// <summary>Vendor ID.</summary>
        public string VID { get; }
        /// <summary>Product ID.</summary>
        public string PID { get; }
        /// <summary>Serial Number.</summary>
        public string SN { get; }

        /// <summary>
        /// Private constructor.
        /// </summary>
        /// <param name="com">Port name (COM Port)</param>
        /// <param name="vid">Vendor ID</param>
        /// <param name="pid">Product ID</param>
        /// <param name="serial">Serial Number</param>
        private SerialPortInfo(string com, string vid, string pid, string serial)
        {
            COM = com;
            VID = vid;
            PID = pid;
            SN = serial;
        }

        /// <summary>
        /// Lists all serial ports on the system.
        /// </summary>
        /// <returns>A list of all serial ports</returns>
        public static List<SerialPortInfo> ListSerialPorts()
        {
            List<SerialPortInfo> serialPortList = new List<SerialPortInfo>();

            // device classGUID for serial ports from: https://msdn.microsoft.com/en-us/library/ff553426(v=vs.85).aspx
            string query = "SELECT * FROM Win32_PnPEntity WHERE ClassGuid=\"{4d36e978-e325-11ce-bfc1-08002be10318}\"";

            // A WMI query failure is swallowed, so callers get an empty or partial list rather
            // than an exception.
            try
            {
                using (ManagementObjectSearcher moSearcher = new ManagementObjectSearcher("root\\CIMV2", query))
                using (ManagementObjectCollection moCollection = moSearcher.Get())
                {
                    foreach (ManagementObject mo in moCollection)
                    {
                        using (mo)
                        {
                            SerialPortInfo info = GetSerialPortInfo(mo);
                            // Devices without a USB VID/PID or without a "(COMx)" suffix in their
                            // name are skipped.
                            if (info != null)
                                serialPortList.Add(info);
                        }
                    }
                }
            }
            catch (ManagementException)
            {
            }

            return serialPortList;
        }

        /// <summary>
        /// Queries the management object for serial port information.
        /// </summary>
        /// <param name="serialPort">Management object representing a serial port.</param>
        /// <returns>Serial port information</returns>
        private static SerialPortInfo GetSerialPortInfo(ManagementObject serialPort)
        {

            string vid = null;    // vendor id
            string pid = null;    // product id
            string serial = null; // serial number
            string com = null;    // COM port

            // PNPDeviceID has the pattern "BLA\VID_%4u&PID_%4u\%u"
            foreach (string s in serialPort.GetPropertyValue("PNPDeviceID").ToString().Split('+', '&', '\\'))
            {
                if (s.StartsWith("VID_"))
                    vid = s.Substring(4);
                else if (s.StartsWith("PID_"))
                    pid = s.Substring(4);
                else if (vid != null && pid != null)
                {
                    serial = s; // just take the next token
                    break;
                }
            }

            // Name has the pattern ???_(COMPort)
            string name = serialPort.GetPropertyValue("Name").ToString();
            // The greedy ".*" makes the match use the last "(COMn)" group in the name, so "Port
            // (x) (COM3)" gives "COM3".
            Regex r = new Regex(@".*\((?<COMPort>COM[0-9]+)\)");
            Match m = r.Match(name);
            if (m.Success)
                com = m.Groups["COMPort"].Value;

            // create and fill structure
            if (vid != null && pid != null && com != null)
            {
                SerialPortInfo info = new SerialPortInfo(com, vid, pid, serial);
                return info;
            }

            return null;
        }

    }
}
