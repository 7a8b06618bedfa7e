/*
 * Builds a success response, with a null error message, that holds a snapshot of one position's
 * name, X, Y, Z and skip flag.
 */
using MicroscopeCommon.Commands;
using DeviceStageXYZ.Mvvm;

namespace DeviceStageXYZ.Commands
{
    public class PositionGetResponse : ResponseGeneric
    {
        public PositionGetResponse(PositionSettingsModel settings) : base((string)null)
        {
            // All five values are copied in a single locked section rather than in separate
            // unlocked reads.
            settings.Lock();
            Name = settings.Name;
            PositionX = settings.PositionX;
            PositionY = settings.PositionY;
            PositionZ = settings.PositionZ;
            SkipPosition = settings.SkipPosition;
            settings.Unlock();

        }

        public string Name { get; set; }
        public double PositionX { get; set; }
        public double PositionY { get; set; }
        public double PositionZ { get; set; }
        public bool SkipPosition { get; set; }
    }
}
