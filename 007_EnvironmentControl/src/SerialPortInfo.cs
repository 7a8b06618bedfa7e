/*
 * Lists the serial ports of one device class through a WMI query. For each device, the PNP device
 * ID supplies the VID, the PID and a serial field, and the name supplies a "(COMn)" port. Devices
 * missing a VID, a PID or a port are dropped. A ManagementException ends the listing and returns
 * the entries collected so far, which may be none.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Text.RegularExpressions;

namespace EnvironmentControl
{
    // Serial Port Device Detector using VID and PID
    // One example of VID and PID: USB\VID_8086&PID_0001\5&3a3ce6e0&0&1
    // VID_8086 is the Vendor ID, PID_0001 is the Product ID
    // All serial port information can be listed in Windows Device Manager
    public class SerialPortInfo
    {
        public string COM { get; set; }
        public string VID { get; set; }
        public string PID { get; set; }
        public string SN { get; set; }

        private SerialPortInfo(string com, string vid, string pid, string serial)
        {
            COM = com;
            VID = vid;
            PID = pid;
            SN = serial;
        }

        public static List<SerialPortInfo> ListSerialPorts()
        {
            List<SerialPortInfo> serialPortInfoList = new List<SerialPortInfo>();

            try
            {
                // The searcher, the result collection and each object are all disposed by using
                // blocks.
                using (ManagementObjectSearcher mos = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_PnPEntity WHERE ClassGuid=\"{4d36e978-e325-11ce-bfc1-08002be10318}\""))
                using (ManagementObjectCollection moc = mos.Get())
                {
                    foreach (ManagementObject mo in moc)
                    {
                        using (mo)
                        {
                            SerialPortInfo info = ExtractSeialPortInfo(mo);
                            if (info != null)
                                serialPortInfoList.Add(info);
                        }
                    }
                }
            }
            catch (ManagementException)
            {
            }

            return serialPortInfoList;
        }

        // Extract serial Port Information from serial port management object
        private static SerialPortInfo ExtractSeialPortInfo(ManagementObject serialPort)
        {
            string vid = null;
            string pid = null;
            string serial = null;

            // Tracing the class comment's example "USB\VID_8086&PID_0001\5&3a3ce6e0&0&1", the
            // split gives USB, VID_8086, PID_0001, 5, and so on, so vid is "8086", pid is "0001"
            // and serial is "5".
            string[] deviceIdFields = ((string)serialPort["PNPDeviceID"]).Split(new char[] { '+', '&', '\\' });
            foreach (string field in deviceIdFields)
            {
                if (field.StartsWith("VID_"))
                {
                    vid = field.Substring(4);
                    continue;
                }
                if (field.StartsWith("PID_"))
                {
                    pid = field.Substring(4);
                    continue;
                }

                // Fields before both IDs are found, such as "USB", are skipped. The serial is the
                // first field after both; if none follows, serial stays null and the entry is
                // still returned.
                if (vid != null && pid != null)
                {
                    serial = field;
                    break;
                }
            }

            string name = (string)serialPort["Name"];
            // Matches a name such as "USB Serial Device (COM3)" and captures "COM3". The greedy
            // ".*" means the last parenthesized COM port wins.
            Regex regex = new Regex(".*\\((?<COMPort>COM[0-9]+)\\)");
            string com;
            if (regex.Match(name).Success)
            {
                com = regex.Match(name).Groups["COMPort"].Value;
            }
            else
            {
                com = null;
            }

            if (vid != null && pid != null && com != null)
                return new SerialPortInfo(com, vid, pid, serial);
            else
                return null;
        }
    }
}
