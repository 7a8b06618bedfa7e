/*
 * Command that updates a named illumination setting using only the values the caller supplies. Any
 * null field leaves the model's current value unchanged. SetIllumination applies the values under
 * the model's lock and marks the model as modified. SetDevice travels in the payload but is not
 * read by SetIllumination.
 */
using MicroscopeCommon.Commands;
using Newtonsoft.Json;
using DeviceIlluminationModule.Mvvm;
using MicroscopeCommon;

namespace DeviceIlluminationModule.Commands
{
    public class IlluminationSetCommand : CommandGeneric
    {
        [JsonRequired]
        public string Name { get; set; }
        public double? TranslationX { get; set; }
        public double? RotationX { get; set; }
        public double? TranslationY { get; set; }
        public double? TranslationZ { get; set; }
        public double? RotationZ { get; set; }
        public bool SetDevice { get; set; }

        public void SetIllumination(IlluminationSettingsModel settings)
        {
            settings.Lock();

            if (TranslationX.HasValue)

                settings.TranslationX = TranslationX.Value;

            if (RotationX.HasValue)

                settings.RotationX = RotationX.Value;

            if (TranslationY.HasValue)

                settings.TranslationY = TranslationY.Value;

            if (TranslationZ.HasValue)

                settings.TranslationZ = TranslationZ.Value;

            if (RotationZ.HasValue)

                settings.RotationZ = RotationZ.Value;

            // Modified is set even when every optional field is null, so an update that changes
            // nothing still flags the model.
            settings.Modified = true;

            settings.Unlock();
        }
    }
}
