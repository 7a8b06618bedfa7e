/*
 * Immutable record of acquisition details for one image set: position, settings, time point and
 * interval, voxel sizes and a coordinate triple, all fixed at construction.
 */
using System;

namespace DeviceCamera.ImageData
{
    public class ImageMetadata
    {
        public ImageMetadata(string position, string settings, int timePoint, double? timeInterval, double voxelXSize, double voxelYSize, double? voxelZSize, Tuple<double, double, double> coordinate)
        {
            Position = position;
            Settings = settings;
            TimePoint = timePoint;
            TimeInterval = timeInterval;
            VoxelXSize = voxelXSize;
            VoxelYSize = voxelYSize;
            VoxelZSize = voxelZSize;
            Coordinates = coordinate;
        }

        public string Position { get; }
        /// <summary>
        /// ImageBuffer.SetSize compares this string by value with the previous metadata's to decide
        /// whether to keep each channel's display settings.
        /// </summary>
        public string Settings { get; }
        public int TimePoint { get; }
        public double? TimeInterval { get; }
        public double VoxelXSize { get; }
        public double VoxelYSize { get; }
        public double? VoxelZSize { get; }
        public Tuple<double, double, double> Coordinates { get; }
    }
}
