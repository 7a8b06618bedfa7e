/*
 * Exposes an image display view model as a bindable property and, each time it changes, wraps it
 * in a new ScaleBarViewModel that becomes the scale bar container's data context.
 */
using DeviceCamera.Mvvm;
using System.Windows;
using System.Windows.Controls;

namespace DeviceCamera.Controls
{
    /// <summary>
    /// Interaction logic for ScaleBarControl.xaml
    /// </summary>
    public partial class ScaleBarControl : UserControl
    {
        /// <summary>
        /// The change callback rebuilds the scale bar whenever the value is assigned or bound; the
        /// default is null, so no scale bar view model exists until a display is supplied.
        /// </summary>
        public static readonly DependencyProperty ImageDisplayProperty = DependencyProperty.Register(
            nameof(ImageDisplay), typeof(ImageBufferDisplayViewModel), typeof(ScaleBarControl),
            new PropertyMetadata(null, new PropertyChangedCallback(OnImageDisplayChanged)));

        public ScaleBarControl()
        {
            InitializeComponent();
        }

        public ImageBufferDisplayViewModel ImageDisplay
        {
            get { return (ImageBufferDisplayViewModel)GetValue(ImageDisplayProperty); }
            set { SetValue(ImageDisplayProperty, value); }
        }

        private static void OnImageDisplayChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var s = d as ScaleBarControl;
            // Setting ImageDisplay to null clears the scale bar of the previous display.
            if(s.ImageDisplay == null)
            {
                s.ScaleBarContainer.DataContext = null;
                return;
            }

            // A new view model is built for each new display, so the container binds to one made
            // from the current display.
            var vm = new ScaleBarViewModel(s.ImageDisplay);
            s.ScaleBarContainer.DataContext = vm;
        }
    }
}
