/*
 * Applies a partial update to a named position. Only the coordinates and skip flag present in the
 * JSON request overwrite the stored settings, and they are written while the settings are locked.
 */
using Newtonsoft.Json;
using DeviceStageXYZ.Mvvm;

namespace DeviceStageXYZ.Commands
{
    public class PositionSetCommand : MicroscopeCommon.Commands.CommandGeneric
    {
        [JsonRequired]
        public string Name { get; set; }
        public double? PositionX { get; set; }
        public double? PositionY { get; set; }
        public double? PositionZ { get; set; }
        public bool? SkipPosition { get; set; }

        public void SetPosition(PositionSettingsModel settings)
        {
            settings.Lock();
            if (PositionX.HasValue)
            {
                settings.PositionX = PositionX.Value;
            }
            if (PositionY.HasValue)
            {
                settings.PositionY = PositionY.Value;
            }
            if (PositionZ.HasValue)
            {
                settings.PositionZ = PositionZ.Value;
            }
            // This is computed before the assignment below, because the old flag is gone
            // afterward. It is true only when a supplied flag differs from the stored one.
            bool skipPositionUpdated = SkipPosition.HasValue && settings.SkipPosition != SkipPosition.Value;
            if (SkipPosition.HasValue)
            {
                settings.SkipPosition = SkipPosition.Value;
            }
            // The position is marked modified even when the request supplies no fields.
            settings.Modified = true;
            settings.Unlock();
            // The collection-wide Modified flag is set only for a real skip-flag change, and only
            // after Unlock.
            if (skipPositionUpdated)
            {
                settings.SettingsCollection.Modified = true;
            }
        }
    }
}
