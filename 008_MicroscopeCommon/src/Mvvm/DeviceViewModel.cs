/*
 * Mirrors an IDevice's DeviceState and CommandState for binding. The constructor takes a first
 * snapshot, and Update is polled to copy new values only when they differ by Equals. Subclasses
 * can supply menu entries and a startup-settings hook; by default they give an empty menu list and
 * do nothing.
 */
using System.Collections.Generic;
using MicroscopeInterfaces.Devices;

namespace MicroscopeCommon.Mvvm
{
    public class DeviceViewModel : ViewModelBase
    {
        private readonly IDevice microscopeDevice;

        private DeviceState deviceState;

        private CommandState commandState;

        public DeviceViewModel(IDevice microscopeDevice)
        {
            this.microscopeDevice = microscopeDevice;
            deviceState = microscopeDevice.DeviceState;
            commandState = microscopeDevice.CommandState;
        }

        // properties
        public DeviceState DeviceState => deviceState;

        public CommandState CommandState => commandState;

        // virtual functions
        public virtual void Update()
        {
            // Comparing first means listeners are notified only when the state actually changed.
            if (!deviceState.Equals(microscopeDevice.DeviceState))
            {
                SetProperty(nameof(DeviceState), ref deviceState, microscopeDevice.DeviceState);
            }

            if (!commandState.Equals(microscopeDevice.CommandState))
            {
                SetProperty(nameof(CommandState), ref commandState, microscopeDevice.CommandState);
            }
        }

        public virtual List<DeviceMenuItemInfo> GetDeviceMenuItemsInfo()
        {
            return new List<DeviceMenuItemInfo>();
        }

        public virtual void SelectStartupSettings()
        {
        }
    }
}
