/*
 * Holds a required, string-keyed dictionary of error integrals read from JSON.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace EnvironmentControl
{
    public class PIDEIntegrals
    {
        [JsonRequired]
        public Dictionary<string, double> EIntegrals;
    }
}
