using System.Windows.Controls;

namespace SchedulerBasic.Panels
{
    /// <summary>
    /// The scheduler's panel in the main window; its DataContext is the SchedulerViewModel.
    /// </summary>
    public partial class SchedulerPanel : UserControl
    {
        public SchedulerPanel()
        {
            InitializeComponent();
        }
    }
}
