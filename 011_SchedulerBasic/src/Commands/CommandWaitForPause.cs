using MicroscopeCommon.Commands;

namespace SchedulerBasic.Commands
{
    /// <summary>Command to wait for pause</summary>
    public class CommandWaitForPause : CommandGeneric
    {
        /// <summary>Wait for pause timeout [ms]</summary>
        public int Timeout { get; set; }
    }
}
