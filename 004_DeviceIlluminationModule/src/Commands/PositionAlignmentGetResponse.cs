/*
 * Response holding a copy of one named position alignment setting, with its Z translation and
 * enable flag. The values are read from the model between Lock and Unlock, so all three come from
 * a single state.
 */
using MicroscopeCommon.Commands;
using DeviceIlluminationModule.Mvvm;
using MicroscopeCommon;

namespace DeviceIlluminationModule.Commands
{
    public class PositionAlignmentGetResponse : ResponseGeneric
    {
        public string Name { get; }
        public double TranslationZ { get; }
        public bool Enable { get; }

        public PositionAlignmentGetResponse(PositionAlignmentSettingsModel settings) : base((string)null)
        {
            settings.Lock();
            Name = settings.Name;
            TranslationZ = settings.TranslationZ;
            Enable = settings.Enable;
            settings.Unlock();
        }
    }
}
