using MicroscopeInterfaces.Devices;
using System.Windows;
using System.Windows.Controls;

namespace MicroscopeCommon.Controls
{
    /// <summary>
    /// Логика взаимодействия для DeviceStatePanel.xaml
    /// </summary>
    public partial class DeviceStatePanel : UserControl
    {
        // Using a DependencyProperty as the backing store for DeviceState.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty DeviceStateProperty =
            DependencyProperty.Register("DeviceState", typeof(DeviceState), typeof(DeviceStatePanel));

        public DeviceStatePanel()
        {
            InitializeComponent();

            // Bindings inside the panel resolve against the control itself, so DeviceState can be
            // bound here while the outer DataContext stays unchanged for the panel's own bindings.
            this.ParentDockPanel.DataContext = this;
        }

        public DeviceState DeviceState
        {
            get { return (DeviceState)GetValue(DeviceStateProperty); }
            set { SetValue(DeviceStateProperty, value); }
        }
    }
}
