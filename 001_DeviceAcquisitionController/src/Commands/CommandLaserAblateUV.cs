/*
 * Ablation command payload; Json.NET rejects input lacking the integer PulseCount.
 */
using Newtonsoft.Json;

namespace DeviceAcquisitionController.Commands
{
    public class CommandLaserAblateUV
    {
        [JsonRequired]
        public int PulseCount {  get; set; }
    }
}
