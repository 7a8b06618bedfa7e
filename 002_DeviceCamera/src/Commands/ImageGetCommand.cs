/*
 * Command that requests image data for a channel, view and 1-based plane, with an optional
 * Top/Left/Width/Height sub-region.
 */
using MicroscopeCommon.Commands;


namespace DeviceCamera.Commands
{
    public class ImageGetCommand : CommandGeneric
    {
        public int ChannelIndex { get; set; } = 0;
        public int ViewIndex { get; set; } = 0;
        public int Plane { get; set; } = 1; // In 1-based indexing
        /// <summary>
        /// Left null, these four values leave the region unspecified to whichever handler reads the
        /// command.
        /// </summary>
        public int? Top { get; set; }
        public int? Left { get; set; }
        public int? Width { get; set; }
        public int? Height { get; set; }
    }
}
