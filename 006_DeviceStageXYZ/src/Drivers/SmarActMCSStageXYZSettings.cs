using Newtonsoft.Json;


namespace DeviceStageXYZ.Drivers
{
    /// <summary>
    /// SmarAct MCS settings.
    /// </summary>
    public class SmarActMCSStageXYZSettings
    {
        /// <summary>
        /// Must parse as an IP address; host names are rejected by the driver constructor.
        /// </summary>
        [JsonRequired]
        public string IPAddress
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the port.
        /// </summary>
        /// <value>The port.</value>
        [JsonRequired]
        public int Port
        {
            // Checked to lie in 0 to 65535 when the driver is constructed.
            get;
            set;
        }

        /// <summary>
        /// Selected controller. Must be either "MCS" or "MCS2"
        /// </summary>
        [JsonRequired]
        public string Controller
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the reverse reference direction of each axis.
        /// </summary>
        [JsonRequired]
        public bool[] ReverseRefDirection { get; set; }

        /// <summary>
        /// Hold time of the MCS controller after the referencing move
        /// </summary>
        public int[] HoldTimes { get; set; } = new int[] {100, 100, 100};

        /// <summary>
        /// Order in which the reference marks are processed. Must be either "XYZ" or "ZYX"
        /// </summary>
        [JsonRequired]
        public string ReferenceOrder
        {
            get;
            set;
        }
    }
}
