/*
 * Pairs a label with a combo box and exposes Label, Items and SelectedItem as dependency
 * properties. The constructor points only the inner dock panel's DataContext at the control, so
 * the XAML inside reads these properties, while the control itself still inherits its parent's
 * DataContext for the parent's own bindings to them.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace MicroscopeCommon.Controls
{
    /// <summary>
    /// A label with a combo box beside it; the parent binds its choice through SelectedItem.
    /// </summary>
    public partial class LabelComboBoxPanel : UserControl
    {
        public static readonly DependencyProperty LabelProperty =
            DependencyProperty.Register("Label", typeof(string), typeof(LabelComboBoxPanel));

        public static readonly DependencyProperty ItemsProperty =
            DependencyProperty.Register("Items", typeof(List<string>), typeof(LabelComboBoxPanel));

        /// <summary>
        /// Binds two-way by default, so a parent's binding to SelectedItem carries the user's
        /// choice back to its source without stating Mode=TwoWay; Label and Items bind one-way
        /// unless the parent asks otherwise.
        /// </summary>
        public static readonly DependencyProperty SelectedItemProperty =
            DependencyProperty.Register("SelectedItem", typeof(string), typeof(LabelComboBoxPanel),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public LabelComboBoxPanel()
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

        public List<string> Items
        {
            get { return (List<string>)GetValue(ItemsProperty); }
            set { SetValue(ItemsProperty, value); }
        }

        public string SelectedItem
        {
            get { return (string)GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }
    }
}
