/*
 * Shows the filter wheel panel bound to a FilterWheelViewModel, together with a device picture.
 * The shared resource dictionaries are merged before InitializeComponent so the XAML can resolve
 * resources from them. The image argument must be an absolute URI or path, because the Uri is
 * built with UriKind.Absolute.
 */
using UserControl = System.Windows.Controls.UserControl;
using BitmapImage = System.Windows.Media.Imaging.BitmapImage;
using CacheOption = System.Windows.Media.Imaging.BitmapCacheOption;
using UriKind = System.UriKind;
using Uri = System.Uri;
using DeviceFilterWheel.Mvvm;
using SharedResources = MicroscopeCommon.Resources.SharedResources;

namespace DeviceFilterWheel.Panels
{
    /// <summary>
    /// Interaction logic for FilterWheelPanel.xaml
    /// </summary>
    public partial class FilterWheelPanel : UserControl
    {
        public FilterWheelPanel(FilterWheelViewModel viewModel, string image)
        {
            Resources.MergedDictionaries.Add(SharedResources.CommonResources);
            Resources.MergedDictionaries.Add(SharedResources.PanelResources);
            InitializeComponent();
            DataContext = viewModel;

            BitmapImage bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(image, UriKind.Absolute);
            bitmap.EndInit();
            DeviceImage.Source = bitmap;
        }
    }
}
