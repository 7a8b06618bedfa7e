/*
 * Holds four scanner offsets tied to one branch. IlluminationModuleDevice keys these by Branch and
 * rejects duplicate branches. When a preset of that branch is set, all four values become its
 * current scanner offsets, overriding the per-scanner lists.
 */
using Newtonsoft.Json;

namespace DeviceIlluminationModule.Devices
{
    public class OffsetsBase
    {
        [JsonRequired]
        public int Branch { get; set; }
        [JsonRequired]
        public double Scanner1Offset { get; set; }
        [JsonRequired]
        public double Scanner2Offset { get; set; }
        [JsonRequired]
        public double Scanner3Offset { get; set; }
        [JsonRequired]
        public double Scanner4Offset { get; set; }
        /// <summary>
        /// Field-by-field copy; every member is a value type.
        /// </summary>
        public OffsetsBase Clone()
        {
            return new OffsetsBase()
            {
                Branch = Branch,
                Scanner1Offset = Scanner1Offset,
                Scanner2Offset = Scanner2Offset,
                Scanner3Offset = Scanner3Offset,
                Scanner4Offset = Scanner4Offset
            };
        }
    }
}
