namespace DeviceCamera.Devices
{
    /// <summary>
    /// Camera numbers in a plane's camera sequence, as AcquisitionSettings numbers the cameras.
    /// </summary>
    public enum ECameraView
    {
        Cam1 = 0,
        Cam2 = 1
    }
}
