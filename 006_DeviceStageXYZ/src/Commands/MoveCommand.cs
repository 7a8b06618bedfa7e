/*
 * Carries a JSON move request: a required position name, plus an optional z-stack name, plane
 * index and offset list.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace DeviceStageXYZ.Commands
{
    public class MoveCommand
    {
        [JsonRequired]
        public string Name { get; set; }
        public string ZStackName { get; set; }
        public int? Plane { get; set; }
        public List<double> Offset { get; set; }
    }
}
