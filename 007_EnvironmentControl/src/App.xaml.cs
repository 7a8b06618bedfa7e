/*
 * Starts the application by reading six JSON settings files from a Settings\Environment folder
 * next to the executable, handing them to the main window's view model, and writing three of them
 * back on exit. Startup must succeed before exit does anything: a failed load shuts the
 * application down before the view model is created, and the exit handler then skips saving. Load
 * and save failures are shown in a message box rather than thrown.
 */
using System;
using System.Configuration;
using System.Reflection;
using System.Windows;

namespace EnvironmentControl
{
    public partial class App : Application
    {
        /// <summary>
        /// Assigned only after every settings file has loaded, so it stays null when startup is
        /// aborted; the exit handler relies on that.
        /// </summary>
        private MainWindowViewModel mainWindowViewModel;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // The folder is resolved from the executing assembly's location rather than the
            // working directory, so the settings are found wherever the program is started from.
            var settingsPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Settings", "Environment");
            if (!System.IO.Directory.Exists(settingsPath))
            {
                MessageBox.Show("Application can not be started. Could not find directory with application settings.", "Environmen Control", MessageBoxButton.OK, MessageBoxImage.Error);
                System.Windows.Application.Current.Shutdown();
                // Shutdown does not end this method, so the return is needed to keep the loads
                // below from running.
                return;
            }

            // Load the applcation configuration json file
            ApplicationSettings applicationSettings;
            // Each load has already shown its error and requested shutdown when it returns false,
            // so the handler just returns; the first invalid file stops the remaining loads.
            if (!this.LoadJson<ApplicationSettings>(settingsPath, "ApplicationSettings.json", out applicationSettings)) return;

            // Load the gas configuration json file
            GasSettings gasSettings;
            if (!this.LoadJson<GasSettings>(settingsPath, "GasSettings.json", out gasSettings)) return;

            // Load the PID configuration CO2 json file
            PIDSettings pidSettingsCO2;
            if (!this.LoadJson<PIDSettings>(settingsPath, "PID_SettingsCO2.json", out pidSettingsCO2)) return;

            // Load the PID configuration O2 json file
            PIDSettings pidSettingsO2;
            if (!this.LoadJson<PIDSettings>(settingsPath, "PID_SettingsO2.json", out pidSettingsO2)) return;

            // Load the PID CO2 EIntegrals json file
            PIDEIntegrals pidEIntegralsCO2;
            if (!this.LoadJson<PIDEIntegrals>(settingsPath, "PID_EIntegralsCO2.json", out pidEIntegralsCO2)) return;

            // Load the PID O2 EIntegrals json file
            PIDEIntegrals pidEIntegralsO2;
            if (!this.LoadJson<PIDEIntegrals>(settingsPath, "PID_EIntegralsO2.json", out pidEIntegralsO2)) return;

            // Create the main window and show it
            mainWindowViewModel = new MainWindowViewModel(applicationSettings, gasSettings, pidSettingsCO2, pidSettingsO2, pidEIntegralsCO2, pidEIntegralsO2);

            var mainWindow = new MainWindow(mainWindowViewModel);
            mainWindow.Show();
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            // When startup was aborted nothing was loaded, so returning here keeps the settings
            // files on disk from being overwritten.
            if (mainWindowViewModel == null) return;
            // Save configuration on end of application
            var settingsPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Settings", "Environment");
            // Gas settings and both integral files are written back; the application and PID
            // settings files are only read.
            this.SaveJson(settingsPath, "GasSettings.json", mainWindowViewModel.GasSettings);
            this.SaveJson(settingsPath, "PID_EIntegralsCO2.json", mainWindowViewModel.PIDEIntegralsCO2);
            this.SaveJson(settingsPath, "PID_EIntegralsO2.json", mainWindowViewModel.PIDEIntegralsO2);
            // Dispose all open ressources, so that program can exit anywhere
            mainWindowViewModel.Dispose();
        }

        /// <summary>
        /// Returns true when the file loaded; on failure it shows the exception text, requests
        /// shutdown and returns false, and callers then leave the out value unused.
        /// </summary>
        private bool LoadJson<T>(string settingsPath, string fileName, out T data) where T : class
        {
            var lastException = Json.TryLoadFromJsonFile(settingsPath, fileName, out data);
            if (lastException != null)
            {
                System.Windows.MessageBox.Show($"Configuration file '{fileName}' is not valid.\n{lastException}", "Environmen Control", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                System.Windows.Application.Current.Shutdown();
                return false;
            }
            return true;

        }

        /// <summary>
        /// Save failures are shown but not propagated, so one failing file does not stop the later
        /// saves or the view model's disposal.
        /// </summary>
        private void SaveJson(string settingsPath, string fileName, object data)
        {
            var lastException = Json.TrySaveToJsonFile(settingsPath, fileName, data);
            if (lastException != null)
            {
                System.Windows.MessageBox.Show($"Could not save data to configuration file '{fileName}' .\n{lastException}", "Environmen Control", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
    }
}
