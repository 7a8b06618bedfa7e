/*
 * Response that copies an image buffer's dimensions and acquisition metadata, plus a
 * caller-supplied numerical aperture, into read-only properties for the reply.
 */
using DeviceCamera.ImageData;
using MicroscopeCommon.Commands;


namespace DeviceCamera.Commands
{
    public class ImageInfoGetResponse : ResponseGeneric
    {
        public ImageInfoGetResponse(ImageBuffer imageBuffer, double numericalAperture) : base((string)null)
        {
            // An empty buffer yields a failed response with every property left at its default
            // (zero or null), so size and metadata are read only when an image exists.
            if (imageBuffer.IsEmpty)
            {
                Success = false;
                ErrorMessage = "To image available!";
                return;
            }

            // Size gives the five dimensions and GetMetadata the position, settings, time point
            // and voxel sizes; the voxel and time values can be null, which the nullable
            // properties keep.
            var size = imageBuffer.Size;
            var metadata = imageBuffer.GetMetadata();

            Width = size.Width;
            Height = size.Height;
            Planes = size.Planes;
            Channels = size.Channels;
            Views = size.Views;
            Position = metadata.Position;
            Settings = metadata.Settings;
            TimePoint = metadata.TimePoint;
            VoxelX = metadata.VoxelXSize;
            VoxelY = metadata.VoxelYSize;
            VoxelZ = metadata.VoxelZSize;
            NumericalAperture = numericalAperture;
        }

        public int Width { get; private set; }
        public int Height { get; private set; }
        public int Planes { get; private set; }
        public int Channels { get; private set; }
        public int Views { get; private set; }
        public string Position { get; private set; }
        public string Settings { get; private set; }
        public int? TimePoint { get; private set; }
        public double? VoxelX { get; private set; }
        public double? VoxelY { get; private set; }
        public double? VoxelZ { get; private set; }
        public double NumericalAperture { get; private set; }
    }
}
