/*
 * Keeps the scale-and-translate matrix that places the image on the canvas. Zoom is clamped to
 * 0.1–10, and offsets are limited so that a smaller image is centred and a larger one always
 * covers the canvas. Image and canvas sizes arrive separately, and every transform change waits
 * until both are known. A new image size refits, the first canvas size fits, and later canvas
 * resizes keep the zoom and shift the offsets by half the change. Zoom and the offsets are read
 * back from the matrix as notifying properties.
 */
using System;
using System.Windows.Media;
using MicroscopeCommon.Mvvm;

namespace DeviceCamera.Mvvm
{
    public class ViewTransformViewModel : ViewModelBase
    {
        public const double MaxZoom = 10;
        public const double MinZoom = 0.1;

        private Matrix _transform;
        private Tuple<int, int> _imageSize;
        private Tuple<int, int> _canvasSize;

        public Matrix Transform
        {
            get => _transform;
            private set
            {
                // Compared before SetProperty overwrites the field, so only the changed parts
                // raise notifications. M11 alone stands for zoom because M22 is always set to the
                // same value.
                var zoomWasChanged = _transform.M11 != value.M11;
                var offsetXWasChanged = _transform.OffsetX != value.OffsetX;
                var offsetYWasChanged = _transform.OffsetY != value.OffsetY;
                SetProperty(ref _transform, value);
                if (zoomWasChanged)
                    OnPropertyChanged(nameof(Zoom));
                if (offsetXWasChanged)
                    OnPropertyChanged(nameof(OffsetX));
                if (offsetYWasChanged)
                    OnPropertyChanged(nameof(OffsetY));
            }
        }

        public double Zoom => Transform.M11;

        public double OffsetX => Transform.OffsetX;

        public double OffsetY => Transform.OffsetY;

        public Tuple<int, int> CanvasSize { get => _canvasSize; private set => SetProperty(ref _canvasSize, value); }

        public Tuple<int, int> ImageSize { get => _imageSize; private set => SetProperty(ref _imageSize, value); }

        public ViewTransformViewModel()
        {
            // Identity gives zoom 1 and zero offsets until the sizes arrive.
            Transform = Matrix.Identity;
        }

        public void ZoomFit()
        {
            if (CanvasSize == null || ImageSize == null)
                return;
            // A 1000×600 canvas and a 2048×2048 image give 0.488 and 0.293. The smaller one keeps
            // the whole image visible.
            var zoomX = (double)CanvasSize.Item1 / ImageSize.Item1;
            var zoomY = (double)CanvasSize.Item2 / ImageSize.Item2;
            var zoom = Math.Min(zoomX, zoomY);
            ZoomTo(zoom);
        }

        public void ZoomTo(double zoom)
        {
            if (CanvasSize == null || ImageSize == null)
                return;
            // These are centred offsets, which SetTransform may still replace.
            var offsetX = (CanvasSize.Item1 - ImageSize.Item1 * zoom) / 2;
            var offsetY = (CanvasSize.Item2 - ImageSize.Item2 * zoom) / 2;
            SetTransform(zoom, offsetX, offsetY);
        }

        public void SetTransform(double zoom, double offsetX, double offsetY)
        {
            if (CanvasSize == null || ImageSize == null)
                return;
            // Ensure reasonable values for zoom level
            zoom = Math.Min(MaxZoom, Math.Max(MinZoom, zoom));
            // Get the width and height of the image at the new zoom level
            var viewWidth = ImageSize.Item1 * zoom;
            var viewHeight = ImageSize.Item2 * zoom;
            // Adjust position of the image so that it stays within the constraints of the canvas
            if (viewWidth < CanvasSize.Item1)
                offsetX = (CanvasSize.Item1 - viewWidth) / 2; // Center horizontally
            else
                offsetX = Math.Max(Math.Min(offsetX, 0), CanvasSize.Item1 - viewWidth); // Constraint to [CanvasWidth - viewWidth, 0]
            if (viewHeight < CanvasSize.Item2)
                offsetY = (CanvasSize.Item2 - viewHeight) / 2; // Center vertically
            else
                offsetY = Math.Max(Math.Min(offsetY, 0), CanvasSize.Item2 - viewHeight); // Constraint to [CanvasHeight - viewHeight, 0]
            // Set the new view transform
            Transform = new Matrix(zoom, 0, 0, zoom, offsetX, offsetY);
        }

        public void UpdateCanvasSize(int canvasWidth, int canvasHeight)
        {
            if (CanvasSize != null &&
                canvasWidth == CanvasSize.Item1 &&
                canvasHeight == CanvasSize.Item2)
                return;
            var oldCanvasSize = CanvasSize;
            CanvasSize = new Tuple<int, int>(canvasWidth, canvasHeight);
            if (oldCanvasSize != null)
            {
                // Integer division of the change: widening from 800 to 1001 shifts the offset by
                // 100, keeping the canvas centre on about the same image point.
                var newOffsetX = OffsetX + (CanvasSize.Item1 - oldCanvasSize.Item1) / 2;
                var newOffsetY = OffsetY + (CanvasSize.Item2 - oldCanvasSize.Item2) / 2;
                SetTransform(Zoom, newOffsetX, newOffsetY);
            }
            else
            {
                // The first canvas size fits an image whose size came before it.
                ZoomFit();
            }
        }

        public void UpdateImageSize(int imageWidth, int imageHeight)
        {
            // An unchanged size keeps the zoom and pan. Otherwise the image is refitted once a
            // canvas size exists.
            if (ImageSize != null &&
                imageWidth == ImageSize.Item1 &&
                imageHeight == ImageSize.Item2)
                return;
            ImageSize = new Tuple<int, int>(imageWidth, imageHeight);
            ZoomFit();
        }
    }
}
