/*
 * Stage panel code-behind. It merges the shared resource dictionaries before InitializeComponent
 * so the XAML can use them, binds the given view model, and loads the device image from the
 * string, which must be an absolute URI or the Uri constructor throws.
 */
using DeviceStageXYZ.Mvvm;
using MicroscopeCommon.Resources;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace DeviceStageXYZ.Panels
{
    /// <summary>
    /// Interaction logic for StageXYZPanel.xaml
    /// </summary>
    public partial class StageXYZPanel : UserControl
    {
        public StageXYZPanel(StageXYZViewModel viewModel, string image)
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
