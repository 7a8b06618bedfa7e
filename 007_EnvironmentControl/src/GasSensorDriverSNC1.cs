/*
 * Polls a serial CO2 sensor and turns its text replies into a smoothed concentration. SendData
 * writes the configured request, and each incoming line is matched against a configurable regex.
 * The captured integer is divided by a factor and averaged over the newest samples, and the result
 * is published under a lock. ClearData sets the published value back to null, which also makes
 * Calibrate refuse to run.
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
    public class GasSensorDriverSNC1 : SerialPortDeviceDriver
    {
        /// <summary>
        /// Guards only the published concentration; the sample list is touched only inside
        /// IncomingData.
        /// </summary>
        private object updatingDataLock = new object();

        private Regex regexCO2Concentration;

        private int averagingCount;

        private string requestCO2;
        private int factorCO2;

        private double? concentrationCO2;

        /// <summary>
        /// Sliding window of scaled samples, at most averagingCount long.
        /// </summary>
        private List<double> concentrationsCO2 = new List<double>();

        public GasSensorDriverSNC1(                             
            int averagingCount,
            string requestCO2, 
            int factorCO2, 
            string regExCO2,
            string serialPortName) :
            base(
            new List<string>() { "0403", }, 
            new List<string>() { "6001", },
            new List<string>() { "SNC1" }, 
            serialPortName)
        {
            // With zero, each sample would be removed right after being added, and Average would
            // then throw on the empty list.
            if (averagingCount <= 0)
            {
                throw new ArgumentException("Argument averagingCount must be larger than zero.");
            }

            this.averagingCount = averagingCount;
            
            this.requestCO2 = requestCO2;
            this.factorCO2 = factorCO2;
            
            this.regexCO2Concentration = new Regex(regExCO2);
        }
        public double? ConcentrationCO2
        {
            get
            {
                lock (updatingDataLock)
                {
                    return this.concentrationCO2;
                }
            }
        }

        /// <summary>
        /// Returns null on success, or a message saying why calibration did not happen. It runs
        /// only with a live reading of at most 2, and then sends "G" through the base driver.
        /// </summary>
        public string Calibrate()
        {
            if (ConcentrationCO2==null)
            {
                return "Sensor not connected, calibration can not be executed.";
            }
            else if (ConcentrationCO2 > 2)
            {
                return "Sensor reading more than 1%, calibration cancelled.";
            }
            else
            {
                if (!base.Send("G"))
                {
                    return "Error while communicating with sensor, calibration failed.";
                }
            }

            return null;

        }

        protected override bool IncomingData(string data)
        {
            
            var matchCO2Concentration = this.regexCO2Concentration.Match(data);
            // The regex must define a named group CO2Conc holding an integer. For example, a raw
            // value of 4500 with factorCO2 1000 gives 4.5.
            if (matchCO2Concentration.Success && int.TryParse(matchCO2Concentration.Groups["CO2Conc"].Value, out var valueCO2Conc))
            {
                this.concentrationsCO2.Add((double)valueCO2Conc / this.factorCO2);
                // With averagingCount 20, the 21st sample pushes out the oldest, so the average
                // always covers the newest 20.
                if (this.concentrationsCO2.Count > this.averagingCount)
                {
                    this.concentrationsCO2.RemoveAt(0);
                }
                lock (updatingDataLock)
                {
                    this.concentrationCO2 = this.concentrationsCO2.Average();
                }
            }

            // The line is still passed on to the base class, and its result is returned.
            return base.IncomingData(data);
        }

        protected override void SendData()
        {
            // An empty request string skips sending, so nothing is written on that poll.
            if (this.requestCO2 != "")
            {
                base.Send(this.requestCO2);
            }
        }

        protected override void ClearData()
        {
            lock (updatingDataLock)
            {
                // Null tells ConcentrationCO2 callers that no reading is available.
                this.concentrationCO2 = null;
            }
            base.ClearData();
        }


    }
}
