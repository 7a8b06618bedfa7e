/*
 * Describes one overlay shape: its position, size, rotation, kind and whether it is active, all
 * set only by the constructors. The second constructor accepts a photomanipulation region kind and
 * maps it to the overlay kind.
 */
using DevicePhotomanipulation.Mvvm;

namespace DeviceCamera.Mvvm
{
    public class OverlayRegion
    {
        public OverlayRegion(double offsetX, double offsetY, double width, double height,
            double rotation, OverlayRegionType type, bool active)
        {
            OffsetX = offsetX;
            OffsetY = offsetY;
            Width = width;
            Height = height;
            Rotation = rotation;
            Type = type;
            Active = active;
        }

        public OverlayRegion(double offsetX, double offsetY, double width, double height,
            double rotation, PhotomanRegionType type, bool active)
        {
            OffsetX = offsetX;
            OffsetY = offsetY;
            Width = width;
            Height = height;
            Rotation = rotation;

            // Only Point and Line are mapped; any other PhotomanRegionType leaves Type at the
            // enum's default value.
            if (type == PhotomanRegionType.Point)
            {
                Type = OverlayRegionType.Point;
            }

            if (type == PhotomanRegionType.Line)
            {
                Type = OverlayRegionType.Line;
            }

            Active = active;
        }

        public double OffsetX { get; private set; }

        public double OffsetY { get; private set; }

        /// <summary>
        /// No constructor sets OffsetZ, so it is always 0.
        /// </summary>
        public double OffsetZ { get; private set; }

        public double Width { get; private set; }

        public double Height { get; private set; }

        public double Rotation { get; private set; }

        public OverlayRegionType Type { get; private set; }

        public bool Active { get; private set; }
    }
}
