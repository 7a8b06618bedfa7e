using MicroscopeInterfaces.Drivers;

namespace DeviceAcquisitionController.Drivers {
    /// <summary>
    /// Interface for Acquisition controller driver.
    /// </summary>
    public interface IAcquisitionControllerDriver : IDeviceDriver {
        DriverResult Acquire(AcquisitionCommand command);

        /// <summary>
        /// T is the total program length that the per-channel segments are built to sum to.
        /// </summary>
        AcquisitionCommand GetNewAcquisitionCommand(int T);
    }
}
