using System.Windows;
using System.Windows.Controls;

namespace MicroscopeCommon.Controls
{
    /// <summary>
    /// A label with a text field beside it; a parent binds the field through Text.
    /// </summary>
    public partial class LabelTextPanel : UserControl
    {
        public static readonly DependencyProperty LabelProperty =
            DependencyProperty.Register("Label", typeof(string), typeof(LabelTextPanel));

        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(LabelTextPanel),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public LabelTextPanel()
        {
            InitializeComponent();

            // Inner bindings resolve against the control, as in DeviceStatePanel.
            this.ParentDockPanel.DataContext = this;
        }

        public string Label
        {
            get { return (string)GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }
    }
}
