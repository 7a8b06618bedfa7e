/*
 * Builds the main window from the loaded devices and keeps it refreshed. The constructor places
 * each device panel into a tab of one of three columns, merging panels that share a tab. It builds
 * a device menu whose entries are bound to commands on each device's view model, fills a script
 * menu grouped by version and starts a 25 ms UI timer. Each tick updates every view model and the
 * scheduler and shows the remote connection state and the measured tick period. Closing asks for
 * confirmation, then stops the devices, the command server and the scheduler.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using MicroscopeCommon;
using MicroscopeCommon.Mvvm;
using MicroscopeControl.TCPServer;
using SchedulerBasic.Mvvm;
using SchedulerBasic.Scheduler;

namespace MicroscopeControl
{
    /// <summary>
    /// Interaction logic for MicroscopeWindow.xaml
    /// </summary>
    internal partial class MicroscopeWindow : Window
    {
        #region private fields

        /// <summary>
        /// Held by reference from the constructor and walked on every timer tick and on closing.
        /// </summary>
        List<DeviceComponents> loadedDevicesList;
        private JsonCommandServer jsonCommandServer;
        private bool remoteControlConnected;
        private Scheduler scheduler;
        private SchedulerViewModel schedulerViewModel;
        private SchedulerBasic.Panels.SchedulerPanel schedulerPanel;
        private readonly DispatcherTimer updateTimer;
        /// <summary>
        /// The stopwatch and the counter together measure the real tick period shown in the status
        /// bar.
        /// </summary>
        private Stopwatch updateStopwatch;
        private int updateCounter;

        #endregion

        /// <summary>
        /// loadedDevicesShow is read by index alongside loadedDevicesList, so it needs at least as
        /// many entries; pyMCSScripts maps each version to the script entries listed under it.
        /// </summary>
        public MicroscopeWindow(List<DeviceComponents> loadedDevicesList, List<bool> loadedDevicesShow, JsonCommandServer jsonCommandServer, Scheduler scheduler, Dictionary<Version, List<Tuple<string, string, string>>> pyMCSScripts) // initial load
        {
            this.InitializeComponent();

            this.loadedDevicesList = loadedDevicesList;
            this.jsonCommandServer = jsonCommandServer;
            this.scheduler = scheduler;

            for (int i = 0; i < this.loadedDevicesList.Count; i++) // initial load, arguments contain panel/view details per device
            {
                DeviceComponents deviceComponent = this.loadedDevicesList[i];
                bool show = loadedDevicesShow[i];


                MenuItem deviceMenuItem = new MenuItem();
                deviceMenuItem.Header = deviceComponent.Label + " (" + deviceComponent.Name + ")";
                this.DevicesMenu.Items.Add(deviceMenuItem);

                if (deviceComponent.Panel != null)
                {
                    // Columns 2 and 3 choose their own controls; any other value, including null,
                    // falls back to column 1.
                    var tabControl = this.TabControlColumn1;
                    if (this.loadedDevicesList[i].Column == 2)
                        tabControl = this.TabControlColumn2;

                    if (this.loadedDevicesList[i].Column == 3)
                        tabControl = this.TabControlColumn3;


                    // An existing tab is matched by its header text; if several match, the last
                    // one is used.
                    TabItem deviceTabItem = null;
                    foreach (TabItem o in tabControl.Items)
                    {
                        if (o.Header as string == this.loadedDevicesList[i].Tab)
                            deviceTabItem = o;
                    }

                    if (deviceTabItem == null)
                    {
                        deviceTabItem = new TabItem { Background = Brushes.White, Style = (Style)this.FindResource("MainWindowTabItemStyle"), Header = this.loadedDevicesList[i].Tab };
                        tabControl.Items.Add(deviceTabItem);
                        deviceTabItem.Content = deviceComponent.Panel;
                    }
                    else // merge panels
                    {
                        // After the first merge the content is a StackPanel, and later devices
                        // on the same tab are added to it.
                        var stackPanel = deviceTabItem.Content as StackPanel;
                        // For example, with panels A, B and C on one tab, A is the content alone,
                        // B turns it into the row A, separator, B, and C appends a separator and
                        // C.
                        if (stackPanel == null)
                        {
                            var otherDeivceTabItemPanel = (UserControl)deviceTabItem.Content;
                            stackPanel = new StackPanel() { Orientation = Orientation.Horizontal };
                            deviceTabItem.Content = stackPanel;
                            stackPanel.Children.Add(otherDeivceTabItemPanel);
                        }
                        var separatorRectangle = new Rectangle() { Style = (Style)this.FindResource("VerticalSeparator") };
                        stackPanel.Children.Add(separatorRectangle);
                        stackPanel.Children.Add(deviceComponent.Panel);
                    }


                    // When panels are merged, the visibility set by the last device on the tab
                    // decides for the whole tab.
                    if (!show)
                        deviceTabItem.Visibility = Visibility.Collapsed;
                    else
                        deviceTabItem.Visibility = Visibility.Visible;

                    // The show/hide entry is only added for devices configured as hidden, so
                    // panels shown at start have no menu toggle.
                    if (!show)
                    {
                        MenuItem showHideMenuItem = new MenuItem();
                        showHideMenuItem.Header = "Show/hide panel";
                        showHideMenuItem.Click += (object s, RoutedEventArgs e) =>
                        {
                            if (deviceTabItem.Visibility == Visibility.Visible)
                            {
                                deviceTabItem.Visibility = Visibility.Collapsed;
                                // When a tab is hidden, selection moves to the first tab of that
                                // column.
                                tabControl.SelectedIndex = 0;
                            }
                            else
                            {
                                deviceTabItem.Visibility = Visibility.Visible;
                            }
                        };
                        deviceMenuItem.Items.Add(showHideMenuItem);
                    }
                }

                var deviceMenuList = deviceComponent.ViewModel.GetDeviceMenuItemsInfo();
                MenuItem groupItem = null;
                foreach (DeviceMenuItemInfo m in deviceMenuList)
                {
                    var tempMenuItem = new MenuItem();
                    tempMenuItem.Header = m.MenuText;
                    // CommandSource is a property path on the view model; OneTime binds the
                    // command once, while IsChecked below is OneWay and follows later changes.
                    Binding commandSourceBinding = new Binding(m.CommandSource);
                    commandSourceBinding.Source = deviceComponent.ViewModel;
                    commandSourceBinding.Mode = BindingMode.OneTime;
                    tempMenuItem.SetBinding(MenuItem.CommandProperty, commandSourceBinding);
                    if (m.CommandParameter != null)
                        tempMenuItem.CommandParameter = m.CommandParameter;

                    if (m.IsCheckedSource != null)
                    {
                        var isCheckedBinding = new Binding(m.IsCheckedSource);
                        isCheckedBinding.Source = deviceComponent.ViewModel;
                        isCheckedBinding.Mode = BindingMode.OneWay;
                        if (m.IsCheckedEquals != null)
                        {
                            // The bound value and IsCheckedEquals are passed to IsEqualConverter
                            // to produce the checked state.
                            isCheckedBinding.Converter = new IsEqualConverter();
                            isCheckedBinding.ConverterParameter = m.IsCheckedEquals;
                        }
                        tempMenuItem.SetBinding(MenuItem.IsCheckedProperty, isCheckedBinding);
                    }

                    // Consecutive items with the same ParentMenuText share one submenu, and a null
                    // parent ends the group; for example, parents X, X, null, X give two separate
                    // X submenus.
                    if (m.ParentMenuText == null)
                    {
                        groupItem = null;
                    }
                    else if (groupItem == null || (string)groupItem.Header != m.ParentMenuText)
                    {
                        groupItem = new MenuItem();
                        groupItem.Header = m.ParentMenuText;
                        deviceMenuItem.Items.Add(groupItem);
                    }

                    if (groupItem == null)
                    {
                        deviceMenuItem.Items.Add(tempMenuItem);
                    }
                    else
                    {
                        groupItem.Items.Add(tempMenuItem);
                    }
                }
            }


            // Versions are ordered newest first, by all their numbers.
            var sortedVersions = pyMCSScripts.Keys.OrderByDescending(v => v).ToList();

            // The newest version's scripts go straight into PyMCSMenu, and each older version gets
            // its own v-prefixed submenu, with one separator before the first of them. For
            // example, versions 2.0 and 1.5 give the 2.0 scripts, a separator, then a v1.5
            // submenu.
            bool isFirst = true;
            bool firstVersionMenuItemExists = false;
            foreach (var version in sortedVersions)
            {
                MenuItem versionMenuItem;
                if (isFirst)
                {
                    versionMenuItem = this.PyMCSMenu;
                }
                else
                {
                    if (!firstVersionMenuItemExists)
                    {
                        this.PyMCSMenu.Items.Add(new Separator());
                        firstVersionMenuItemExists = true;
                    }
                    versionMenuItem = new MenuItem(); versionMenuItem.Header = $"v{version}";
                    this.PyMCSMenu.Items.Add(versionMenuItem);
                }

                foreach (var scriptInfo in pyMCSScripts[version]) // Item1 menu header, Item2 file name, with optional Item3 arguments
                {
                    var runScriptMenuItem = new MenuItem();
                    runScriptMenuItem.Header = scriptInfo.Item1;
                    runScriptMenuItem.Tag = scriptInfo;
                    runScriptMenuItem.Click += PyMCSScriptMenuItem_Click;
                    versionMenuItem.Items.Add(runScriptMenuItem);
                }

                isFirst = false;
            }
            // isFirst is still true only when there are no versions, so the empty menu is hidden.
            if (isFirst)
            {
                this.PyMCSMenu.Visibility = Visibility.Collapsed;
            }



            // The scheduler view model gets the same device list and drives the time-lapse panel
            // through data binding.
            this.schedulerViewModel = new SchedulerViewModel(loadedDevicesList, this.scheduler);
            this.TimeLapseControllerPanel.DataContext = this.schedulerViewModel;



            this.updateStopwatch = new Stopwatch();
            this.updateStopwatch.Start();
            this.updateCounter = 0;


            // timer for main window state update
            this.updateTimer = new DispatcherTimer(DispatcherPriority.Background); // the update is done on the Main UI thread (as camera buffer is not thread safe)
            // Ticks are queued at Background priority, below input and rendering, so a busy UI can
            // stretch the period.
            this.updateTimer.Tick += this.updateTimer_Tick;

            // Timer interval can be adjusted to fit best the application of the microscope.
            // For slow setups do not set the interval below tic interval of the system's timer, as the update is too fast and leads to increased CPU usage.
            this.updateTimer.Interval = new TimeSpan(0, 0, 0, 0, 25); // 25 ms update rate - 40 Hz
            this.updateTimer.Start();
        }


        /// <summary>
        /// Event fired after clicking any of PyMCSMenu drop-down menu item.
        /// Used to execute different PyMCS scripts.
        /// </summary>
        private void PyMCSScriptMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Tag holds the script tuple stored when the menu was built.
            var scriptInfo = (Tuple<string, string, string>)(sender as MenuItem).Tag;
            // With UseShellExecute off, FileName is started directly as a process with Item3 as
            // its argument string.
            System.Diagnostics.Process.Start(new ProcessStartInfo { FileName = scriptInfo.Item2, Arguments = scriptInfo.Item3, UseShellExecute = false });
        }


        // update main window: update device view models, scheduler and status bar
        private void updateTimer_Tick(object sender, EventArgs e)
        {
            // The whole tick runs on the UI thread, so view models can touch their bound controls
            // directly.
            foreach (var deviceComponent in loadedDevicesList)
            {
                deviceComponent.ViewModel.Update();
            }

            schedulerViewModel.Update();

            // The text is only rewritten when the connection state changes, not on every tick.
            if (remoteControlConnected != jsonCommandServer.Connected)
            {
                remoteControlConnected = jsonCommandServer.Connected;
                if (remoteControlConnected)
                    this.RemoteControlTextBlock.Text = "Remote control: Connected";
                else
                    this.RemoteControlTextBlock.Text = "Remote control: Not connected";

            }

            this.updateCounter++;
            // For example, 41 ticks in 1012 ms display 25ms; the counter and the stopwatch restart
            // after each report.
            if (this.updateStopwatch.ElapsedMilliseconds > 1000)
            {
                long ms = this.updateStopwatch.ElapsedMilliseconds;
                this.updateStopwatch.Restart();
                this.UpdateFrequencyTextBlock.Text = Math.Round((double)ms / (double)(this.updateCounter)) + "ms";
                this.updateCounter = 0;
            }
        }

        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            MessageBoxResult result = MessageBox.Show("Do you want to close the application?", "Microscope Control Software", MessageBoxButton.YesNo, MessageBoxImage.Question);
            // Answering No cancels the close and leaves everything running.
            if (result == MessageBoxResult.No)
            {
                e.Cancel = true;
                return;
            }

            // Each device is disconnected before its thread is stopped, and its window, if any, is
            // then closed.
            foreach (var deviceComponent in loadedDevicesList)
            {
                deviceComponent.Device.Disconnect();
                deviceComponent.Device.TerminateDeviceThread();
                if (deviceComponent.Window != null)
                    deviceComponent.Window.CloseWindow();
            };

            // The command server and scheduler threads are stopped after all devices.
            this.jsonCommandServer.Terminate();
            this.scheduler.TerminateSchedulerThread();

            UIDispatcher.Dispose();

        }
    }
}
