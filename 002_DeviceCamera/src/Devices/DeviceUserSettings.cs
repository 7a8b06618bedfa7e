/*
 * Holds the names of the camera and storage entries to apply when user settings load; both are
 * required.
 */
using Newtonsoft.Json;

namespace DeviceCamera.Devices
{ 
    // User adjusted settings
    //
    public class DeviceUserSettings
    {
        [JsonRequired]
        public string CameraSettings;

        [JsonRequired]
        public string StorageSettings;
    }
}
