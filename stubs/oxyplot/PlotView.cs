// Stand-in for OxyPlot.Wpf's PlotView, which no package registry here serves. It is compiled into
// EnvironmentControl and holds only what MainWindow uses: a control that shows the PlotModel bound
// to Model as OxyPlot.SkiaSharp's PngExporter renders it at the control's size, rendered again
// each second and when the model or the size changes. On a system with OxyPlot.Wpf the package's
// PlotView takes its place.
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using OxyPlot.SkiaSharp;

namespace OxyPlot.Wpf
{
    public class PlotView : Control
    {
        public static readonly DependencyProperty ModelProperty = DependencyProperty.Register(nameof(Model), typeof(PlotModel),
            typeof(PlotView), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        private readonly DispatcherTimer renderTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };

        public PlotView()
        {
            this.renderTimer.Tick += (sender, e) => this.InvalidateVisual();
            this.Loaded += (sender, e) => this.renderTimer.Start();
            this.Unloaded += (sender, e) => this.renderTimer.Stop();
        }

        public PlotModel Model
        {
            get => (PlotModel)this.GetValue(ModelProperty);
            set => this.SetValue(ModelProperty, value);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            int width = (int)this.ActualWidth, height = (int)this.ActualHeight;
            if (this.Model == null || width < 1 || height < 1) return;

            var png = new MemoryStream();
            PngExporter.Export(this.Model, png, width, height);
            png.Position = 0;
            drawingContext.DrawImage(BitmapFrame.Create(png, BitmapCreateOptions.None, BitmapCacheOption.OnLoad), new Rect(this.RenderSize));
        }
    }
}
