/*
 * Code-behind for the device panel: it merges the shared resource dictionaries before
 * InitializeComponent so the XAML can find them while loading, binds to the given view model,
 * loads the device picture, and fills the region type combo box with the PhotomanRegionType names.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using DevicePhotomanipulation.Mvvm;
using MicroscopeCommon.Resources;
using MicroscopeInterfaces.Devices;

namespace DevicePhotomanipulation.Panels
{
    public partial class PhotomanipulationPanel : UserControl
    {
        public PhotomanipulationPanel(PhotomanipulationViewModel viewModel, string image)
        {
            Resources.MergedDictionaries.Add(SharedResources.CommonResources);
            Resources.MergedDictionaries.Add(SharedResources.PanelResources);
            InitializeComponent();

            DataContext = viewModel;

            BitmapImage bitmapImage = new BitmapImage();
            bitmapImage.BeginInit();
            // image must be an absolute URI string; with a relative path the Uri constructor
            // throws.
            bitmapImage.UriSource = new System.Uri(image, System.UriKind.Absolute);
            bitmapImage.EndInit();
            DeviceImage.Source = bitmapImage;

            TypeLabelComboBoxPanel.Items = System.Enum.GetNames(typeof(PhotomanRegionType)).ToList();
        }
    }
}
