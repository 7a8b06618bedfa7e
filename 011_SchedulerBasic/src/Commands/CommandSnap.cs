using MicroscopeCommon.Commands;

namespace SchedulerBasic.Commands
{
    /// <summary>Command to snap</summary>
    public class CommandSnap : CommandGeneric
    {
        /// <summary>Illumination 1 state, false = off, true = on, null = do not change</summary>
        public bool? Illumination1 { get; set; }
        /// <summary>Illumination 2 state, false = off, true = on, null = do not change</summary>
        public bool? Illumination2 { get; set; }
        /// <summary>Fast display is selected</summary>
        public bool Fast { get; set; }
    }
}
