using System.Collections.Generic;
using MicroscopeCommon;

namespace SchedulerBasic.Scheduler
{
    public partial class Scheduler
    {
        /// <summary>
        /// Finds the first loaded device of type T; null when there is none.
        /// </summary>
        private static void FindDeviceByType<T>(List<DeviceComponents> deviceComponentsList, out T device) where T : class
        {
            device = null;
            foreach (DeviceComponents deviceComponents in deviceComponentsList)
            {
                device = deviceComponents.Device as T;
                if (device != null)
                {
                    return;
                }
            }
        }
    }
}
