using Newtonsoft.Json;

namespace DeviceStageXYZ.Drivers
{
    /// <summary>
    /// Stage XYZ software settings.
    /// </summary>
    internal class SoftwareStageXYZSettings
    {
        /// <summary>
        /// Milliseconds slept before each simulated operation; 0 disables the wait.
        /// </summary>
        [JsonRequired]
        public int Delay
        {
            get;
            set;
        }
    }
}
