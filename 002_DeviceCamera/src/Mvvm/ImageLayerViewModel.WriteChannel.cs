using DeviceCamera.ImageData;

namespace DeviceCamera.Mvvm
{
    public partial class ImageLayerViewModel
    {
        /// <summary>
        /// Adds one channel's plane into the RGB24 image: each 16-bit pixel is scaled to 0-255
        /// between the channel's minimum and maximum (the statistics' when autoscaled, the
        /// settings' otherwise) and added, saturating, to the colour's R, G and B bytes. The
        /// statistics are computed when none are given.
        /// </summary>
        /// <param name="channel">Channel index.</param>
        /// <param name="plane">Plane number, 1-based.</param>
        /// <param name="view">View number, 1-based.</param>
        private unsafe void WriteChannel(int channel, int plane, int view, int width, int height, byte* rgbPointer,
            ChannelDisplaySettings displaySettings, ref ChannelStats stats)
        {
            byte[] data = _imageBuffer.GetImage(channel, view - 1, plane - 1, out int? id, out ImageSize size);
            if (data == null || size.Width != width || size.Height != height)
            {
                return;
            }

            ImageColor color = displaySettings.Color;
            bool red = color == ImageColor.Red || color == ImageColor.Magenta || color == ImageColor.Yellow || color == ImageColor.White;
            bool green = color == ImageColor.Green || color == ImageColor.Cyan || color == ImageColor.Yellow || color == ImageColor.White;
            bool blue = color == ImageColor.Blue || color == ImageColor.Cyan || color == ImageColor.Magenta || color == ImageColor.White;

            fixed (byte* dataPointer = data)
            {
                ushort* pixels = (ushort*)dataPointer;
                if (stats == null)
                {
                    stats = ComputeChannelStats(width, height, pixels);
                }

                int min = displaySettings.Autoscale ? stats.MinPixelValue : displaySettings.Min;
                int max = displaySettings.Autoscale ? stats.MaxPixelValue : displaySettings.Max;

                for (int px = 0; px < width * height; px++)
                {
                    int value = pixels[px];
                    int scaled = value <= min ? 0 : value >= max ? 255 : (value - min) * 255 / (max - min);
                    byte* rgb = rgbPointer + px * 3;
                    if (red) rgb[0] = (byte)System.Math.Min(255, rgb[0] + scaled);
                    if (green) rgb[1] = (byte)System.Math.Min(255, rgb[1] + scaled);
                    if (blue) rgb[2] = (byte)System.Math.Min(255, rgb[2] + scaled);
                }
            }
        }
    }
}
