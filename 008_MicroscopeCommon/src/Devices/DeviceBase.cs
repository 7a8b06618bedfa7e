using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using MicroscopeCommon.Commands;
using MicroscopeInterfaces.Devices;
using MicroscopeInterfaces.Drivers;

namespace MicroscopeCommon.Devices
{
    /// <summary>
    /// Base of every device: one worker thread runs the device's commands one at a time and, while
    /// idle and connected, polls Update. The device is called from the UI, the TCP server and the
    /// scheduler threads at once; DeviceState and CommandState tell them what the thread is doing.
    /// </summary>
    public abstract class DeviceBase
    {
        /// <summary>
        /// Milliseconds between two Update calls while the device is idle.
        /// </summary>
        private const int UpdateInterval = 100;

        private readonly IDeviceDriver deviceDriver;

        /// <summary>
        /// One command at a time: taken by Invoke/BeginInvoke, released by the device thread once
        /// the command has run.
        /// </summary>
        private readonly SemaphoreSlim commandSlot = new SemaphoreSlim(1, 1);
        private readonly AutoResetEvent commandQueued = new AutoResetEvent(false);
        private readonly ManualResetEventSlim commandIdle = new ManualResetEventSlim(true);

        private PendingCommand pendingCommand;
        private DeviceResult lastResult = new DeviceResult();

        private Thread deviceThread;
        private volatile bool terminate;
        private volatile bool connected;
        private long timerStart;

        protected DeviceBase(string name, IDeviceDriver deviceDriver)
        {
            Name = name;
            this.deviceDriver = deviceDriver;
            DeviceState = new DeviceState(DeviceStatus.Disconnected);
            CommandState = new CommandState(CommandStatus.Success, "");
        }

        public string Name { get; }

        public DeviceState DeviceState { get; private set; }

        public CommandState CommandState { get; private set; }

        public void StartDeviceThread()
        {
            terminate = false;
            deviceThread = new Thread(Run) { IsBackground = true, Name = Name };
            deviceThread.Start();
            DeviceState = new DeviceState(DeviceStatus.Ready);
        }

        public virtual void TerminateDeviceThread()
        {
            if (deviceThread == null) return;

            terminate = true;
            commandQueued.Set();
            deviceThread.Join();
            deviceThread = null;
        }

        public virtual void ConnectDependentDevices(List<IDevice> devices)
        {
        }

        public DeviceResult Connect()
        {
            return InvokeDeviceCommand(DeviceConnectCommand, "Connect");
        }

        public DeviceResult BeginConnect()
        {
            return BeginInvokeDeviceCommand(DeviceConnectCommand, "Connect");
        }

        public DeviceResult Disconnect()
        {
            return InvokeDeviceCommand(DeviceDisconnectCommand, "Disconnect");
        }

        public DeviceResult BeginDisconnect()
        {
            return BeginInvokeDeviceCommand(DeviceDisconnectCommand, "Disconnect");
        }

        public DeviceResult Ping()
        {
            return InvokeDeviceCommand(() => deviceDriver == null ? new DeviceResult() : new DeviceResult(deviceDriver.Ping()), "Ping");
        }

        /// <summary>
        /// Waits until the command started last has ended and returns its result.
        /// </summary>
        public DeviceResult WaitReady()
        {
            commandIdle.Wait();
            return lastResult;
        }

        /// <summary>
        /// Commands a device does not know end here.
        /// </summary>
        public virtual string ExecuteJsonCommand(string command)
        {
            string commandName = CommandGeneric.GetCommandName(command);
            if (commandName == null)
                return new ResponseGeneric("Json representation of command is not valid, field 'CommandName' not found.").ToJsonString();

            return new ResponseGeneric("Command '" + commandName + "' does not exist in device '" + Name + "'.").ToJsonString();
        }

        protected virtual DeviceResult DeviceConnect()
        {
            return deviceDriver == null ? new DeviceResult() : new DeviceResult(deviceDriver.Connect());
        }

        protected virtual DeviceResult DeviceDisconnect()
        {
            return deviceDriver == null ? new DeviceResult() : new DeviceResult(deviceDriver.Disconnect());
        }

