using System.Diagnostics;
using System.Windows;

namespace MicroscopeCommon.Utilities
{
    /// <summary>
    /// Class for measurement of time spanned.
    /// </summary>
    public static class AppTimer
    {
        private static long timeStart;


        /// <summary>
        /// Resets time measurement.
        /// </summary>
        public static void Reset()
        {
            timeStart = Stopwatch.GetTimestamp();
        }

        /// <summary>
        /// Prints elapset time as message for debugging purpouses.
        /// </summary>
        public static void ShowTime()
        {
            long timeNow = Stopwatch.GetTimestamp();
            // Ticks are turned into microseconds. For example, 5,000 ticks at a Frequency of
            // 10,000,000 give 500us. Multiplying first keeps precision, and overflow only happens
            // for very long spans.
            MessageBox.Show($"Elapsed time: {(timeNow - timeStart) * 1000000 / Stopwatch.Frequency:D}us", 
                            "Microscope Software", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        /// <summary>
        /// Takes a timestamp but does nothing with it or with the name.
        /// </summary>
        public static void PrintTime(string name = null)
        {
            long timeNow = Stopwatch.GetTimestamp();
        }
    }
}
