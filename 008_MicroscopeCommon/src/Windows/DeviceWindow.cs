using System.ComponentModel;
using System.Windows;
using MicroscopeCommon.Utilities;

namespace MicroscopeCommon.Windows
{
    /// <summary>
    /// Window for embedding in main window.
    /// </summary>
    /// <remarks>
    /// Handles closing of window when it's closed in result of exiting application or closing it from user interface.
    /// Application needs to be closed from Close button on main window.
    /// </remarks>
    public class DeviceWindow : Window
    {
        /// <summary>
        /// Only CloseWindow sets this flag, so every other attempt to close the window is
        /// cancelled.
        /// </summary>
        private bool closeWindow = false;


        public DeviceWindow()
        {

        }

        /// <summary>
        /// Method which close the window.
        /// </summary>
        public void CloseWindow()
        {
            // The flag must be set before Close, because OnClosing runs inside Close and reads it.
            closeWindow = true;
            Close();
        }


        /// <summary>
        /// Cancels window close if it's closed from user interface.
        /// </summary>
        /// <param name="e">Event arguments.</param>
        protected override void OnClosing(CancelEventArgs e)
        {
            // If user wants to close window, show message and cancel window closing
            if (!closeWindow)
            {
                // The message box is modal, so closing stays pending until the user dismisses it.
                Message.Information("To exit the application close the main window.");
                e.Cancel = true;
            }

            // Call base method in any case
            base.OnClosing(e);
        }
    }
}
