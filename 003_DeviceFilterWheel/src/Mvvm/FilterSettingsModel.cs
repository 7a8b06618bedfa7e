/*
 * Saved settings for one named filter, holding the wheel position it maps to, which is 1 for a new
 * entry.
 */
using Convert = System.Convert;
using Newtonsoft.Json;
using MicroscopeCommon.Mvvm;

namespace DeviceFilterWheel.Mvvm
{
    public class FilterSettingsModel : DeviceSettingsModel
    {
        public FilterSettingsModel(string name) : base(name)
        {
            Position = 1;
        }

        [JsonRequired]
        public int Position { get; set; }
    }
}
