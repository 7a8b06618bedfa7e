/*
 * Paces repeated time points at a fixed interval, measured with Stopwatch ticks. Callers
 * alternate: InitializeTimePoint once, then call WaitTimePoint repeatedly until it returns true,
 * then initialize again. While far from the deadline, each call sleeps about 200 ms and updates
 * RemainingTime, so the caller can poll and pause. Near the deadline it sleeps briefly and then
 * spins for precision. Each deadline normally advances by exactly one interval from the previous
 * one, but after an overrun it is re-based on the current time.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace SchedulerBasic.Scheduler
{
    class SchedulerTimer
    {
        /// <summary>
        /// Stays true until the first WaitTimePoint records the baseline timestamp, and until then
        /// InitializeTimePoint reports a zero wait.
        /// </summary>
        private bool firstTimePoint = true;
        /// <summary>
        /// Enforces the Initialize/Wait alternation: InitializeTimePoint sets this flag and a
        /// completed WaitTimePoint clears it.
        /// </summary>
        private bool timePointInitialized = false;
        private bool resetTimestamp = false;
        private long lastTimePointTimestamp = 0;
        private double timeInterval = 0;

        public double RemainingTime { get; private set; } = 0d;

        public bool InitializeTimePoint(double timeInterval)
        {
            if (timeInterval < 0.1)
                throw new ArgumentException("Argument timeInterval must be larger or equal to 0.1 second.");

            if (timePointInitialized)
                throw new Exception("Time point has been already intialized.");

            // Gives the seconds left until the previous timestamp plus the interval. With an
            // interval of 1.0 and 1.3 s elapsed, this is -0.3, so the deadline was missed.
            var waitTime = firstTimePoint ? 0 : GetRemainingTime(timeInterval);

            // Reset timestamp if missed the scheduled time
            if (waitTime < 0)
            {
                // With this flag set, the next completed wait re-bases the schedule on the current
                // time instead of trying to catch up on missed points.
                resetTimestamp = true;
                this.timeInterval = timeInterval;
                RemainingTime = waitTime;
                timePointInitialized = true;
                return false;
            }
            
            resetTimestamp = false;
            this.timeInterval = timeInterval;
            RemainingTime = waitTime;
            timePointInitialized = true;

            return true;
        }

        public bool WaitTimePoint(bool paused = false)
        {
            if (!timePointInitialized)
                throw new Exception("Time point has to be initialized using InitializeTimePoint method before calling WaitTimePoint.");

            // Initialize stopwatch timestamp for first time point
            if (firstTimePoint)
            {
                lastTimePointTimestamp = Stopwatch.GetTimestamp();
                timePointInitialized = false;
                firstTimePoint = false;
                return true;
            }

            var remainingTime = GetRemainingTime(timeInterval);

            // If waiting paused
            if (paused)
            {
                // A later unpaused call clears this flag again if the deadline is still ahead, so
                // only a pause that overruns the deadline causes a re-base.
                resetTimestamp = true;
                Thread.Sleep(200);
                RemainingTime = remainingTime - 0.2;
                return false;
            }

            // Reset timestamp that was missed
            if (resetTimestamp && remainingTime >= 0)
                resetTimestamp = false;

            // Fast wait for most of the waiting time
            if (remainingTime > 0.3)
            {
                // With 1.0 s left, this sleeps 200 ms, sets RemainingTime to 0.8 and returns false
                // for another call.
                Thread.Sleep(200);
                RemainingTime = remainingTime - 0.2;
                return false;
            }
            // More accurate waiting if time is not exceeded
            else if (remainingTime > 0.01)
                Thread.Sleep((int)Math.Floor(remainingTime * 1000 - 5));

            // More accurate waiting for rest of the time
            if (remainingTime < 0)
                RemainingTime = remainingTime;
            else
                RemainingTime = 0;
            
            // Spins out the last few milliseconds. If the deadline has already passed, the loop
            // exits after one check.
            do
            {
                remainingTime = GetRemainingTime(timeInterval);
            }
            while (remainingTime > 0);

            // Synchronize timestamps
            if (resetTimestamp)
            {
                lastTimePointTimestamp = Stopwatch.GetTimestamp();
                resetTimestamp = false;
            }
            else
                lastTimePointTimestamp += (long)(timeInterval * Stopwatch.Frequency);

            timePointInitialized = false;
            return true;
        }

        private double GetRemainingTime(double timeInterval)
        {
            // Stopwatch ticks are converted to seconds through Stopwatch.Frequency.
            return timeInterval - (Stopwatch.GetTimestamp() - lastTimePointTimestamp) / (double)Stopwatch.Frequency;
        }
    }
}
