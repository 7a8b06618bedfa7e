/*
 * Holds the CO2 and O2 set points and whether each gas is controlled, all of them required in
 * JSON, and builds a text key from whichever gases are enabled.
 */
using Newtonsoft.Json;

namespace EnvironmentControl
{
    public class GasSettings
    {
        [JsonRequired]
        public double SetCO2;

        [JsonRequired]
        public double SetO2;

        [JsonRequired]
        public bool ControlCO2;

        [JsonRequired]
        public bool ControlO2;

        /// <summary>
        /// Example: with both gases enabled and set points 5 and 20, the key is "CO2_5.0_O2_20.0".
        /// </summary>
        public string GenerateKey()
        {
            string set = "";
            if (ControlCO2)
            {
                set += $"CO2_{SetCO2.ToString("F1")}";
            }
            if (ControlCO2 && ControlO2)
            {
                set += "_";
            }
            if (ControlO2)
            {
                set += $"O2_{SetO2.ToString("F1")}";
            }
            return set;
        }
    }
}
