using MicroscopeInterfaces.Drivers;

namespace DeviceFilterWheel.Drivers
{
    /// <summary> Interface for a filter wheel driver. </summary>
    public interface IFilterWheelDriver : IDeviceDriver
    {
        /// <summary> Move the filter wheel to a given position. </summary>
        /// <param name="position">Absolute filter wheel position.</param>
        /// <returns>Result of the command.</returns>
        DriverResult Move(int position);

        /// <summary> Get the current filter wheel position. </summary>
        /// <param name="position">Current filter wheel position.</param>
        /// <returns>Result of the command.</returns>
        DriverResult GetPosition(out int position);

    }
}
