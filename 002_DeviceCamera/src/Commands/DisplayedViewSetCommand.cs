/*
 * Command that carries one required integer, View, naming the view to display.
 */
using MicroscopeCommon.Commands;

using Newtonsoft.Json;


namespace DeviceCamera.Commands
{
    public class DisplayedViewSetCommand : CommandGeneric
    {
        [JsonRequired]
        public int View { get; set; }
    }
}
