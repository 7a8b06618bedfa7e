/*
 * Code-behind for the illumination module panel. It binds to the given view model, shows a device
 * image loaded from an absolute URI, and lets one button switch between the lightsheet and
 * position alignment settings panels.
 */
using DeviceIlluminationModule.Mvvm;
using MicroscopeCommon.Resources;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace DeviceIlluminationModule.Panels
{
    /// <summary>
    /// Interaction logic for IlluminationModulePanel.xaml
    /// </summary>
    public partial class IlluminationModulePanel : UserControl
    {
        public IlluminationModulePanel(IlluminationModuleViewModel viewModel, string image)
        {
            // The shared resource dictionaries are merged before InitializeComponent so the markup
            // can resolve resources from them while it loads.
            Resources.MergedDictionaries.Add(SharedResources.CommonResources);
            Resources.MergedDictionaries.Add(SharedResources.PanelResources);
            InitializeComponent();
            DataContext = viewModel;

            BitmapImage bitmapImage = new BitmapImage();
            bitmapImage.BeginInit();
            // The image string must be an absolute URI; the Uri constructor throws otherwise.
            bitmapImage.UriSource = new Uri(image, UriKind.Absolute);
            bitmapImage.EndInit();
            DeviceImage.Source = bitmapImage;
        }

        private void SwitchPanelsButton_Click(object sender, RoutedEventArgs e)
        {
            // After each click exactly one of the two panels is visible. Any state other than the
            // alignment panel being visible switches to the alignment panel.
            if (PositionAlignmentSettingsPanel.Visibility == Visibility.Visible)
            {
                PositionAlignmentSettingsPanel.Visibility = Visibility.Collapsed;
                LightsheetSettingsPanel.Visibility = Visibility.Visible;
            }
            else
            {
                LightsheetSettingsPanel.Visibility = Visibility.Collapsed;
                PositionAlignmentSettingsPanel.Visibility = Visibility.Visible;
            }
        }
    }
}
