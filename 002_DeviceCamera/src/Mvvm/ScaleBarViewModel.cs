/*
 * Picks a round scale-bar length in micrometres and its on-screen width from the image's X voxel
 * size and the view's zoom and canvas width. The constructor subscribes to both the display model
 * and its view transform. The bar is recomputed whenever Metadata, Zoom or CanvasSize changes.
 */
using MicroscopeCommon.Mvvm;
using System;

namespace DeviceCamera.Mvvm
{
    public class ScaleBarViewModel : ViewModelBase
    {
        private const double MaxRelativeWidth = 0.25;
        private static readonly int[] AcceptableMultiples = new[] { 5, 2, 1 };

        private ImageBufferDisplayViewModel _imageBufferDisplay;
        private double _barSize;
        private string _text;

        public double BarSize { get => _barSize; private set => SetProperty(ref _barSize, value); }

        public string Text { get => _text; private set => SetProperty(ref _text, value); }

        public ScaleBarViewModel(ImageBufferDisplayViewModel imageBufferDisplay)
        {
            _imageBufferDisplay = imageBufferDisplay;
            imageBufferDisplay.PropertyChanged += ImageBuffer_PropertyChanged;
            imageBufferDisplay.ViewTransform.PropertyChanged += ViewTransform_PropertyChanged;
        }

        private void UpdateScaleBar()
        {
            // A zero zoom would divide by zero, and missing metadata or canvas leave the previous
            // bar in place.
            if (_imageBufferDisplay.ViewTransform.Zoom == 0
                || _imageBufferDisplay.Metadata == null
                || _imageBufferDisplay.ViewTransform.CanvasSize == null)
                return;
            // Largest length that fits in a quarter of the canvas, in µm: an 800 px canvas at zoom
            // 2 with 0.65 µm voxels gives 200 / 2 × 0.65 = 65.
            var maxWidth = _imageBufferDisplay.ViewTransform.CanvasSize.Item1 * MaxRelativeWidth
                / _imageBufferDisplay.ViewTransform.Zoom * _imageBufferDisplay.Metadata.VoxelXSize;
            // Power of ten at or below that width, here 10. Then 5, 2 and 1 times it are tried in
            // order, so 65 gives 50 µm.
            var octaveMaxWidth = Math.Pow(10, Math.Floor(Math.Log10(maxWidth)));
            foreach (var multiple in AcceptableMultiples)
            {
                var lower = multiple * octaveMaxWidth;
                // Strict comparison: a maxWidth that is exactly a round value still picks the next
                // smaller multiple. Below 1 µm the bar takes fractions, e.g. 0.5 µm.
                if (lower < maxWidth)
                {
                    Text = $"{lower}μm";
                    // Back to screen pixels: 50 / 0.65 × 2 ≈ 153.8.
                    BarSize = lower / _imageBufferDisplay.Metadata.VoxelXSize
                        * _imageBufferDisplay.ViewTransform.Zoom;
                    break;
                }
            }
        }

        private void ImageBuffer_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ImageBufferDisplayViewModel.Metadata))
                UpdateScaleBar();
        }

        private void ViewTransform_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ViewTransformViewModel.Zoom)
                || e.PropertyName == nameof(ViewTransformViewModel.CanvasSize))
                UpdateScaleBar();
        }
    }
}
