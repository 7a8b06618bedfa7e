/*
 * Applies the same pattern to O2. It polls with a configurable request, matches replies against a
 * regex, parses the O2Conc group as a double and divides it by factorO2. The average of the newest
 * averagingCount samples is published under a lock, and ClearData resets the published value to
 * null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace EnvironmentControl
{
    /// <summary>
    /// Sensor driver
    /// </summary>
    public class GasSensorDriverSNO1 : SerialPortDeviceDriver
    {
        private object updatingDataLock = new object();

        private Regex regexO2Concentration;

        private int averagingCount;

        private string requestO2;
        private int factorO2;

        private double? concentrationO2;
        
        private List<double> concentrationsO2 = new List<double>();

        public GasSensorDriverSNO1(  
            int averagingCount,
            string requestO2,
            int factorO2,
            string regExO2,
            string serialPortName) :
            base(
            new List<string>() { "0403", }, 
            new List<string>() { "6001", },
            new List<string>() { "SNO1" }, 
            serialPortName)
        {
            // With zero, each sample would be removed right after being added, leaving Average
            // with an empty list, which throws.
            if (averagingCount <= 0)
            {
                throw new ArgumentException("Argument averagingCount must be larger than zero.");
            }

            this.averagingCount = averagingCount;

            this.requestO2 = requestO2;
            this.factorO2 = factorO2;

            this.regexO2Concentration = new Regex(regExO2);
        }

        public double? ConcentrationO2
        {
            get
            {
                lock (updatingDataLock)
                {
                    return this.concentrationO2;
                }
            }
        }

        protected override bool IncomingData(string data)
        {
            var matchO2Concentration = this.regexO2Concentration.Match(data);
            // Parsing as a double accepts fractional raw values and follows the current culture's
            // decimal separator. For example, "20.9" with factorO2 1 gives 20.9.
            if (matchO2Concentration.Success && double.TryParse(matchO2Concentration.Groups["O2Conc"].Value, out var valueO2Conc))
            {
                this.concentrationsO2.Add(valueO2Conc / this.factorO2);
                if (this.concentrationsO2.Count > this.averagingCount)
                {
                    this.concentrationsO2.RemoveAt(0);
                }
                lock (updatingDataLock)
                {
                    this.concentrationO2 = this.concentrationsO2.Average();
                }
            }
            // Returns true for every line, matched or not, without passing the line on to the base
            // class.
            return true;
        }

        protected override void SendData()
        {
            // An empty request string means nothing is written on that poll.
            if (this.requestO2 != "")
            {
                base.Send(this.requestO2);
            }
        }

        protected override void ClearData()
        {
            lock (updatingDataLock)
            {
                // Readers see null until the next matched reply.
                this.concentrationO2 = null;
            }
            base.ClearData();
        }


    }
}
