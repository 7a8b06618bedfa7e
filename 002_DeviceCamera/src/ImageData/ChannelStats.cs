/*
 * Holds a read-only pair of minimum and maximum pixel values, set once by the constructor.
 */
namespace DeviceCamera.ImageData
{
    public class ChannelStats
    {
        public ChannelStats(int minPixelValue, int maxPixelValue)
        {
            MinPixelValue = minPixelValue;
            MaxPixelValue = maxPixelValue;
        }

        public int MinPixelValue { get; }
        public int MaxPixelValue { get; }
    }
}
