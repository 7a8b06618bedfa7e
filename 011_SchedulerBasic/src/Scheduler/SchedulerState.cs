/*
 * Immutable snapshots of a scheduler's status, built only through the static factories, since the
 * constructor is private. Each factory fills only the fields that matter for its status and leaves
 * the others null. For example, Waiting carries a time point and remaining time but no position,
 * and Error carries only the message.
 */
namespace SchedulerBasic.Scheduler
{
    public class SchedulerState
    {
        private SchedulerState(
            SchedulerStatus status,
            string errorMessage,
            int? timePoint,
            string position,
            double? waitingTime)
        {
            Status = status;
            ErrorMessage = errorMessage;
            TimePoint = timePoint;
            Position = position;
            // The waitingTime argument is stored as RemainingTime, so both Waiting and Paused
            // report their time left through that one property.
            RemainingTime = waitingTime;
        }

        public SchedulerStatus Status { get; }
        public string ErrorMessage { get; }
        public int? TimePoint { get; }
        public string Position { get; }
        public double? RemainingTime { get; }

        public static SchedulerState Ready()
        {
            return new SchedulerState(SchedulerStatus.Ready, null, null, null, null);
        }

        public static SchedulerState Acquiring(int? timePoint = null, string position = null)
        {
            return new SchedulerState(SchedulerStatus.Acquiring, null, timePoint, position, null);
        }

        public static SchedulerState Photomanipulation(int? timePoint, string position)
        {
            return new SchedulerState(SchedulerStatus.Photomanipulation, null, timePoint, position, null);
        }

        public static SchedulerState Waiting(int? timePoint, double? waitingTime)
        {
            return new SchedulerState(SchedulerStatus.Waiting, null, timePoint, null, waitingTime);
        }

        /// <summary>
        /// An error state keeps no time point, position or remaining time, so readers must not
        /// expect progress data alongside the message.
        /// </summary>
        public static SchedulerState Error(string errorMessage)
        {
            return new SchedulerState(SchedulerStatus.Error, errorMessage, null, null, null);
        }

        /// <summary>
        /// Paused is the only state that can hold a position and a remaining time together, so it
        /// can capture either an acquisition or a wait that was interrupted.
        /// </summary>
        public static SchedulerState Paused(int? timePoint, string position = null, double? remainingTime = null)
        {
            return new SchedulerState(SchedulerStatus.Paused, null, timePoint, position, remainingTime);
        }
    }
}
