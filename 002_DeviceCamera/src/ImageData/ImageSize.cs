/*
 * Immutable five-part image dimension with value equality, so two sizes with the same width,
 * height, planes, channels and views compare equal whether or not they are the same object.
 */
using System;

namespace DeviceCamera.ImageData
{
    public class ImageSize : IEquatable<ImageSize>
    {
        public ImageSize(int width, int height, int planes, int channels, int views)
        {
            Width = width;
            Height = height;
            Planes = planes;
            Channels = channels;
            Views = views;
        }

        public int Width { get; }
        public int Height { get; }
        public int Planes { get; }
        public int Channels { get; }
        public int Views { get; }
        /// <summary>
        /// A size counts as empty when any single dimension is zero, including Views.
        /// </summary>
        public bool IsEmpty { get { if (Width == 0 || Height == 0 || Planes == 0 || Channels == 0  || Views == 0) return true; else return false; } }


        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (object.ReferenceEquals(this, obj)) return true;
            var objAsPart = obj as ImageSize;
            if (objAsPart == null) return false;
            return (Width == objAsPart.Width && Height == objAsPart.Height && Planes == objAsPart.Planes && Channels == objAsPart.Channels && Views == objAsPart.Views);
        }

        public bool Equals(ImageSize ibs)
        {
            if (ibs == null) return false;
            if (Object.ReferenceEquals(this, ibs)) return true;
            return (Width == ibs.Width && Height == ibs.Height && Planes == ibs.Planes && Channels == ibs.Channels && Views == ibs.Views);
        }

        public override int GetHashCode()
        {
            // Equal sizes always give equal hashes, but different sizes can collide. For example,
            // 512x512 with 10 planes, 2 channels and 1 view gives 513*513 + 11 + 3000 + 10000 =
            // 276180. Under unchecked arithmetic, large values wrap instead of throwing.
            return (Width + 1) * (Height + 1) + (Planes + 1) + 1000 * (Channels + 1) + 5000 * (Views + 1);
        }
    }
}
