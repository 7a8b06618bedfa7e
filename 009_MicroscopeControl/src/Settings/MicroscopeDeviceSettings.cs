/*
 * Holds one device entry of the settings, with a check of which optional fields may be combined.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace MicroscopeControl.Settings
{
    public class MicroscopeDeviceSettings
    {
        [JsonRequired] public string DeviceName { get; set; }
        [JsonRequired] public string DeviceLabel { get; set; }
        [JsonRequired] public string DeviceType { get; set; }
        public bool Show { get; set; } = true;

        public string PanelType { get; set; }
        public string WindowType { get; set; }

        public int? Column { get; set; }
        public string Tab { get; set; }

        /// <summary>
        /// Returns the first broken rule, or null: exactly one of PanelType and WindowType must be
        /// set, a panel needs a Tab, and Column may not exceed 3. For example, a panel with Tab
        /// "Stage" and Column 2 passes.
        /// </summary>
        public string Error()
        {
            if (PanelType == null && WindowType == null)
                return "PanelType or WindowType must be set.";
            else if (PanelType != null && WindowType != null)
                return "Only PanelType or WindowType but not both must be set.";
            else if (PanelType != null && this.Tab == null)
                return "Tab must be set when PanelType is set.";
            else if (this.Column != null && this.Column > 3)
                return "Column must be smaller than 3.";
            return null;

        }
    }
}
