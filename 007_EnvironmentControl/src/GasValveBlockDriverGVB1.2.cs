/*
 * Drives a valve block over serial by polling. SendData sends "PV" and waits up to 1000 for a
 * reply. IncomingData keeps the latest line containing "PV", which SendData then splits into the
 * lid state and the two flows. Flow set points are written as text commands. A failed send, a true
 * WaitResponse result or repeated bad replies end the connection through TriggerDisconnect.
 */
using System;
using System.IO.Ports;
using System.Linq;

namespace EnvironmentControl
{
    class GasValveBlockDriverGVB1_2 : SerialPortDeviceDriver, IGasValveBlockDriver
    {
        /// <summary>
        /// Counts consecutive unusable replies and is reset by every good reply.
        /// </summary>
        private int failureCounterResponse;
        private string data = "";
        

        public GasValveBlockDriverGVB1_2(string serialPortName) :
            base(new System.Collections.Generic.List<string>() { "24B3", "2341" }, new System.Collections.Generic.List<string>() { "804A", "0043" }, new System.Collections.Generic.List<string>() { "GVB1" }, serialPortName)
        {
            this.failureCounterResponse = 0;
        }

        public int? FlowCO2 { get; set; }
        
        public int? FlowN2 { get; set; }

        public bool? LidStatus { get; set; }

        protected override bool IncomingData(string data)
        {
            if (data.Contains("PV"))
            {
                this.data = data;
            }

            return base.IncomingData(data);
        }


        protected override void SendData()
        {

            // Cleared before each request so that an older reply is never parsed again.
            this.data = "";
            if (!base.Send("PV"))
            {
                this.TriggerDisconnect();
                return;
            }

            bool dataReceived;
            if (this.WaitResponse(1000, "", out dataReceived))
            {
                this.TriggerDisconnect();

                return;
            }
            // Reply is semicolon separated; fields 3, 4 and 5 are lid, CO2 flow and N2 flow. A
            // truncated or corrupted reply counts as a missed one.
            string[] values = dataReceived ? this.data.Split(';') : new string[0];
            int flowCO2 = 0, flowN2 = 0;
            if (values.Length < 6 || !int.TryParse(values[4], out flowCO2) || !int.TryParse(values[5], out flowN2))
            {
                // The counter is checked before it is incremented, so five bad replies in a row
                // are tolerated and the sixth disconnects.
                if (this.failureCounterResponse >= 5)
                {
                    this.TriggerDisconnect();
                    return;
                }
                this.failureCounterResponse++;
                return;
            }
            this.failureCounterResponse = 0;

            // Only the exact text "1" reads as true; anything else reads as false.
            this.LidStatus = values[3] == "1" ? true:false;
            this.FlowCO2 = flowCO2;
            this.FlowN2 = flowN2;
            
        }

        public void SetCO2Flow(double flow)
        {
            // The "00.0" format pads and rounds to one decimal, so 5 becomes "FSC 05.0" and 12.34
            // becomes "FSC 12.3".
            this.Send("FSC " + flow.ToString("00.0"));
        }

        public void SetN2Flow(double flow)
        {
            this.Send("FSO " + flow.ToString("00.0"));
        }
    }
}
