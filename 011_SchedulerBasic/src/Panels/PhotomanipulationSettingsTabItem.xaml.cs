/*
 * WPF tab item whose constructor only loads its XAML layout.
 */
using System.Windows.Controls;


namespace SchedulerBasic.Panels
{
  public partial class PhotomanipulationSettingsTabItem : TabItem
  {
    public PhotomanipulationSettingsTabItem()
    {
      InitializeComponent();
    }

  }
}
