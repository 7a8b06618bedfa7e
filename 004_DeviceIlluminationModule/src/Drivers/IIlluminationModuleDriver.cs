/*
 * Device driver contract that adds Set, which takes a branch index plus three translation and two
 * rotation values and returns a DriverResult.
 */
using MicroscopeInterfaces.Drivers;

namespace DeviceIlluminationModule.Drivers
{
    public interface IIlluminationModuleDriver : IDeviceDriver
    {
        DriverResult Set(int branch, double translX, double rotX, double translY, double translZ, double rotZ);
    }
}
