/*
 * Response holding a copy of one named illumination setting, with three translations and two
 * rotations. It is built either from a settings model or from explicit values. Both constructors
 * pass no error message to the base class.
 */
using MicroscopeCommon.Commands;
using DeviceIlluminationModule.Mvvm;
using MicroscopeCommon;

namespace DeviceIlluminationModule.Commands
{
    public class IlluminationGetResponse : ResponseGeneric
    {
        public string Name { get; }
        public double TranslationX { get; }
        public double RotationX { get; }
        public double TranslationY { get; }
        public double TranslationZ { get; }
        public double RotationZ { get; }

        public IlluminationGetResponse(IlluminationSettingsModel settings) : base((string)null)
        {
            // The values are read between Lock and Unlock, so the copy reflects a single state of
            // the model rather than a mix of old and new values.
            settings.Lock();
            Name = settings.Name;
            TranslationX = settings.TranslationX;
            RotationX = settings.RotationX;
            TranslationY = settings.TranslationY;
            TranslationZ = settings.TranslationZ;
            RotationZ = settings.RotationZ;
            settings.Unlock();
        }
        /// <summary>
        /// Builds the same response from plain values, with no model and no locking.
        /// </summary>
        public IlluminationGetResponse(string name,
            double translationX, double rotationX, double translationY, double translationZ, double rotationZ) : base((string)null)
        {
            Name = name;
            TranslationX = translationX;
            RotationX = rotationX;
            TranslationY = translationY;
            TranslationZ = translationZ;
            RotationZ = rotationZ;
        }
    }
}
