using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using System.Windows;

namespace MicroscopeCommon
{
    /// <summary>
    /// Commands run in the order they were queued; a background thread hands each one to the WPF
    /// dispatcher.
    /// </summary>
    public static class UIDispatcher
    {
        //========================================================================================
        // Data memebers

        private static bool initialized = false;
        private static object objectLock = new object();

        private static BlockingCollection<Tuple<System.Action, long>> commandQueue;

        private static Thread dispatcherThread;
        private static bool dispatcherThreadTerminate;

        private static string status;

        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();


        //========================================================================================
        // Public methods

        /// <summary>
        /// Adds command to dispatcher queue.
        /// </summary>
        /// <param name="command">Command to be added.</param>
        /// <remarks>
        /// This method will ensure that dispatcher is initialized.
        /// </remarks>
        public static void Add(System.Action command)
        {
            // If dispatcher is not initialized initialize it here
            if (!initialized) Initialize();

            // The timestamp is stored with each command, but the shown loop never reads it.
            commandQueue.Add(new Tuple<System.Action, long>(command, Stopwatch.GetTimestamp()));
        }

        /// <summary>
        /// Disposes UIDispatcher.
        /// </summary>
        public static void Dispose()
        {
            lock (objectLock)
            {
                if (initialized)
                {
                    // Terminate dispatcher thread
                    dispatcherThreadTerminate = true;
                    // The loop notices the terminate flag within one 200ms take timeout, so it is
                    // given 500ms before Abort is used.
                    dispatcherThread.Join(500);
                    dispatcherThread.Abort();
                    dispatcherThread.Join(1000);

                    initialized = false;
                }
            }
        }


        //========================================================================================
        // Public properties

        public static string Status
        {
            get { return status; }
        }


        //========================================================================================
        // Private methods

        /// <summary>
        /// Initializes the dispatcher.
        /// </summary>
        private static void Initialize()
        {
            // Double-checked with the lock so two threads calling Add at the same moment create
            // only one queue and one thread.
            lock (objectLock)
            {
                if (!initialized)
                {
                    // Create command queue
                    commandQueue = new BlockingCollection<Tuple<System.Action, long>>();                 

                    // Start dispatcher thread
                    dispatcherThreadTerminate = false;
                    dispatcherThread = new Thread(Run);
                    dispatcherThread.Start();

                    // Set status string
                    status = "Display up to date.";

                    initialized = true;
                }
            }
        }

        private static void Run()
        {
            // Timeout count
            int timeouts = 0;

            // Dispatcher loop
            do
            {
                // Wait for next command in a queue
                Tuple<System.Action, long> command;
                // The 200ms timeout lets the loop check the terminate flag even when nothing is
                // queued.
                if (commandQueue.TryTake(out command, 200))
                {
                    // Execute command on WPF application dispatcher. A failing command is logged
                    // and does not end this thread.
                    try
                    {
                        Application.Current.Dispatcher.Invoke(command.Item1);
                    }
                    catch (Exception ex)
                    {
                        log.Error(ex, "Command queued on the UI dispatcher failed.");
                    }

                    // Reset timeouts counter
                    timeouts = 0;
                }
                else
                {
                    // Increment timeouts counter
                    timeouts++;
                }

                // Display up to date
                if (timeouts == 5)
                {
                    status = "Display up to date.";
                    timeouts = 0;
                }

            } while (!dispatcherThreadTerminate);
        }
    }
}
