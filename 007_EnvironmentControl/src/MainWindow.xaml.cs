/*
 * A window that takes its view model through the constructor and makes it the binding source
 * before the XAML is loaded, so bindings have a context from the start. Its menu handlers close
 * the window, show or hide the PID panel, and pass calibration and gas-flow commands to the view
 * model based on the clicked item's Tag.
 */
using System.Windows;
using System.Windows.Controls;

namespace EnvironmentControl
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        MainWindowViewModel mainWindowViewModel;

        public MainWindow(MainWindowViewModel mainWindowViewModel)
        {
            this.mainWindowViewModel = mainWindowViewModel;
            this.DataContext = mainWindowViewModel;

            InitializeComponent();
        }

        private void ExitMenuItem_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void ViewPIDMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The panel follows the menu item's checked state, which is already toggled when Click
            // fires, so each click flips the panel between shown and collapsed.
            if (ViewPIDMenuItem.IsChecked)
            {
                PIDControllerPanel.Visibility = Visibility.Visible;
            }
            else
            {
                PIDControllerPanel.Visibility = Visibility.Collapsed;
            }
        }

        private void Callibration_Click(object sender, RoutedEventArgs e)
        {
            // This handler serves several menu items. Tag must be a string, and a tag that matches
            // no branch does nothing.
            string tag = (string)((MenuItem)sender).Tag;
            if (tag == "CO2CAL")
            {
                // CO2 calibration runs only if the user answers Yes.
                if (MessageBox.Show("Before sensor calibration the lid must be opened for\nmore than 10 minutes.\n\nContinue calibration?", "Sensor calibration", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
                    mainWindowViewModel.CalibrateCO2Sensor();
            }

            // The number after the gas name in the tag is the argument passed on, e.g. "CO210"
            // calls StartCO2Flow(10).
            if (tag == "CO2100")
                mainWindowViewModel.StartCO2Flow(100);
            if (tag == "CO210")
                mainWindowViewModel.StartCO2Flow(10);
            if (tag == "CO21")
                mainWindowViewModel.StartCO2Flow(1);
            if (tag == "N2100")
                mainWindowViewModel.StartN2Flow(100);
            if (tag == "N210")
                mainWindowViewModel.StartN2Flow(10);
            if (tag == "N21")
                mainWindowViewModel.StartN2Flow(1);
            if (tag == "Stop")
                mainWindowViewModel.StopGasFlow();
        }
    }
}
