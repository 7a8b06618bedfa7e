/*
 * Holds filter wheel driver configuration read from JSON; JsonRequired makes loading fail when a
 * marked property is missing.
 */
using Newtonsoft.Json;

namespace DeviceFilterWheel.Drivers
{
    class MAC6000FilterWheelSettings
    { 
        [JsonRequired]
        public string IPAddress { get; set; }
        [JsonRequired]
        public int FilterWheel { get; set;}

    }
    class SoftwareFilterWheelSettings
    {
        [JsonRequired]
        public int FilterCount { get; set; }
        /// <summary>
        /// Milliseconds the software driver sleeps before each call; zero skips the sleep.
        /// </summary>
        [JsonRequired]
        public int Delay { get; set; }
        /// <summary>
        /// A Move to this position returns a simulated error and leaves the wheel where it was.
        /// </summary>
        [JsonRequired]
        public int CommandErrorPosition { get; set; }
        [JsonRequired]
        public int DeviceErrorPosition { get; set; }
    }
}
