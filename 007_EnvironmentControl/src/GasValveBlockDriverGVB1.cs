/*
 * Drives a gas valve block over a serial port. SetCO2Flow and SetN2Flow clamp a percentage and
 * send it as a command, and SendData sends "S". IncomingData parses each reply into CO2 flow, N2
 * flow and lid state, which are exposed through nullable read-only properties and cleared to null
 * by ClearData.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace EnvironmentControl
{
    public class GasValveBlockDriverGVB1 : SerialPortDeviceDriver, IGasValveBlockDriver
    {
        /// <summary>
        /// A reply must contain all three fields as unsigned integers in this order, for example
        /// "CO2 1500 N2 300 LID 1". Text around the match is ignored because the pattern is not
        /// anchored.
        /// </summary>
        private Regex regexParseData = new Regex("CO2 (?<CO2>[0-9]+) N2 (?<N2>[0-9]+) LID (?<LID>[0-9]+)");

        private object updatingDataLock = new object();


        private int? flowCO2;

        private int? flowN2;

        private bool? lidStatus;

        public GasValveBlockDriverGVB1(string serialPortName) : base(new List<string>() { "2A03", "2341" }, new List<string>() { "0043" }, null, serialPortName)
        {
        }

        public int? FlowCO2 => flowCO2;

        public int? FlowN2 => flowN2;

        public bool? LidStatus => lidStatus;

        public void SetCO2Flow(double flowCO2)
        {
            if (flowCO2 > 100)
            {
                flowCO2 = 100;
            } 
            if (flowCO2 < 0)
            {
                flowCO2 = 0;
            }
            if (Connected)
            {
                // The percentage is sent in hundredths: 37.456 becomes 3745.6 and is rounded to
                // "CO2 3746". The clamp keeps the number between 0 and 10000, and nothing is sent
                // while disconnected.
                Send("CO2 " + Math.Round(flowCO2 * 100,0));
            }
        }

        public void SetN2Flow(double flowN2)
        {
            if (flowN2 > 100)
            {
                flowN2 = 100;
            }
            if (flowN2 < 0)
            {
                flowN2 = 0;
            }
            if (Connected)
            {
                Send("N2 " + Math.Round(flowN2 * 100, 0));
            }
        }

        protected override bool IncomingData(string data)
        {
            Match m = regexParseData.Match(data);

            int parsedCO2;
            int parsedN2;
            int parsedLID;

            // A failed match, a number too large for int or a LID other than 0 or 1 clears all
            // three values to null, so a bad line does not leave the earlier readings in place.
            if (m.Success
                && int.TryParse(m.Groups["CO2"].Value, out parsedCO2)
                && int.TryParse(m.Groups["N2"].Value, out parsedN2)
                && int.TryParse(m.Groups["LID"].Value, out parsedLID)
                && (parsedLID == 0 || parsedLID == 1))
            {
                // All three fields are written together under one lock.
                lock (updatingDataLock)
                {
                    flowCO2 = parsedCO2;
                    flowN2 = parsedN2;
                    lidStatus = parsedLID == 1;
                }
            }
            else
            {
                lock (updatingDataLock)
                {
                    flowCO2 = null;
                    flowN2 = null;
                    lidStatus = null;
                }
            }

            // Returns true for every line, whether it matched or not.
            return true;
        }

        protected override void ClearData()
        {
            flowCO2 = null;

            flowN2 = null;

            lidStatus = null;
        }

        protected override void SendData()
        {
            Send("S");
        }
    }
}
