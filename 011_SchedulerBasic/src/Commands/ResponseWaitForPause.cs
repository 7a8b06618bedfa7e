using MicroscopeCommon.Commands;

namespace SchedulerBasic.Commands
{
    /// <summary>Response for wait for pause command</summary>
    internal class ResponseWaitForPause : ResponseGeneric
    {
        /// <summary>XYZ position of stage before pause</summary>
        public string Position { get; }
        /// <summary>Time point of the current time point</summary>
        public int TimePoint { get; }
        /// <summary>Wait for pause timeout</summary>
        public bool Timeout { get; }

        /// <summary>Constructor that sets parameters</summary>
        /// <param name="position">XYZ position of stage before pause</param>
        /// <param name="timePoint">Time point of the current time point</param>
        /// <param name="timeout">Wait for pause timeout</param>
        public ResponseWaitForPause(string position, int timePoint, bool timeout) : base((string)null)
        {
            // Passing null to the base marks this as a response without an error.
            TimePoint = timePoint;
            Position = position;
            Timeout = timeout;
        }

        /// <summary>Constructor that sets error message parameter</summary>
        /// <param name="errorMessage">Error message</param>
        public ResponseWaitForPause(string errorMessage) : base(errorMessage)
        {
            // The error form carries neutral values, so callers should check the error before
            // reading the position, time point or timeout.
            TimePoint = 0;
            Position = null;
            Timeout = false;
        }
    }
}
