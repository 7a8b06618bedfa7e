/*
 * Builds the device panel for an AcquisitionControllerViewModel. After merging shared resources
 * and loading the XAML, it shows one Illumin control for each illumination name, up to seven, and
 * labels each one from the view model's label dictionary. It then sets the view model as
 * DataContext and loads the device picture from an absolute URI.
 */
using DeviceAcquisitionController.Mvvm;
using MicroscopeCommon.Resources;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace DeviceAcquisitionController.Panels
{
    /// <summary>
    /// Interaction logic for AcquisitionControllerPanel.xaml
    /// </summary>
    public partial class AcquisitionControllerPanel : UserControl
    {
        public AcquisitionControllerPanel(AcquisitionControllerViewModel viewModel, string image)
        {
            // Both shared dictionaries are merged before InitializeComponent, so resource lookups
            // made while the XAML loads can find them.
            Resources.MergedDictionaries.Add(SharedResources.CommonResources);
            Resources.MergedDictionaries.Add(SharedResources.PanelResources);
            InitializeComponent();

            // Set the power illumination label.
            if (viewModel.IlluminationNames.Count >= 1)
            {
                // Each label is looked up by source name, so every name needs a key in
                // IlluminationLabels, or the indexer throws KeyNotFoundException. For example,
                // three names make Illumin1 to Illumin3 visible. Controls beyond the name count
                // keep the settings the XAML gives them, and names after the seventh get no
                // control.
                Illumin1.Label = viewModel.IlluminationLabels[viewModel.IlluminationNames[0]];
                Illumin1.Visibility = System.Windows.Visibility.Visible;
            }
            if (viewModel.IlluminationNames.Count >= 2)
            {
                Illumin2.Label = viewModel.IlluminationLabels[viewModel.IlluminationNames[1]];
                Illumin2.Visibility = System.Windows.Visibility.Visible;
            }
            if (viewModel.IlluminationNames.Count >= 3)
            {
                Illumin3.Label = viewModel.IlluminationLabels[viewModel.IlluminationNames[2]];
                Illumin3.Visibility = System.Windows.Visibility.Visible;
            }
            if (viewModel.IlluminationNames.Count >= 4)
            {
                Illumin4.Label = viewModel.IlluminationLabels[viewModel.IlluminationNames[3]];
                Illumin4.Visibility = System.Windows.Visibility.Visible;
            }
            if (viewModel.IlluminationNames.Count >= 5)
            {
                Illumin5.Label = viewModel.IlluminationLabels[viewModel.IlluminationNames[4]];
                Illumin5.Visibility = System.Windows.Visibility.Visible;
            }
            if (viewModel.IlluminationNames.Count >= 6)
            {
                Illumin6.Label = viewModel.IlluminationLabels[viewModel.IlluminationNames[5]];
                Illumin6.Visibility = System.Windows.Visibility.Visible;
            }
            if (viewModel.IlluminationNames.Count >= 7)
            {
                Illumin7.Label = viewModel.IlluminationLabels[viewModel.IlluminationNames[6]];
                Illumin7.Visibility = System.Windows.Visibility.Visible;
            }

            // Connect the view model.
            DataContext = viewModel;

            // Set the iamge.
            BitmapImage OriginalBitmapImage = new BitmapImage();
            // UriSource is set between BeginInit and EndInit so the bitmap loads once with that
            // source.
            OriginalBitmapImage.BeginInit();
            // The image string must be an absolute URI; a relative path makes the Uri constructor
            // throw UriFormatException.
            OriginalBitmapImage.UriSource = new System.Uri(image, System.UriKind.Absolute);
            OriginalBitmapImage.EndInit();
            DeviceImage.Source = OriginalBitmapImage;
        }
    }
}
