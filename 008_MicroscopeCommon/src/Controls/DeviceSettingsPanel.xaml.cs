/*
 * A WPF user control that exposes two dependency properties, one for the visibility of its
 * controls and one for an image source, so both can be set through bindings, styles or markup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MicroscopeCommon.Controls
{
    /// <summary>
    /// Логика взаимодействия для DeviceSettingsPanel.xaml
    /// </summary>
    public partial class DeviceSettingsPanel : UserControl
    {
        /// <summary>
        /// Registered without property metadata, so no callback runs when the value changes.
        /// </summary>
        public static readonly DependencyProperty ControlsVisibilityProperty =
            DependencyProperty.Register("ControlsVisibility", typeof(Visibility), typeof(DeviceSettingsPanel));

        public static readonly DependencyProperty ListImageSourceProperty =
            DependencyProperty.Register("ListImageSource", typeof(ImageSource), typeof(DeviceSettingsPanel));

        public DeviceSettingsPanel()
        {
            // These are local values set before InitializeComponent; values assigned where the
            // control is used in markup are applied after the constructor and replace them.
            this.ControlsVisibility = Visibility.Visible;
            this.ListImageSource = null;
            InitializeComponent();
        }

        public Visibility ControlsVisibility
        {
            get { return (Visibility)GetValue(ControlsVisibilityProperty); }
            set { SetValue(ControlsVisibilityProperty, value); }
        }

        public ImageSource ListImageSource
        {
            get { return (ImageSource)GetValue(ListImageSourceProperty); }
            set { SetValue(ListImageSourceProperty, value); }
        }
    }
}
