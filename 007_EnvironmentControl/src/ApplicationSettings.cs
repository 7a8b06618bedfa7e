/*
 * Holds the CO2 sensor, O2 sensor and gas valve block settings read from JSON. Json.NET rejects
 * the file if any [JsonRequired] field is absent, but the three COM port names may be left out and
 * then stay null.
 */
using Newtonsoft.Json;

namespace EnvironmentControl
{
    public class ApplicationSettings
    {
        [JsonRequired]
        public string DriverCO2Sensor;

        [JsonRequired]
        public string RequestCO2;

        [JsonRequired]
        public string RegExCO2;

        [JsonRequired]
        public int FactorCO2;

        public string COMCO2;

        [JsonRequired]
        public string DriverO2Sensor;

        [JsonRequired]
        public string RequestO2;

        [JsonRequired]
        public string RegExO2;

        [JsonRequired]
        public int FactorO2;

        public string COMO2;


        [JsonRequired]
        public string DriverGasValveBlock;

        public string COMGasValveBlock;
    }
}
