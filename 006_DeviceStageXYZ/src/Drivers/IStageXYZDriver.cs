/*
 * Driver contract for a three-axis stage, covering combined or single-axis moves, per-axis speeds
 * and reading the current position, with each call returning a DriverResult.
 */
using MicroscopeInterfaces.Drivers;

namespace DeviceStageXYZ.Drivers
{
    public interface IStageXYZDriver : IDeviceDriver
    {
        DriverResult Move(double x, double y, double z);
        DriverResult MoveX(double x);
        DriverResult MoveY(double y);
        DriverResult MoveZ(double z);
        DriverResult SetSpeedX(double speedX);
        DriverResult SetSpeedY(double speedY);
        DriverResult SetSpeedZ(double speedZ);
        DriverResult GetPosition(out double x, out double y, out double z);
    }
}
