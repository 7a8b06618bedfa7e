
namespace SchedulerBasic.Scheduler
{
    /// <summary>Possible status information for the scheduler service</summary>
    public enum SchedulerStatus
    {
        /// <summary>Nothing is happening</summary>
        Ready,
        /// <summary>Time lapse scheduler is acquiring</summary>
        Acquiring,
        /// <summary>Photomanipulation is in progress</summary>
        Photomanipulation,
        /// <summary>Time lapse scheduler is waiting</summary>
        Waiting,
        /// <summary>Time lapse scheduler is paused</summary>
        Paused,
        /// <summary>Acquisition error</summary>
        Error
    };
}