        /// <summary>
        /// Returns an error text when the device is not in order, null otherwise.
        /// </summary>
        protected virtual string Update()
        {
            return deviceDriver?.Update();
        }

        /// <summary>
        /// Runs the command on the device thread and returns its result once it has ended.
        /// </summary>
        protected T InvokeDeviceCommand<T>(Func<T> command, string commandName) where T : DeviceResult
        {
            if (Thread.CurrentThread == deviceThread)
            {
                return command();
            }
            if (deviceThread == null)
            {
                return (T)new DeviceResult("Device '" + Name + "' is not running.");
            }

            commandSlot.Wait();
            PendingCommand pending = Queue(command, commandName);
            pending.Done.Wait();
            return (T)pending.Result;
        }

        /// <summary>
        /// Hands the command to the device thread and returns at once; WaitReady gives its result.
        /// </summary>
        protected DeviceResult BeginInvokeDeviceCommand<T>(Func<T> command, string commandName) where T : DeviceResult
        {
            if (deviceThread == null)
            {
                return new DeviceResult("Device '" + Name + "' is not running.");
            }
            if (!commandSlot.Wait(0))
            {
                return new DeviceResult("Device '" + Name + "' is busy.");
            }

            Queue(command, commandName);
            return new DeviceResult();
        }

        protected void TimerReset()
        {
            timerStart = Stopwatch.GetTimestamp();
        }

        /// <summary>
        /// Milliseconds since TimerReset.
        /// </summary>
        protected double TimerElapsed()
        {
            return (Stopwatch.GetTimestamp() - timerStart) * 1000.0 / Stopwatch.Frequency;
        }

        private PendingCommand Queue(Func<DeviceResult> command, string commandName)
        {
            var pending = new PendingCommand { Command = command, Name = commandName };
            commandIdle.Reset();
            pendingCommand = pending;
            commandQueued.Set();
            return pending;
        }

        private DeviceResult DeviceConnectCommand()
        {
            DeviceResult result = DeviceConnect();
            connected = result.CommandError == null && result.DeviceError == null;
            return result;
        }

        private DeviceResult DeviceDisconnectCommand()
        {
            connected = false;
            return DeviceDisconnect();
        }

        private void Run()
        {
            while (!terminate)
            {
                if (commandQueued.WaitOne(UpdateInterval) && pendingCommand != null)
                {
                    RunCommand();
                }
                else if (connected && !terminate)
                {
                    string error = Update();
                    DeviceState = error == null ? new DeviceState(DeviceStatus.Ready) : new DeviceState(DeviceStatus.Error, error);
                }
            }

            // A command handed on after the last one ran still ends, so no caller waits forever.
            if (pendingCommand != null)
            {
                RunCommand();
            }
        }

        private void RunCommand()
        {
            PendingCommand pending = pendingCommand;
            pendingCommand = null;

            DeviceState = new DeviceState(DeviceStatus.Busy);
            CommandState = new CommandState(CommandStatus.Running, pending.Name);

            DeviceResult result;
            try
            {
                result = pending.Command();
            }
            catch (Exception ex)
            {
                result = new DeviceResult(ex.Message, ex.Message);
            }

            if (result.CommandError == null)
                CommandState = new CommandState(CommandStatus.Success, pending.Name, result.Time);
            else
                CommandState = new CommandState(CommandStatus.Error, pending.Name, result.Time, result.CommandError);

            if (result.DeviceError != null)
                DeviceState = new DeviceState(DeviceStatus.Error, result.DeviceError);
            else if (!connected)
                DeviceState = new DeviceState(DeviceStatus.Disconnected);
            else
                DeviceState = new DeviceState(DeviceStatus.Ready);

            pending.Result = result;
            lastResult = result;
            commandIdle.Set();
            commandSlot.Release();
            pending.Done.Set();
        }

        private class PendingCommand
        {
            public Func<DeviceResult> Command;
            public string Name;
            public DeviceResult Result;
            public readonly ManualResetEventSlim Done = new ManualResetEventSlim();
        }
    }
}
