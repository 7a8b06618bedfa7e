/*
 * Code-behind for the camera device window: it binds a CameraViewModel, shows the device picture
 * from an absolute path or URI, and fills the magnification, format and compression combo boxes.
 */
using DeviceCamera.Devices;
using DeviceCamera.Mvvm;
using MicroscopeCommon;
using MicroscopeCommon.Resources;
using MicroscopeCommon.Windows;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace DeviceCamera.Windows
{
    /// <summary>
    /// Interaction logic for CameraWindow.xaml
    /// </summary>
    public partial class CameraWindow : DeviceWindow
    {
        public CameraWindow(CameraViewModel viewModel, String image)
        {
            // Merged before InitializeComponent so resources referenced by the XAML are found
            // while it loads.
            this.Resources.MergedDictionaries.Add(SharedResources.CommonResources);
            this.InitializeComponent();

            this.DataContext = viewModel;

            BitmapImage bitmap = new BitmapImage();

            bitmap.BeginInit();
            // UriKind.Absolute makes a relative path throw UriFormatException.
            bitmap.UriSource = new Uri(image, UriKind.Absolute);
            bitmap.EndInit();

            this.DeviceImage.Source = bitmap;

            // The magnification list is copied from the view model; the format and compression
            // choices are fixed here.
            this.MagFactorLabelComboBoxPanel.Items = new List<String>(viewModel.MagFactors);
            this.FormatLabelComboBoxPanel.Items = new List<String>() { "OME-TIFF Stack", "TIFF Stack", "TIFF Image" };
            this.CompresionLabelComboBoxPanel.Items = new List<String>() { "None", "LZW", "Jetraw" };
        }
    }
}
