/*
 * Holds PID tuning values filled by Newtonsoft.Json. Every field is marked JsonRequired, so
 * deserialization throws if any key is missing.
 */
using Newtonsoft.Json;

namespace EnvironmentControl
{
    // Container of PID settings which can be directly deserialized from JSON
    public class PIDSettings
    {
        [JsonRequired]
        public double FlowFull;
        [JsonRequired]
        public double Kp;
        [JsonRequired]
        public double Ki;
        [JsonRequired]
        public double Kd;
        [JsonRequired]
        public double IntegrationThresholdMin;
        [JsonRequired]
        public double IntegrationThresholdMax;
        [JsonRequired]
        public double IntegrationDependentGasErrorThreshold;
        [JsonRequired]
        public int IntegrationDelay;
    }
}
