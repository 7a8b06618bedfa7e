/*
 * Command that applies an optional Z translation and an optional enable flag to a named position
 * alignment setting under the model's lock. The model is always marked as modified.
 */
using DeviceIlluminationModule.Mvvm;
using Newtonsoft.Json;
using MicroscopeCommon.Commands;
using MicroscopeCommon;

namespace DeviceIlluminationModule.Commands
{
    public class PositionAlignmentSetCommand : CommandGeneric
    {
        [JsonRequired]
        public string Name { get; set; }
        public double? TranslationZ { get; set; }
        public bool? Enable { get; set; }

        public void SetPositionAlignment(PositionAlignmentSettingsModel settings)
        {
            settings.Lock();

            if (TranslationZ.HasValue)

                settings.TranslationZ = TranslationZ.Value;

            // The comparison must come before the assignment, because the old value is lost
            // afterwards. For example, sending Enable=true to a model that is already enabled
            // gives false here.
            bool enableChanged = Enable.HasValue && settings.Enable != Enable.Value;

            if (Enable.HasValue)

                settings.Enable = Enable.Value;

            settings.Modified = true;

            settings.Unlock();

            // Only a real change of Enable marks the owning collection as modified, and this
            // happens after the model's lock is released.
            if (enableChanged)

                settings.SettingsCollection.Modified = true;
        }
    }
}
