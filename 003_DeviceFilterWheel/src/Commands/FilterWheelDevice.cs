using DeviceFilterWheel.Mvvm;

namespace DeviceFilterWheel.Commands
{
    /// <summary>
    /// JSON form of the "Move" command, resolved through the filter settings.
    /// </summary>
    public class CommandMove : MicroscopeCommon.Commands.CommandGeneric
    {
        // The name of the filter.
        [Newtonsoft.Json.JsonRequired]
        public string FilterName { get; set; }
        // If force is true, then the filter wheel is moved even if the target and the current positions are the same.
        public bool Force { get; set; }
   }
    /// <summary>
    /// JSON form of the "MoveTo" command. Position is the raw wheel position, and the driver checks
    /// its range.
    /// </summary>
    public class CommandMoveTo : MicroscopeCommon.Commands.CommandGeneric
    {
        [Newtonsoft.Json.JsonRequired]
        public int Position { get; set; }
        // If force is true, then the filter wheel is moved even if the target and the current positions are the same.
        public bool Force { get; set; }
    }
}
