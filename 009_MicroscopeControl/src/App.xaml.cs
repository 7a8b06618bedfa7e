/*
 * Starts the microscope program. The startup handler finds the Settings folders beside the
 * executable, then loads and checks the three microscope JSON files and each device's settings on
 * the UI thread before handing the rest to a pool thread. On that thread each device is loaded,
 * its thread is started, it is linked to the devices it depends on and it is connected; the
 * scheduler and the JSON command server are then built over the loaded devices, and the main
 * window and the device windows are shown through the dispatcher. Fatal errors go through Fail,
 * while failed connects or user settings are collected and shown without stopping startup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using MicroscopeCommon;
using MicroscopeCommon.Utilities;
using MicroscopeControl.Loader;
using MicroscopeControl.Settings;
using MicroscopeControl.TCPServer;
using SchedulerBasic.Scheduler;

namespace MicroscopeControl
{
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Settings are read from Settings next to the executable, not from the working
            // directory.
            var settingsPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Settings");
            var microscopePath = Path.Combine(settingsPath, "Microscope");
            var driversPath = Path.Combine(settingsPath, "Drivers");
            var userPath = Path.Combine(settingsPath, "User");
            if (!Directory.Exists(microscopePath) || !Directory.Exists(driversPath) || !Directory.Exists(userPath))
            {
                this.Fail("Application can not be started. Could not find directories with microscope settings.");
                return;
            }

            // Only the first invalid file is reported.
            if (!this.LoadJson(microscopePath, "MicroscopeDevices.json", out List<MicroscopeDeviceSettings> devicesSettings)) return;
            if (!this.LoadJson(microscopePath, "MicroscopeSettings.json", out MicroscopeSettings microscopeSettings)) return;
            if (!this.LoadJson(microscopePath, "PyMCSScripts.json", out Dictionary<Version, List<Tuple<string, string, string>>> pyMCSScripts)) return;

            // Error() gives null for valid settings; the first device with an error stops startup
            // before any device is loaded.
            foreach (var deviceSettings in devicesSettings)
            {
                string error = deviceSettings.Error();
                if (error != null)
                {
                    this.Fail($"Settings of device '{deviceSettings.DeviceName}' are not valid. {error}");
                    return;
                }
            }

            // The loader builds panels and windows through this application's dispatcher, so the
            // devices are loaded on another thread while the dispatcher runs.
            Task.Run(() => this.Start(microscopePath, driversPath, userPath, devicesSettings, microscopeSettings, pyMCSScripts));
        }

        private void Start(string microscopePath, string driversPath, string userPath, List<MicroscopeDeviceSettings> devicesSettings,
            MicroscopeSettings microscopeSettings, Dictionary<Version, List<Tuple<string, string, string>>> pyMCSScripts)
        {
            try
            {
                var loadedDevices = new List<DeviceComponents>();
                foreach (var deviceSettings in devicesSettings)
                {
                    // Loading stops at the first device that fails, so every later list lines up
                    // index for index with devicesSettings.
                    string error = DeviceLoader.TryLoadDevice(microscopePath, driversPath, userPath, deviceSettings, out DeviceComponents deviceComponents);
                    if (error != null)
                    {
                        this.Fail($"Device '{deviceSettings.DeviceName}' can not be loaded. {error}");
                        return;
                    }
                    loadedDevices.Add(deviceComponents);
                }

                var devices = loadedDevices.Select(d => d.Device).ToList();
                // Every device thread is started before any device links to others, because a
                // device whose thread has not started answers every Invoke with 'not running', so
                // one linking to another needs it running.
                foreach (var deviceComponents in loadedDevices)
                {
                    deviceComponents.Device.StartDeviceThread();
                }
                foreach (var deviceComponents in loadedDevices)
                {
                    deviceComponents.Device.ConnectDependentDevices(devices);
                }

                // A device that can not connect or set its user settings stays loaded and shows
                // its state; the user is told what failed. The user settings refill collections
                // that the views are bound to, so they are loaded on the UI thread.
                var errors = new List<string>();
                foreach (var deviceComponents in loadedDevices)
                {
                    // Connect blocks until the device thread has run it; only when it reports no
                    // command error does ?? go on to load the user settings, so the first of the
                    // two errors is the one kept. A device error from Connect does not stop the
                    // settings load.
                    string error = deviceComponents.Device.Connect().CommandError ?? this.Dispatcher.Invoke(() => deviceComponents.Device.LoadUserSettings(userPath));
                    if (error != null)
                    {
                        errors.Add(deviceComponents.Label + " (" + deviceComponents.Name + "): " + error);
                    }
                }

                var scheduler = new Scheduler(loadedDevices, microscopeSettings.VerifyCameraImageReceived);
                var jsonCommandServer = new JsonCommandServer(loadedDevices, scheduler);

                // Windows belong to the thread that makes them, so presets, windows and the
                // message box are all made on the UI thread; the startup presets are chosen before
                // the main window is built over the view models.
                this.Dispatcher.Invoke(() =>
                {
                    foreach (var deviceComponents in loadedDevices)
                    {
                        deviceComponents.ViewModel.SelectStartupSettings();
                    }

                    // The Show flags are taken in devicesSettings order, which matches
                    // loadedDevices because no device is skipped; flag i belongs to device i.
                    var mainWindow = new MicroscopeWindow(loadedDevices, devicesSettings.Select(d => d.Show).ToList(), jsonCommandServer, scheduler, pyMCSScripts);
                    this.MainWindow = mainWindow;
                    mainWindow.Show();
                    foreach (var deviceComponents in loadedDevices)
                    {
                        // A device without a window of its own has a null Window and is passed
                        // over.
                        deviceComponents.Window?.Show();
                    }

                    if (errors.Count > 0)
                    {
                        // The connect and settings errors are shown together, one line per device,
                        // once the windows are up.
                        MessageBox.Show(string.Join("\n", errors), "Microscope Control Software", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    }
                });
            }
            catch (Exception ex)
            {
                // Any exception while loading, starting or connecting ends startup with its
                // message.
                this.Fail("Application can not be started. " + ex.Message);
            }
        }

        /// <summary>
        /// Shows the error and shuts the application down.
        /// </summary>
        private void Fail(string message)
        {
            // Invoke runs the message box and Shutdown on the UI thread and waits for them, so
            // Fail works both from the startup handler and from the loading thread; every caller
            // returns straight after it.
            this.Dispatcher.Invoke(() =>
            {
                MessageBox.Show(message, "Microscope Control Software", MessageBoxButton.OK, MessageBoxImage.Error);
                this.Shutdown();
            });
        }

        private bool LoadJson<T>(string settingsPath, string fileName, out T data) where T : class
        {
            // A non-null result counts as failure and goes into the message; callers return at
            // once, so data is used only after success.
            var lastException = Json.TryLoadFromJsonFile(settingsPath, fileName, out data);
            if (lastException != null)
            {
                this.Fail($"Configuration file '{fileName}' is not valid.\n{lastException}");
                return false;
            }
            return true;
        }
    }
}
