using System;
using System.Windows.Controls;
using MicroscopeCommon.Mvvm;
using MicroscopeCommon.Utilities;
using MicroscopeCommon.Windows;
using MicroscopeInterfaces.Devices;

namespace MicroscopeCommon
{
    /// <summary>
    /// Class holding user interface representation of device.
    /// </summary>
    /// <remarks>
    /// Each device can have panel and/or window added to main window.
    /// It must specify its position on panel in case it has one.
    /// Required parameters for constructor are all device components which device provides, 
    /// class will throw exception in case required parameters are missing.
    /// Panel and window can't be both null.
    /// </remarks>
    public class DeviceComponents
    {
        /// <summary>
        /// Panel and window are both optional, but at least one is required, and a panel also
        /// requires a tab.
        /// </summary>
        public DeviceComponents(string name, string type, string label, int? column, string tab,
            IDevice device, DeviceViewModel viewModel, UserControl panel, DeviceWindow window)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name", "Argumen name can not be null.");
            }

            if (type == null)
            {
                throw new ArgumentNullException("type", "Argumen name can not be null.");
            }

            if (label == null)
            {
                throw new ArgumentNullException("label", "Argumen name can not be null.");
            }

            // Device and view model are always required, even when the device only has a window.
            if (device == null)
            {
                throw new ArgumentNullException("device", "Argumen device can not be null.");
            }
            if (viewModel == null)
            {
                throw new ArgumentNullException("viewModel", "Argumen device can not be null.");
            }
            if ((panel == null) && (window == null))
            {
                throw new ArgumentException("Argumens panel and window can not both be null.");
            }

            // Tab is checked only when a panel is given, so a window-only device may pass a null
            // tab.
            if (panel != null && tab == null)
            {
                throw new ArgumentException("Argumen tab can not both be null if panel not null.");
            }

            Name = name;
            Type = type;
            Label = label;
            // Column stays nullable so it may be left unset; it is stored as given and never
            // checked.
            Column = column;

            Tab = tab;

            Device = device;
            ViewModel = viewModel;
            Panel = panel;
            Window = window;
        }


        public string Name { get; }

        public string Type { get; }

        public string Label { get; }

        public int? Column { get; }

        public string Tab { get; }

        public IDevice Device { get; }

        public DeviceViewModel ViewModel { get; }

        public UserControl Panel { get; }

        public DeviceWindow Window { get; }
    }
}
