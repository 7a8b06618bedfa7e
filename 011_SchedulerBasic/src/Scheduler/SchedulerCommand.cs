
namespace SchedulerBasic.Scheduler
{
    /// <summary>Commands to control the behaviour of the scheduler service</summary>
    public enum SchedulerCommand
    {
        /// <summary>Scheduler is ready to execute a new command</summary>
        Ready,
        /// <summary>Start time lapse scheduler</summary>
        TimeLapse,
        /// <summary>Scheduler is busy executing the current command</summary>
        Busy
    };
}
