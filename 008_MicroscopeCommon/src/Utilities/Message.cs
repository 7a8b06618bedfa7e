/*
 * Shows modal message boxes under a fixed title; the methods differ in icon and, for command
 * errors, in how the text is built. Each one runs MessageBox.Show through Dispatcher.Invoke on the
 * WPF application's dispatcher, so it can be called from a worker thread, and the caller waits
 * until the user closes the box. Application.Current must be set when they run.
 */
using System;
using System.Collections.Concurrent;
using System.Security.Policy;
using System.Windows;

namespace MicroscopeCommon.Utilities
{
    public static class Message
    {
        public static void Critical(string message)
        {
            // Invoke on WPF application dispatcher
            Application.Current.Dispatcher.Invoke(new Action(() =>
                MessageBox.Show(message, "Microscope Control Software", MessageBoxButton.OK, MessageBoxImage.Hand)));
        }

        public static void Information(string message)
        {
            // Invoke on WPF application dispatcher
            Application.Current.Dispatcher.Invoke(new System.Action(() =>
                MessageBox.Show(message, "Microscope Control Software", MessageBoxButton.OK, MessageBoxImage.Asterisk)));
        }

        public static void Exclamation(string message)
        {
            // Invoke on WPF application dispatcher
            Application.Current.Dispatcher.Invoke(new System.Action(() =>
                MessageBox.Show(message, "Microscope Control Software", MessageBoxButton.OK, MessageBoxImage.Exclamation)));
        }

        /// <summary>
        /// For command "Home" and error "Timeout" the box shows "Command 'Home' failed. The
        /// following error ocurred:", a blank line, then "Timeout".
        /// </summary>
        public static void CommandError(string command, string error)
        {
            // Invoke on WPF application dispatcher
            Application.Current.Dispatcher.Invoke(new System.Action(() => MessageBox.Show(
                        $"Command '{command}' failed. The following error ocurred:\n\n{error}", 
                        "Microscope Control Software", MessageBoxButton.OK, MessageBoxImage.Exclamation)));
        }
    }
}
