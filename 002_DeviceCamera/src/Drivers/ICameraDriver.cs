namespace DeviceCamera.Drivers
{
    using System.Collections.Generic;
    using MicroscopeInterfaces.Drivers;

    // ***********************************************************************

    /// <summary>
    /// Interface for camera drivers
    /// </summary>
    public interface ICameraDriver : IDeviceDriver
    {
        /// <summary>
        /// Prepare for image acquisition
        /// </summary>
        DriverResult AcquireInitialize(bool camera1, bool camera2);

        /// <param name="channelSequence">list of list of channel indices</param>
        /// <param name="cameraSequence">cameras for each channel, 1 or 2 refering to the two cameras - ignored for singly mounted camera, i.e. acquire on all cameras</param>
        DriverResult Acquire(int frames, List<List<int>> channelSequence, ImageData.ImageBuffer buffer, bool view1, bool view2, List<List<int>> cameraSequence);

        /// <summary>
        /// Sets the sensor area read out; the AOI properties report the resulting area, and
        /// SensorWidth and SensorHeight bound it.
        /// </summary>
        DriverResult SetAOI(int width, int height, int offsetX, int offsetY);
        int AOIOffsetX { get; }
        int AOIOffsetY { get; }
        int AOIWidth { get; }
        int AOIHeight { get; }
        int SensorWidth { get; }
        int SensorHeight { get; }

        /// <summary>
        /// Temperature is returned through the out parameter; the DriverResult reports whether the
        /// read worked.
        /// </summary>
        DriverResult ReadSensorTemperature(out double t);
    }
}
