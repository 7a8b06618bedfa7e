/*
 * Runs microscope acquisitions (single snaps, live view, previews, photomanipulation and time
 * lapses) on one dedicated worker thread that drives the stage, the settable devices, the camera
 * and the acquisition controller. Each public entry point stores a closure in schedulerCommand and
 * sets schedulerThreadStart under schedulerThreadLock. Run picks the closure up, clears the
 * pending flags, invokes it, then signals completion and resets the start event; while that event
 * is set, other queuing calls are ignored. Acquisitions follow a fixed order: set device settings,
 * move the stage, arm the camera, trigger the controller, then wait for the camera. State,
 * Progress and Command changes are passed to UIDispatcher, and pause-after-position is coordinated
 * with JSON callers through pauseLock and three events.
 */
using MicroscopeInterfaces.Devices;
using MicroscopeCommon.Commands;
using MicroscopeCommon.Utilities;
using DeviceCamera.Devices;
using DeviceCamera.Drivers;
using DeviceCamera.ImageData;
using DeviceAcquisitionController.Devices;
using NLog;
using SchedulerBasic.Commands;
using SchedulerBasic.Mvvm;
using MicroscopeCommon;
using DeviceStageXYZ.Devices;
using DeviceStageXYZ.Mvvm;
using DevicePhotomanipulation.Devices;
using DevicePhotomanipulation.Mvvm;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;

namespace SchedulerBasic.Scheduler
{
    public partial class Scheduler
    {
        /// <summary>
        /// Written to only when a triggered image fails to reach the camera buffer in
        /// SnapSimultanousChannels.
        /// </summary>
        private static Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// When true, each single-channel trigger waits up to 500 ms for the camera buffer's
        /// ImageArrived signal and sends the trigger a second time if none came.
        /// </summary>
        private bool verifyCameraImageReceived;

        /// <summary>
        /// Every device from the constructor list, in list order, whether settable or not;
        /// SaveAllSettings asks each one to save its user settings.
        /// </summary>
        private List<IDevice> devicesAll;
        /// <summary>
        /// Keyed by DeviceComponents.Name. Each list holds the settable device first and then its
        /// linked device, if one was found. SetSettableDevices sends the same settings string to
        /// every device in a list, while GetDeviceSettingsDescription asks only the first one.
        /// </summary>
        private Dictionary<string, List<ISettableDevice>> settableDevices;

        /// <summary>
        /// Stage, camera and acquisition controller are filled in the constructor and are then read
        /// by every acquisition path.
        /// </summary>
        private StageXYZDevice deviceStage;
        private CameraDevice deviceCamera;
        private AcquisitionControllerDevice deviceAcquisitionController;
        /// <summary>
        /// Kept only when the three filter wheels below are also present; otherwise the constructor
        /// sets it back to null.
        /// </summary>
        private PhotomanipulationDevice devicePhotomanipulation;
        /// <summary>
        /// The three filter wheels are looked up by Device.Name only when a photomanipulation
        /// device exists. Photomanipulate sets the emission wheels to "Photomanipulation" and the
        /// illumination wheel to the chosen filter.
        /// </summary>
        private ISettableDevice deviceIlluminationFilterWheel;
        private ISettableDevice deviceEmissionFilterWheel1;
        private ISettableDevice deviceEmissionFilterWheel2;

        /// <summary>
        /// The one thread that runs every queued command, so acquisitions never overlap; it is
        /// created and started at the end of the constructor.
        /// </summary>
        private Thread schedulerThread;
        /// <summary>
        /// Run checks this between 100 ms waits for a command, so when idle the thread stops within
        /// about 100 ms of TerminateSchedulerThread setting it.
        /// </summary>
        private bool schedulerThreadTerminate;
        /// <summary>
        /// Makes the "is the start event set?" check and the write of schedulerCommand one step, so
        /// two callers cannot both install a command. The JSON Snap path keeps holding it until its
        /// acquisition finishes.
        /// </summary>
        private object schedulerThreadLock = new object();
        /// <summary>
        /// Set when a command is queued and reset by Run only after the command returns, so IsSet
        /// means the worker is busy.
        /// </summary>
        private ManualResetEventSlim schedulerThreadStart;
        /// <summary>
        /// Started and Completed are set by Run for every command; only the JSON Snap path resets
        /// and waits on them, which makes its reply wait for the acquisition.
        /// </summary>
        private ManualResetEventSlim schedulerThreadStarted;
        private ManualResetEventSlim schedulerThreadCompleted;

        /// <summary>
        /// Guards the paused flag, the pause fields and the events below, so the worker entering or
        /// leaving a pause cannot interleave with a ContinueFromPause request.
        /// </summary>
        private object pauseLock = new object();
        /// <summary>
        /// Set by ContinueFromPause to release the worker; the worker resets it each time it enters
        /// a pause.
        /// </summary>
        private ManualResetEventSlim pauseContinue = new ManualResetEventSlim(false);
        /// <summary>
        /// Set while the worker is held after a position; WaitForPause blocks on it.
        /// </summary>
        private ManualResetEventSlim pauseEntered = new ManualResetEventSlim(false);
        /// <summary>
        /// Set by the worker as it leaves a pause; ContinueFromPause waits on it so its reply comes
        /// only after the worker has resumed.
        /// </summary>
        private ManualResetEventSlim pauseExitted = new ManualResetEventSlim(false);

        /// <summary>
        /// Raised through UIDispatcher each time the matching property setter runs, not directly on
        /// the worker thread.
        /// </summary>
        public event EventHandler StateChanged;
        public event EventHandler ProgressChanged;
        public event EventHandler CommandChanged;

        /// <summary>
        /// Sorts settable devices into three groups by SetMode: BeforePosition devices become
        /// columns of the scheduler model, BeforeSettings devices columns of each settings, and
        /// BeforeStack devices columns of each channel. Because every group is added to
        /// settableDevices with Dictionary.Add, two components with the same Name throw
        /// ArgumentException. It then builds the fixed 4×4 model, resolves the special devices and
        /// starts the worker thread.
        /// </summary>
        public Scheduler(List<DeviceComponents> deviceComponentsList, bool verifyCameraImageReceived)
        {
            this.verifyCameraImageReceived = verifyCameraImageReceived;

            settableDevices = new Dictionary<string, List<ISettableDevice>>();

            List<string> names = new List<string>();
            List<string> modeHeaders = new List<string>();

            List<string> namesSlidingSet1 = new List<string>();
            List<string> modeHeadersSlidingSet1 = new List<string>();

            List<string> namesSlidingSet2 = new List<string>();
            List<string> modeHeadersSlidingSet2 = new List<string>();

            foreach (DeviceComponents deviceComponents in deviceComponentsList)
            {
                // Components that are not ISettableDevice give null here and fall through all
                // three mode checks, so they appear only in devicesAll.
                ISettableDevice device = deviceComponents.Device as ISettableDevice;
                // SetLinkedDevice names another component whose device is set together with this
                // one; a null name or a non-settable match yields no linked device.
                ISettableDevice linkdedDevice = FindSettableDevice(deviceComponentsList, device?.SetLinkedDevice);

                List<ISettableDevice> linkedDevices = new List<ISettableDevice>();
                if (device != null)
                {
                    linkedDevices.Add(device);
                }
                if (linkdedDevice != null)
                {
                    linkedDevices.Add(linkdedDevice);
                }

                // The three checks test one SetMode value, so each device lands in at most one
                // group; devices with any other mode never enter settableDevices.
                if (device != null && device.SetMode == SetMode.BeforePosition)
                {
                    settableDevices.Add(deviceComponents.Name, linkedDevices);

                    names.Add(deviceComponents.Name);
                    modeHeaders.Add(device.SetLabel);
                }
                if (device != null && device.SetMode == SetMode.BeforeSettings)
                {
                    settableDevices.Add(deviceComponents.Name, linkedDevices);

                    namesSlidingSet1.Add(deviceComponents.Name);
                    modeHeadersSlidingSet1.Add(device.SetLabel);
                }
                if (device != null && device.SetMode == SetMode.BeforeStack)
                {
                    settableDevices.Add(deviceComponents.Name, linkedDevices);

                    namesSlidingSet2.Add(deviceComponents.Name);
                    modeHeadersSlidingSet2.Add(device.SetLabel);
                }
            }

            // The top-level model only gets the BeforePosition columns; AcquireTimePoint applies
            // them once per position before any settings run.
            schedulerSettings = new SchedulerModel(names, modeHeaders);

            // Both loops run for 1 to 4, giving four settings numbered 1–4, each with four
            // channels numbered 1–4, so sixteen channel models that all share the same BeforeStack
            // columns. GenerateChannelSequence relies on sibling channels having their
            // DeviceSettings in the same order.
            for (int i = 1; i < 5; i++)
            {
                SettingsModel settings = new SettingsModel(i, namesSlidingSet1, modeHeadersSlidingSet1);
                schedulerSettings.Settings.Add(settings);
                for (int j = 1; j < 5; j++)
                {
                    ChannelModel channel = new ChannelModel(j, namesSlidingSet2, modeHeadersSlidingSet2);
                    settings.Channels.Add(channel);
                }
            }

            schedulerSettings.Photomanipulation = new PhotomanipulationSettingsModel();

            devicesAll = new List<IDevice>();
            foreach (DeviceComponents deviceComponents in deviceComponentsList)
            {
                devicesAll.Add(deviceComponents.Device);
            }

            FindDeviceByType(deviceComponentsList, out deviceStage);
            FindDeviceByType(deviceComponentsList, out deviceCamera);
            FindDeviceByType(deviceComponentsList, out deviceAcquisitionController);

            // Takes the first PhotomanipulationDevice in the list and ignores any later ones.
            devicePhotomanipulation = null;
            foreach (DeviceComponents deviceComponents in deviceComponentsList)
            {
                devicePhotomanipulation = deviceComponents.Device as PhotomanipulationDevice;
                if (devicePhotomanipulation != null)
                {
                    break;
                }
            }
            // Matching here uses Device.Name, not DeviceComponents.Name; when several devices
            // share a name, the last one in the list wins.
            if (devicePhotomanipulation != null)
            {
                foreach (DeviceComponents deviceComponents in deviceComponentsList)
                {
                    if (deviceComponents.Device.Name == "ILFW")
                    {
                        deviceIlluminationFilterWheel = deviceComponents.Device as ISettableDevice;
                    }
                    if (deviceComponents.Device.Name == "EMFW1")
                    {
                        deviceEmissionFilterWheel1 = deviceComponents.Device as ISettableDevice;
                    }
                    if (deviceComponents.Device.Name == "EMFW2")
                    {
                        deviceEmissionFilterWheel2 = deviceComponents.Device as ISettableDevice;
                    }
                }

                // All three wheels are needed for photomanipulation, so the device reference is
                // cleared when any of them is missing or is not settable.
                if (deviceIlluminationFilterWheel == null || deviceEmissionFilterWheel1 == null || deviceEmissionFilterWheel2 == null)
                {
                    devicePhotomanipulation = null;
                }
            }

            // All three start unsignaled, so the thread started below idles in its 100 ms wait
            // loop until a command is queued.
            schedulerThreadStart = new ManualResetEventSlim();
            schedulerThreadStarted = new ManualResetEventSlim();
            schedulerThreadCompleted = new ManualResetEventSlim();

            schedulerThreadTerminate = false;
            // The thread is started before the initial state is set; it does nothing until
            // schedulerThreadStart is set, so the order does not matter for acquisitions.
            schedulerThread = new Thread(this.Run);
            schedulerThread.Priority = ThreadPriority.AboveNormal;
            schedulerThread.Start();

            // The setters queue the first State, Progress and Command change notifications.
            state = SchedulerState.Ready();
            progress = 0;
            command = SchedulerCommand.Ready;
        }

        /// <summary>
        /// Returns the first entry whose Name equals deviceName and whose device is settable. An
        /// entry with the right name but a non-settable device leaves device null and the search
        /// continues. A null name returns null straight away.
        /// </summary>
        private ISettableDevice FindSettableDevice(List<DeviceComponents> deviceComponentsList, string deviceName)
        {
            if (deviceName == null)
            {
                return null;
            }

            ISettableDevice device = null;
            foreach (DeviceComponents deviceComponents in deviceComponentsList)
            {
                if (deviceComponents.Name == deviceName)
                {
                    device = deviceComponents.Device as ISettableDevice;
                }
                if (device != null)
                {
                    break;
                }
            }
            return device;
        }

        /// <summary>
        /// The live model edited by the UI. Start passes it to the worker uncloned, and
        /// SchedulerStart clones it at each time point, so edits made between time points apply to
        /// later ones.
        /// </summary>
        private SchedulerModel schedulerSettings;
        public SchedulerModel SchedulerSettings
        {
            get { return schedulerSettings; }
        }

        /// <summary>
        /// The setter passes OnStateChanged to UIDispatcher.Add instead of raising the event
        /// itself, so listeners are not called on the worker thread.
        /// </summary>
        private SchedulerState state;
        public SchedulerState State
        {
            get
            {
                return state;
            }
            private set
            {
                state = value;
                UIDispatcher.Add(OnStateChanged);
            }
        }

        /// <summary>
        /// Set by Pause. While SchedulerStart waits for the next time point, this flag is passed to
        /// WaitTimePoint and shown as a Paused state. Start clears it to resume. Run clears all
        /// three pending flags before and after every command.
        /// </summary>
        public bool PendingPause { get; private set;  }

        /// <summary>
        /// Checked by the wait loops and by ShouldStop, so a time lapse ends after the current time
        /// point's positions finish; Live also stops on it.
        /// </summary>
        public bool PendingStop { get; private set;  }

        /// <summary>
        /// Like PendingStop, but AcquireTimePoint also checks it between settings and between
        /// positions, leaving the current time point early.
        /// </summary>
        public bool PendingAbort { get; private set; }

        /// <summary>
        /// A percentage from 0 to 100, computed per position in AcquireTimePoint and set back to 0
        /// when a time lapse ends or fails.
        /// </summary>
        private double progress;
        public double Progress
        {
            get
            {
                return progress;
            }
            private set
            {
                progress = value;
                UIDispatcher.Add(OnProgressChanged);
            }
        }

        private SchedulerCommand command;
        public SchedulerCommand Command
        {
            get
            {
                return command;
            }
            private set
            {
                command = value;
                UIDispatcher.Add(OnCommandChanged);
            }
        }

        /// <summary>
        /// Handles one JSON command and returns a JSON reply; a null commandName means the text
        /// could not be parsed. Start, Stop, PauseAfterPosition and NoPauseAfterPosition only set
        /// flags or queue work and reply at once. Snap, WaitForPause and ContinueFromPause block
        /// the calling thread. WaitForPause returns null when ct is cancelled.
        /// </summary>
        public string ExecuteJsonCommand(string command, CancellationToken ct)
        {
            string commandName = CommandGeneric.GetCommandName(command);
            if (commandName == null)
            {
                return new ResponseGeneric("JSON representation of command is not valid.").ToJsonString();
            }

            switch (commandName)
            {
                case "Ping":
                {
                    return new ResponseGeneric().ToJsonString();
                }
                case "Start":
                {
                    // If a pause is pending, Start only clears it and the running time lapse
                    // continues; otherwise it queues a new time lapse.
                    Start();
                    return new ResponseGeneric().ToJsonString();
                }
                case "Stop":
                {
                    Stop();
                    return new ResponseGeneric().ToJsonString();
                }
                case "Snap":
                {
                    string errorString = Json.TryLoadFromJsonString(command, out CommandSnap snapCommand);
                    if (errorString != null)
                    {
                        return new ResponseGeneric("Json representation of 'Snap' command is not valid. " + errorString).ToJsonString();
                    }

                    // The selected settings and channel are captured before queueing, so later
                    // changes to the selection do not affect this snap.
                    SettingsModel settings = schedulerSettings.SelectedSettings;
                    ChannelModel channel = settings.SelectedChannel;

                    // The lock is held through both waits below, so any other queuing call blocks
                    // until this snap is done. The busy check makes sure no other command is
                    // running when this one is installed.
                    lock (schedulerThreadLock)
                    {
                        if (schedulerThreadStart.IsSet)
                        {
                            return new ResponseGeneric("Time lapse controller is busy.").ToJsonString();
                        }

                        // Cleared before the start event is set, so the waits below cannot return
                        // on signals left over from an earlier command.
                        schedulerThreadStarted.Reset();
                        schedulerThreadCompleted.Reset();

                        // Passes the JSON illumination overrides and the fast flag; fast skips
                        // every device-settings step in AcquireChannel.
                        schedulerCommand = () =>
                        {
                            SchedulerSnap(schedulerSettings, settings, channel, snapCommand.Illumination1, snapCommand.Illumination2, snapCommand.Fast);
                        };
                        schedulerThreadStart.Set();

                        // First waits for Run to take the command, then for the command to finish,
                        // so the reply is sent only after the acquisition.
                        schedulerThreadStarted.Wait();
                        schedulerThreadCompleted.Wait();
                    }
                    return new ResponseGeneric().ToJsonString();
                }
                case "PauseAfterPosition":
                {
                    // Read by AcquireTimePoint after each position. Clearing it with
                    // NoPauseAfterPosition also releases a pause that is in progress, within about
                    // 100 ms.
                    pauseAfterPosition = true;
                    return new ResponseGeneric().ToJsonString();
                }
                case "NoPauseAfterPosition":
                {
                    pauseAfterPosition = false;
                    return new ResponseGeneric().ToJsonString();
                }
                case "WaitForPause":
                {
                    string errorString = Json.TryLoadFromJsonString(command, out CommandWaitForPause waitForPauseCommand);
                    if (errorString != null)
                    {
                        return new ResponseGeneric("Json representation of 'WaitForPause' command is not valid. " + errorString).ToJsonString();
                    }
                    // A value of -1 means wait without limit, as for ManualResetEventSlim.Wait;
                    // other values are milliseconds.
                    if (waitForPauseCommand.Timeout < -1)
                    {
                        return new ResponseGeneric("Json representation of 'WaitForPause' command is not valid, Timeout value must be larger or equal to -1.").ToJsonString();
                    }
                    bool waitSuccess;
                    try
                    {
                        // Returns false on timeout, and throws OperationCanceledException if ct is
                        // cancelled first, which is turned into a null reply.
                        waitSuccess = pauseEntered.Wait(waitForPauseCommand.Timeout, ct);
                    }
                    catch (OperationCanceledException)
                    {
                        return null;
                    }
                    // On timeout the position is null and the last flag is true; the time point is
                    // sent in both cases and is simply the last value the worker stored.
                    return new ResponseWaitForPause(waitSuccess ? pausedPosition : null, pausedTimePoint, !waitSuccess).ToJsonString();
                }
                case "ContinueFromPause":
                {
                    // paused is read under pauseLock, so the worker cannot enter or leave the
                    // pause between this check and the Set below.
                    lock (pauseLock)
                    {
                        if (!paused)
                        {
                            return new ResponseGeneric("Time lapse  is not paused, cannot execute 'ContinueFromPause' command.").ToJsonString();
                        }
                        // Resetting the exit event before releasing the worker makes the wait
                        // below end only when this pause is left.
                        pauseExitted.Reset();
                        pauseContinue.Set();
                    }
                    // Waits outside the lock because the worker needs pauseLock to set
                    // pauseExitted.
                    pauseExitted.Wait();
                    return new ResponseGeneric().ToJsonString();
                }
                default:
                {
                    return new ResponseGeneric("Command '" + commandName + "' does not exist on this microscope plugin.").ToJsonString();
                }
            }
        }

        /// <summary>
        /// pauseAfterPosition is written by JSON commands and read by the worker. The other three
        /// are written by the worker under pauseLock when it pauses after a position.
        /// </summary>
        private bool pauseAfterPosition;
        private bool paused;
        private string pausedPosition;
        private int pausedTimePoint;

        /// <summary>
        /// Resets only the pause-after-position request; a pause already in progress is released
        /// within about 100 ms because its loop watches this flag.
        /// </summary>
        public void ClearJsonCommands()
        {
            pauseAfterPosition = false;
        }

        /// <summary>
        /// Queues a snap of the given models if the worker is idle and returns at once; if the
        /// worker is busy the request is dropped without any message.
        /// </summary>
        public void Snap(SchedulerModel schedulerModel, SettingsModel settingsModel, ChannelModel channelModel)
        {
            lock (schedulerThreadLock)
            {
                if (!schedulerThreadStart.IsSet)
                {
                    schedulerCommand = () => { SchedulerSnap(schedulerModel, settingsModel, channelModel); };
                    schedulerThreadStart.Set();
                }
            }
        }

        /// <summary>
        /// Runs on the worker thread. The models are cloned at call time, so edits made during the
        /// acquisition have no effect. The null defaults for the illumination arguments and
        /// fast=false match the UI Snap call.
        /// </summary>
        private void SchedulerSnap(SchedulerModel schedulerModel, SettingsModel settingsModel, ChannelModel channelModel, bool? illumination1 = null, bool? illumination2 = null, bool fast = false)
        {
            Command = SchedulerCommand.Busy;
            State = SchedulerState.Acquiring();

            string currentPosition = deviceStage.CurrentPosition;
            string currentStack = deviceStage.CurrentZStack;

            string error;

            // The stage position name is passed only when the stage is at a saved position and not
            // at a Z-stack; for example, position "P1" with a null stack gives "P1", while any
            // stack gives null.
            if (currentPosition != null && currentStack == null)
            {
                error = AcquireChannel(currentPosition, schedulerModel.Clone(), settingsModel.Clone(), channelModel.Clone(), illumination1, illumination2, fast);
            }
            else
            {
                error = AcquireChannel(null, schedulerModel.Clone(), settingsModel.Clone(), channelModel.Clone(), illumination1, illumination2, fast);
            }

            if (error != null)
            {
                State = SchedulerState.Error(error);
            }
            else
            {
                State = SchedulerState.Ready();
            }

            Command = SchedulerCommand.Ready;
        }

        public void Live(SchedulerModel schedulerModel, SettingsModel settingsModel, ChannelModel channelModel)
        {
            lock (schedulerThreadLock)
            {
                if (!schedulerThreadStart.IsSet)
                {
                    schedulerCommand = () => { SchedulerLive(schedulerModel, settingsModel, channelModel); };
                    schedulerThreadStart.Set();
                }
            }
        }

        /// <summary>
        /// Acquires the channel about every 0.5 s until Stop or Abort is requested or an
        /// acquisition returns an error. The models are cloned again for each frame, so UI edits
        /// take effect on the next frame.
        /// </summary>
        private void SchedulerLive(SchedulerModel schedulerModel, SettingsModel settingsModel, ChannelModel channelModel)
        {
            Command = SchedulerCommand.Busy;
            State = SchedulerState.Acquiring();

            string error = null;
            SchedulerTimer timer = new SchedulerTimer();
            while (error == null)
            {
                timer.InitializeTimePoint(0.5);
                // The loop body is empty: it keeps calling WaitTimePoint until that returns true
                // or a stop or abort is pending.
                do
                {
                } while (!(this.PendingStop || this.PendingAbort) && !timer.WaitTimePoint(false));

                // Leaves before acquiring, so a stop during the wait does not trigger one more
                // frame.
                if (this.PendingStop || this.PendingAbort)
                {
                    break;
                }

                string currentPosition = deviceStage.CurrentPosition;
                string currentStack = deviceStage.CurrentZStack;

                if (currentPosition != null && currentStack == null)
                {
                    error = AcquireChannel(currentPosition, schedulerModel.Clone(), settingsModel.Clone(), channelModel.Clone());
                }
                else
                {
                    error = AcquireChannel(null, schedulerModel.Clone(), settingsModel.Clone(), channelModel.Clone());
                }
            }

            if (error != null)
            {
                State = SchedulerState.Error(error);
            }
            else
            {
                State = SchedulerState.Ready();
            }

            Command = SchedulerCommand.Ready;
        }

        /// <summary>
        /// Checks the channel, sets the scheduler, settings and channel device settings in that
        /// order unless fast is set, then acquires one frame of this channel. The camera is armed
        /// before the controller trigger, and WaitReady follows on every path that started the
        /// camera. Returns null on success or an error message.
        /// </summary>
        private string AcquireChannel(string position, SchedulerModel schedulerModel, SettingsModel settings, ChannelModel channel,
            bool? illumination1 = null, bool? illumination2 = null, bool fast = false)
        {
            if (!channel.Enabled)
            {
                return "Currently selected channel '" + channel.Name + "' is not enabled.";
            }
            if (channel.ExposureSetting == null || channel.IlluminationSetting == null)
            {
                return "No exposure settings are specified for selected channel.";
            }

            // With fast set, no devices are touched and they keep whatever settings they already
            // have.
            if (!fast)
            {
                string errorString = SetSettableDevices(schedulerModel.DeviceSettings, position);
                if (errorString != null)
                {
                    return errorString;
                }

                errorString = SetSettableDevices(settings.DeviceSettings, position);
                if (errorString != null)
                {
                    return errorString;
                }

                errorString = SetSettableDevices(channel.DeviceSettings, position);
                if (errorString != null)
                {
                    return errorString;
                }
            }

            // configure which views will be used

            bool camera1 = false;
            bool camera2 = false;
            // View1 enables camera1 only, View2 camera2 only, View1and2 both; any other value
            // leaves both false.
            if (settings.Views == ViewOptions.View1 || settings.Views == ViewOptions.View1and2)
            {
                camera1 = true;
            }
            if (settings.Views == ViewOptions.View2 || settings.Views == ViewOptions.View1and2)
            {
                camera2 = true;
            }

            // acquire only the selected channel

            bool acquireOnCamera1Only = channel.Camera == 1;

            Tuple<double, double, double> coordinatesImaged = null;

            // Coordinates are recorded only when the stage reports all three axes; if any one is
            // null the acquisition carries no coordinates.
            double? x = deviceStage.CurrentPositionX;
            double? y = deviceStage.CurrentPositionY;
            double? z = deviceStage.CurrentPositionZ;

            if (x != null && y != null && z != null)
            {
                coordinatesImaged = Tuple.Create((double)x.Value, (double)y.Value, (double)z);
            }

            // A one-element list gives the channel sequence [[0]] and the camera sequence
            // [[channel.Camera]], so the camera expects exactly one frame.
            List<ChannelModel> acquireChannels = new List<ChannelModel>() { channel };
            List<List<int>> cameraSequence;
            List<List<int>> channelSequence = GenerateChannelSequence(acquireChannels, 1, out cameraSequence);
            AcquisitionSettings cameraSettings = CreateCameraAcqusitionSettings(position, settings.Name, acquireChannels, channelSequence, cameraSequence, 1,
                camera1, camera2, coordinatesImaged);

            DeviceResult result = deviceCamera.AcquireStart(cameraSettings, true);
            if (result.CommandError != null)
            {
                return "Camera could not start acquisition. The following error ocurred:\n" + result.CommandError;
            }

            DeviceResult resultAcqCtrl;
            if (acquireOnCamera1Only)
            {
                resultAcqCtrl = deviceAcquisitionController.Acquire(channel.IlluminationSetting, channel.ExposureSetting,
                    false, true,
                    illumination1, illumination2);
            }
            else
            {
                resultAcqCtrl = deviceAcquisitionController.Acquire(channel.IlluminationSetting, channel.ExposureSetting,
                    camera1, camera2,
                    illumination1, illumination2);
            }
            // WaitReady is called on both branches so the camera finishes the acquisition it
            // started. On a trigger error its result is discarded and the controller error is
            // returned.
            if (resultAcqCtrl.CommandError == null)
            {
                DeviceResult ready = deviceCamera.WaitReady();
                if (ready.CommandError != null)
                {
                    return "Camera could not finish acquisition. The following error ocurred:\n" + ready.CommandError;
                }
            }
            else
            {
                deviceCamera.WaitReady();
                return "Acquisition controller could not start acquisition. The following error ocurred:\n" + resultAcqCtrl.CommandError;
            }

            return null;
        }

        /// <summary>
        /// Runs on the calling thread up to the queueing step. It clones the models, builds the
        /// timestamped directory name and, if camera autosave is on, saves all settings there
        /// first. A save error sets an error state and nothing is queued. If the worker is busy,
        /// the settings are still saved but no preview runs.
        /// </summary>
        public void Preview(SettingsModel settingsModel, SchedulerModel schedulerModel)
        {
            SettingsModel settingsModelClone = settingsModel.Clone();
            SchedulerModel schedulerModelClone = schedulerModel.Clone();

            string directory = GetUniqueDirectoryName(schedulerModelClone.ExperimentName);
            if (deviceCamera.StorageAutosave)
            {
                string error = SaveAllSettings(directory);
                if (error != null)
                {
                    State = SchedulerState.Error(error);
                    Progress = 0.0;
                    return;
                }
            }

            lock (schedulerThreadLock)
            {
                if (!schedulerThreadStart.IsSet)
                {
                    schedulerCommand = () => { SchedulerPreview(settingsModelClone, schedulerModelClone, directory); };
                    schedulerThreadStart.Set();
                }
            }
        }

        /// <summary>
        /// Checks that the settings are enabled, the stage is at a saved position and enabled
        /// channel names are unique, then applies the scheduler-level devices and acquires the
        /// settings once as time point 1. The early returns leave Command unchanged.
        /// </summary>
        private void SchedulerPreview(SettingsModel settingsModel, SchedulerModel schedulerModel, string directory)
        {
            if (!settingsModel.Enabled)
            {
                State = SchedulerState.Error("Selected settings is not enabled.");
                return;
            }

            string position = deviceStage.CurrentPosition;
            if (position == null)
            {
                string message = "Sample stage is not at one of the defined positions. Move the stage to a saved position to acquire preview.";
                State = SchedulerState.Error(message);
                return;
            }

            // Only enabled channels are compared; for example, two enabled channels both named
            // "GFP" fail, while a disabled duplicate is ignored.
            HashSet<string> channelNames = new HashSet<string>();
            foreach (ChannelModel channelSettings in settingsModel.Channels)
            {
                if (channelSettings.Enabled)
                {
                    if (!channelNames.Add(channelSettings.Name))
                    {
                        State = SchedulerState.Error("Two channels have the same name. Channel names must be unique.");
                        return;
                    }
                }
            }

            State = SchedulerState.Acquiring(null, position);

            string errorString = SetSettableDevices(schedulerModel.DeviceSettings, position);
            if (errorString != null)
            {
                State = SchedulerState.Error(errorString);
                return;
            }

            // Time point 1 makes every enabled channel due, because (1 - 1) % n is 0 for any
            // nonzero AcquireNthTimePoint.
            errorString = AcquireSettings(settingsModel, position, directory, 1);
            if (errorString != null)
            {
                State = SchedulerState.Error(errorString);
            }
            else
            {
                State = SchedulerState.Ready();
            }

            Command = SchedulerCommand.Ready;
        }

        /// <summary>
        /// The directory name is built on the calling thread. The photomanipulation model is queued
        /// as given, and the worker clones it when it runs.
        /// </summary>
        public void Photomanipulation(PhotomanipulationSettingsModel photomanipulation, SchedulerModel schedulerSettings)
        {
            string directory = GetUniqueDirectoryName(schedulerSettings.ExperimentName);
            lock (schedulerThreadLock)
            {
                if (!schedulerThreadStart.IsSet)
                {
                    schedulerCommand = () => { SchedulerPhotomanipulation(photomanipulation, directory); };
                    schedulerThreadStart.Set();
                }
            }
        }

        /// <summary>
        /// Needs the stage at a saved position, because Photomanipulate looks up both the stage
        /// position and its photomanipulation region by that name.
        /// </summary>
        public void SchedulerPhotomanipulation(PhotomanipulationSettingsModel photomanipulation, string directory)
        {
            string position = deviceStage.CurrentPosition;
            if (position == null)
            {
                State = SchedulerState.Error("Sample stage is not at one of the defined positions.");
                return;
            }
            State = SchedulerState.Photomanipulation(null, position);

            string errorString = Photomanipulate(photomanipulation.Clone(), position, directory, 1);
            if (errorString != null)
            {
                State = SchedulerState.Error(errorString);
                return;
            }

            State = SchedulerState.Ready();
        }

        /// <summary>
        /// Checks the position, its photomanipulation region and the illumination choices. It then
        /// sets the emission wheels (and the illumination wheel for internal illumination) and
        /// moves to the position with the stored offsets. Finally it arms the camera for one frame
        /// on view 2 only, triggers the controller's photomanipulation and waits for the camera.
        /// Returns null on success or an error message.
        /// </summary>
        public string Photomanipulate(PhotomanipulationSettingsModel photomanipulation, string positionName,
            string directory, int timePoint)
        {
            PositionSettingsModel positionSettings = null;
            if (positionName != null)
            {
                positionSettings = deviceStage.PositionSettings.GetItem(positionName);
            }
            if (positionSettings == null)
            {
                return "Position does not exist!";
            }
            // A missing photomanipulation entry for this position gives a null region through ?.,
            // which ends in the "not enabled" error below.
            PhotomanPositionSettingsModel photomanPositionSettings = devicePhotomanipulation.PositionCoordinatesSettings.GetItem(positionName);
            string region = photomanPositionSettings?.Region;
            PhotomanRegionSettingsModel photomanRegionSettings = null;
            if (region != null)
            {
                photomanRegionSettings = devicePhotomanipulation.RegionSettings.GetItem(region);
            }
            if (photomanRegionSettings == null)
            {
                return "Photomanipulation is not enabled for current position.";
            }
            // Both checks apply only to internal illumination; with external illumination the
            // setting name and filter are not needed and only the external intensity is used.
            if (photomanipulation.IlluminationInternal)
            {
                if (photomanipulation.IlluminationSetting == "" || photomanipulation.IlluminationSetting == null
                    || deviceAcquisitionController.IlluminationSettings.GetItem(photomanipulation.IlluminationSetting) == null)
                {
                    return "Photomanipulation illumination settings is not valid.";
                }
            }

            if (photomanipulation.IlluminationInternal)
            {
                if (photomanipulation.IlluminationFilterSetting == null || photomanipulation.IlluminationFilterSetting == "")
                {
                    return "Illumination filter is not selected.";
                }
            }

            DeviceResult error = deviceEmissionFilterWheel1.Set("Photomanipulation");
            if (error.CommandError != null)
            {
                return "Could not set first emission filter. The following error occured: " + error.CommandError;
            }
            error = deviceEmissionFilterWheel2.Set("Photomanipulation");
            if (error.CommandError != null)
            {
                return "Could not set second emission filter.The following error occured: " + error.CommandError;
            }

            if (photomanipulation.IlluminationInternal)
            {
                error = deviceIlluminationFilterWheel.Set(photomanipulation.IlluminationFilterSetting);
                if (error.CommandError != null)
                {
                    return "Could not set illumination filter. The following error occured: " + error.CommandError;
                }
            }

            // The offsets are read and the target coordinates computed while the settings are
            // locked, and they are unlocked on both the error path and the success path.
            photomanPositionSettings.Lock();
            // Passed to Move in X, Y, Z order, the same values used for the coordinates computed
            // below.
            List<double> offsets = new List<double>() { photomanPositionSettings.OffsetX, photomanPositionSettings.OffsetY, photomanPositionSettings.OffsetZ };
            string errorMessage = deviceStage.ComputePositionWithOffset(positionName, photomanPositionSettings.OffsetX, photomanPositionSettings.OffsetY,
                photomanPositionSettings.OffsetZ, out double x, out double y, out double z);
            if (errorMessage != null)
            {
                photomanPositionSettings.Unlock();
                return "Could not compute the position with offset. The following error occured: " + errorMessage;
            }
            Tuple<double, double, double> coordinates = Tuple.Create(x, y, z);
            photomanPositionSettings.Unlock();

            DeviceResult resultStage = deviceStage.Move(positionName, null, null, offsets);
            if (resultStage.CommandError != null)
            {
                return "Could not move to the position. The following error occured: " + resultStage.CommandError;
            }

            // A throwaway channel named "Photomanipulation"; with time point 1 it is always due in
            // GenerateChannelSequence, so the camera expects one frame.
            ChannelModel channelPhotomanip = new ChannelModel("Photomanipulation");
            channelPhotomanip.Enabled = true;
            List<ChannelModel> acquireChannels = new List<ChannelModel>() { channelPhotomanip };
            List<List<int>> cameraSequence;
            List<List<int>> channelSequence = GenerateChannelSequence(acquireChannels, 1, out cameraSequence);
            // view1 false and view2 true match the (false, true) view flags used elsewhere for
            // camera-1 channels.
            AcquisitionSettings cameraSettings = CreateCameraAcqusitionSettings(positionName, photomanipulation.Name, acquireChannels, channelSequence,
                cameraSequence, 1, false, true, coordinates);
            cameraSettings.Directory = directory;
            cameraSettings.TimePoint = timePoint;
            DeviceResult resultCamera = deviceCamera.AcquireStart(cameraSettings, false);
            if (resultCamera.CommandError != null)
            {
                return "Camera could not start camera acquisition. The following error ocurred:\n" + resultCamera.CommandError;
            }
            DeviceResult resultAcqCtrl = deviceAcquisitionController.Photomanipulate(photomanipulation.IlluminationSetting,
                photomanRegionSettings,
                photomanipulation.IlluminationInternal, photomanipulation.IlluminationIntensityExternal);
            if (resultAcqCtrl.CommandError == null)
            {
                DeviceResult ready = deviceCamera.WaitReady();
                if (ready.CommandError != null)
                {
                    return "Camera could not finish acquisition. The following error ocurred:\n" + ready.CommandError;
                }
            }
            else
            {
                deviceCamera.WaitReady();
                return "Acquisition controller could not start acquisition. The following error ocurred:\n" + resultAcqCtrl.CommandError;
            }

            return null;
        }

        /// <summary>
        /// A pending pause is released by clearing the flag, which the waiting loop in
        /// SchedulerStart picks up; no new time lapse is queued in that case.
        /// </summary>
        public void Start()
        {
            if (PendingPause)
            {
                PendingPause = false;
                return;
            }

            // The directory timestamp is taken here on the calling thread, so it records when
            // Start was called, even if the worker is busy and the request is dropped.
            string directory = GetUniqueDirectoryName(schedulerSettings.ExperimentName);
            lock (schedulerThreadLock)
            {
                if (!schedulerThreadStart.IsSet)
                {
                    schedulerCommand = () => { SchedulerStart(schedulerSettings, directory); };
                    schedulerThreadStart.Set();
                }
            }
        }

        /// <summary>
        /// Runs the time lapse. Each round starts the timer for the interval, waits for the time
        /// point while showing Waiting or Paused, checks the stop conditions, then acquires the
        /// next time point from a fresh clone of the model. Example with Repetitions 3: time points
        /// 1, 2 and 3 are acquired. In the fourth round, ShouldStop(4) cuts the wait short, and the
        /// check 3 &lt;= 3 ends the loop.
        /// </summary>
        private void SchedulerStart(SchedulerModel schedulerModel, string directory)
        {
            // The interval in seconds is TimeIntervalMin * 60 + TimeIntervalSec; for example, 0
            // min 0.05 s is rejected, while 1 min 0 s is accepted.
            if (schedulerModel.TimeIntervalSec < 0.1 && schedulerModel.TimeIntervalMin == 0)
            {
                State = SchedulerState.Error("Time interval must be larger or equal to 0.1 s.");
                Progress = 0.0;
                return;
            }
            Command = SchedulerCommand.TimeLapse;
            State = SchedulerState.Acquiring();

            if (deviceCamera.StorageAutosave)
            {
                string error = SaveAllSettings(directory);
                if (error != null)
                {
                    State = SchedulerState.Error(error);
                    Progress = 0.0;
                    Command = SchedulerCommand.Ready;
                    return;
                }
            }
            else
            {
                // The message box is shown on the worker thread and holds the time lapse there
                // until the user answers.
                if (MessageBox.Show("Autosave on the camera device is not enabled. Do you want to start without saving images?",
                    "Start acquisitions", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                {
                    State = SchedulerState.Ready();
                    Progress = 0.0;
                    Command = SchedulerCommand.Ready;
                    return;
                }
            }

            SchedulerTimer timer = new SchedulerTimer();
            int timePoint = 0;
            do
            {
                // The timer reports false when this time point cannot be started on schedule, and
                // the run ends with an error naming the number of time points already done.
                if (!timer.InitializeTimePoint(schedulerModel.TimeIntervalMin * 60 + schedulerModel.TimeIntervalSec))
                {
                    State = SchedulerState.Error("Time point " + timePoint + " could not be started on time. Extend time interval to avoid this error.");
                    Progress = 0.0;
                    Command = SchedulerCommand.Ready;
                    return;
                }

                // Round 0 skips the Waiting state, so the state stays Acquiring while the first
                // time point is timed.
                if (timePoint > 0)
                {
                    State = SchedulerState.Waiting(timePoint, timer.RemainingTime);
                }

                // WaitTimePoint gets PendingPause on each call, and the loop keeps updating the
                // remaining time until it reports the time point is due. ShouldStop(timePoint + 1)
                // ends the wait early after the last repetition.
                while (!timer.WaitTimePoint(PendingPause))
                {
                    if (ShouldStop(timePoint + 1, schedulerModel))
                    {
                        break;
                    }
                    if (PendingPause)
                    {
                        State = SchedulerState.Paused(timePoint, remainingTime: timer.RemainingTime);
                    }
                    else
                    {
                        State = SchedulerState.Waiting(timePoint, timer.RemainingTime);
                    }
                }

                if (ShouldStop(timePoint, schedulerModel))
                {
                    break;
                }

                // Repetitions is read fresh each round. With 0 repetitions, this check breaks in
                // round 0, so nothing is acquired.
                int repetitions = schedulerModel.Repetitions;
                if (repetitions <= timePoint)
                {
                    break;
                }

                timePoint++;

                // The scheduler model is cloned, but the photomanipulation model is passed as it
                // is; AcquireTimePoint clones it only when it is about to be used.
                string error = AcquireTimePoint(schedulerModel.Clone(), schedulerModel.Photomanipulation, timePoint, directory, repetitions);
                if (error != null)
                {
                    State = SchedulerState.Error(error);
                    Progress = 0.0;
                    Command = SchedulerCommand.Ready;
                    return;
                }
            } while (!ShouldStop(timePoint, schedulerModel));

            Progress = 0.0;
            State = SchedulerState.Ready();
            Command = SchedulerCommand.Ready;
        }

        /// <summary>
        /// Creates StoragePath/directory/Settings, asks every device to save its user settings
        /// there, writes the scheduler model as AcquisitionSettings.json and writes
        /// Settings_Summary.txt one level up. Any exception from creating the directory becomes the
        /// returned message.
        /// </summary>
        private string SaveAllSettings(string directory)
        {
            string path = Path.Combine(deviceCamera.StoragePath, directory);
            string settingsDir = Path.Combine(deviceCamera.StoragePath, directory, "Settings");

            try
            {
                Directory.CreateDirectory(settingsDir);
            }
            catch
            {
                return "Could not create settings directory '" + settingsDir + "'.";
            }

            foreach (IDevice device in devicesAll)
            {
                device.SaveUserSettings(settingsDir);
            }

            // The scheduler model is locked while it is written and described, and unlocked before
            // returning on both report outcomes.
            schedulerSettings.Lock();
            Json.TrySaveToJsonFile(Path.Combine(settingsDir, "AcquisitionSettings.json"), schedulerSettings);
            string error = SaveSettingsReport(path, schedulerSettings);
            schedulerSettings.Unlock();

            return error;
        }

        /// <summary>
        /// Builds a Markdown text: a "# Settings report" title, the scheduler section, then the
        /// camera section. The two spaces before most line ends make Markdown line breaks. Returns
        /// the first report error or a file write exception message, else null.
        /// </summary>
        private string SaveSettingsReport(string directory, SchedulerModel schedulerSettings)
        {
            string settingsReport = "# Settings report\n\n";

            string errorReport = GetSchedulerSettingsReport(schedulerSettings, out string schedulerSettingsReport);
            if (errorReport != null)
            {
                return errorReport;
            }
            settingsReport += schedulerSettingsReport;

            errorReport = GetCameraSettingsReport(out string cameraSettingsReport);
            if (errorReport != null)
            {
                return errorReport;
            }
            settingsReport += cameraSettingsReport;

            try
            {
                File.WriteAllText(Path.Combine(directory, "Settings_Summary.txt"), settingsReport);
            }
            catch (Exception e)
            {
                return e.Message;
            }

            return errorReport;
        }

        /// <summary>
        /// Writes the experiment heading, the repetition and interval line, the scheduler-level
        /// device settings, each enabled settings and, if enabled, the photomanipulation. The
        /// interval text joins the nonzero parts; for example, 2 min and 30 s gives "2min 30s", 0
        /// min and 2.5 s gives "2.5s", and both zero give an empty interval.
        /// </summary>
        private string GetSchedulerSettingsReport(SchedulerModel schedulerSettings, out string report)
        {
            string error = null;

            report = "## " + schedulerSettings.ExperimentName + "\n\n";

            string intervalString = "";
            if (schedulerSettings.TimeIntervalMin > 0)
            {
                intervalString += String.Format("{0}min", schedulerSettings.TimeIntervalMin);
            }
            if (schedulerSettings.TimeIntervalSec > 0)
            {
                if (!string.IsNullOrEmpty(intervalString))
                {
                    intervalString += " ";
                }
                intervalString += String.Format("{0:0.#}s", schedulerSettings.TimeIntervalSec);
            }

            report += String.Format("Acquired {0} times with {1} of interval.  \n", schedulerSettings.Repetitions, intervalString);

            foreach (DeviceSettingsModel deviceSettings in schedulerSettings.DeviceSettings)
            {
                error = GetDeviceSettingsDescription(deviceSettings, out string description);
                if (error != null)
                {
                    return error;
                }
                report += description + "  \n";
            }
            report += "\n";

            foreach (SettingsModel settings in schedulerSettings.Settings)
            {
                if (settings.Enabled)
                {
                    error = GetSettingsReport(settings, out string settingsReport);
                    if (error != null)
                    {
                        return error;
                    }
                    report += settingsReport;
                }
            }

            PhotomanipulationSettingsModel photomanipulation = schedulerSettings.Photomanipulation;
            if (photomanipulation.Enabled)
            {
                error = GetPhotomanipulationSettingsReport(photomanipulation, out string photomanipulationReport);
                if (error != null)
                {
                    return error;
                }
                report += photomanipulationReport;
            }

            return error;
        }

        /// <summary>
        /// Adds a section for one settings: Z-stack, views, device settings, the positions it
        /// covers, then each enabled channel. The first lookup failure is returned and the partial
        /// report is dropped.
        /// </summary>
        private string GetSettingsReport(SettingsModel settings, out string report)
        {
            string error = null;

            report = "### " + settings.Name + "\n\n";

            // Z-Stack:

            report += "Z-Stack: ";
            if (settings.ZStackEnabled)
            {
                ZStackSettingsModel zStackSettings = deviceStage.ZStackSettings.GetItem(settings.ZStackName);
                if (zStackSettings == null)
                {
                    return "Selected Z-Stack is not defined in the sample stage device.";
                }
                report += String.Format("{0} ({1} planes with {2:0.#}µm steps)  \n", settings.ZStackName, zStackSettings.Planes, zStackSettings.Step);
            }
            else
            {
                report += "no  \n";
            }

            // Views:

            report += "Views: " + settings.Views.ViewOptionsToLabel() + "  \n";

            foreach (DeviceSettingsModel deviceSettings in settings.DeviceSettings)
            {
                error = GetDeviceSettingsDescription(deviceSettings, out string description);
                if (error != null)
                {
                    return error;
                }
                report += description + "  \n";
            }

            // Position:

            report += "Positions: " + settings.Positions + "  \n";
            // Positions are listed in stage order, with the same filter AcquireTimePoint uses: not
            // skipped, and either all positions or one whose number is in PositionsNumbers.
            foreach (string name in deviceStage.PositionSettings.GetSettingsNames())
            {
                PositionSettingsModel positionSettings = deviceStage.PositionSettings.GetItem(name);
                if (positionSettings != null && !positionSettings.SkipPosition)
                {
                    if (settings.PositionsAll || settings.PositionsNumbers.Contains(positionSettings.GetPositionNumber()))
                    {
                        report += "- " + GetPositionDescription(positionSettings) + "  \n";
                    }
                }
            }

            report += "\n";

            foreach (ChannelModel channel in settings.Channels)
            {
                if (channel.Enabled)
                {
                    error = GetChannelSettingsReport(channel, out string channelReport);
                    if (error != null)
                    {
                        return error;
                    }
                    report += channelReport;
                }
            }

            return error;
        }

        /// <summary>
        /// Adds a subsection for one channel with its nth-time-point rule, colour, device settings,
        /// illumination and exposure. The camera number is added only when the camera device
        /// reports two cameras.
        /// </summary>
        private string GetChannelSettingsReport(ChannelModel channel, out string report)
        {
            string error = null;

            report = "#### " + channel.Name + "\n\n";
            report += "Acquire every: " + channel.AcquireNthTimePoint.NthTimePointToString() + "  \n";
            report += String.Format("Color: {0}  \n", channel.Color);

            foreach (DeviceSettingsModel deviceSettings in channel.DeviceSettings)
            {
                error = GetDeviceSettingsDescription(deviceSettings, out string description);
                if (error != null)
                {
                    return error;
                }
                report += description + "  \n";
            }

            error = GetIlluminationSettingsDescription(channel.IlluminationSetting, out string illuminationSettingsDescription);
            if (error != null)
            {
                return error;
            }
            report += illuminationSettingsDescription + "  \n";

            error = GetExposureSettingsDescription(channel.ExposureSetting, out string exposureSettingsDescription);
            if (error != null)
            {
                return error;
            }
            report += exposureSettingsDescription + "  \n";

            if (deviceCamera.DeviceSettings.Cameras == 2)
            {
                report += String.Format("Camera: {0}  \n", channel.Camera);
            }

            report += "\n";

            return error;
        }

        /// <summary>
        /// Photomanipulation.Positions is looked up as one position name. A missing or skipped
        /// position fails the whole report, and so does the save.
        /// </summary>
        private string GetPhotomanipulationSettingsReport(PhotomanipulationSettingsModel photomanipulation, out string report)
        {
            string error = null;

            report = "### " + photomanipulation.Name + "\n\n";

            string illuminationSource = photomanipulation.IlluminationInternal ? "Internal" : "External";
            report += "Illumin. source: " + illuminationSource + "  \n";

            if (photomanipulation.IlluminationInternal)
            {
                error = GetDeviceSettingsDescription("ILFW", "Illumin. filter", photomanipulation.IlluminationFilterSetting, out string illumFilterDescription);
                if (error != null)
                {
                    return error;
                }
                report += illumFilterDescription + "  \n";


                error = GetIlluminationSettingsDescription(photomanipulation.IlluminationSetting, out string illuminationSettingsDescription);
                if (error != null)
                {
                    return error;
                }
                report += illuminationSettingsDescription + "  \n";
            }
            else
            {
                report += String.Format("Illumin. intensity: {0}%  \n", photomanipulation.IlluminationIntensityExternal);
            }

            PositionSettingsModel position = deviceStage.PositionSettings.GetItem(photomanipulation.Positions);
            if (position == null || position.SkipPosition)
            {
                return "Selected photomanipulation position is not defined in the sample stage device.";
            }
            report += "At position: " + GetPositionDescription(position) + "  \n";

            report += String.Format("At time point: {0}  \n", photomanipulation.TimePoint);

            report += "\n";

            return error;
        }

        /// <summary>
        /// Only reads camera properties, so it always returns null.
        /// </summary>
        private string GetCameraSettingsReport(out string report)
        {
            report = "## Camera settings\n\n";
            report += String.Format("Camera settings: {0} ({1}x{2}px, mag. factor: {3:0.##})  \n",
                deviceCamera.CurrentCameraSettings, deviceCamera.AOIWidth, deviceCamera.AOIHeight, deviceCamera.MagFactor);
            report += "Storage settings: " + deviceCamera.CurrentStorageSettings +
                " (dir: `" + deviceCamera.StorageDirectory + "`, file: `" + deviceCamera.StorageFile +
                "`, format: " + deviceCamera.StorageFormat + ", compr.: " + deviceCamera.StorageCompression + ")  \n";
            report += "\n";
            report += "### Status\n\n";
            report += String.Format("Offset: (X: {0}, Y:{1})  \n",
                deviceCamera.AOIOffsetX, deviceCamera.AOIOffsetY);
            report += String.Format("Sensor: {0}°C  \n", deviceCamera.SensorTemperature);
            report += "Objective: " + deviceCamera.Objective + "  \n";
            report += "\n";

            return null;
        }

        private string GetPositionDescription(PositionSettingsModel positionSettingsModel)
        {
            return String.Format("{0} (X: {1:0.#}µm, Y: {2:0.#}µm, Z: {3:0.#}µm)",
                positionSettingsModel.Name, positionSettingsModel.PositionX, positionSettingsModel.PositionY, positionSettingsModel.PositionZ);
        }

        /// <summary>
        /// Lists the controller's illuminations in IlluminationNames order, keeping those present
        /// in the setting with an intensity above 0. For example, intensities A=20, B=0, C=5.5 give
        /// "LabelA 20%, LabelC 5.5%".
        /// </summary>
        private string GetIlluminationSettingsDescription(string illuminationSettings, out string description)
        {
            description = "";

            IlluminationSettings illumination = deviceAcquisitionController.IlluminationSettings.GetItem(illuminationSettings);
            if (illumination == null)
            {
                return "Selected illumination is not defined in the acquisition controller device.";
            }

            string illuminIntensString = "";
            foreach (string illuminName in deviceAcquisitionController.IlluminationNames)
            {
                if (illumination.IlluminIntensities.ContainsKey(illuminName))
                {
                    double intens = illumination.IlluminIntensities[illuminName];
                    if (intens > 0)
                    {
                        if (!string.IsNullOrEmpty(illuminIntensString))
                        {
                            illuminIntensString += ", ";
                        }

                        string illuminIntensLabel = deviceAcquisitionController.IlluminationLabels[illuminName];
                        illuminIntensString += String.Format("{0} {1:0.#}%", illuminIntensLabel, intens);
                    }
                }
            }

            description = "Illumination: " + illumination.Name + " (" + illuminIntensString + ")";

            return null;
        }

        /// <summary>
        /// The illumination part reads "1", "2" or "1-2" depending on which of the two flags are
        /// set, and is empty when neither is.
        /// </summary>
        private string GetExposureSettingsDescription(string exposureSettings, out string description)
        {
            description = "";

            ExposureSettings exposure = deviceAcquisitionController.ExposureSettings.GetItem(exposureSettings);
            if (exposure == null)
            {
                return "Selected exposure is not defined in the acquisition controller device.";
            }

            string exposureString = String.Format("time: {0}ms, range: {1}µm", exposure.ExposureTime, exposure.Range);

            exposureString += ", illumination: ";
            if (exposure.Illumination1)
            {
                exposureString += "1";
            }
            if (exposure.Illumination1 && exposure.Illumination2)
            {
                exposureString += "-";
            }
            if (exposure.Illumination2)
            {
                exposureString += "2";
            }

            description = "Exposure: " + exposure.Name + " (" + exposureString + ")";

            return null;
        }

        private string GetDeviceSettingsDescription(DeviceSettingsModel deviceSettings, out string description)
        {
            return GetDeviceSettingsDescription(deviceSettings.Name, deviceSettings.Label, deviceSettings.Settings, out description);
        }

        /// <summary>
        /// Produces "label: settings (device description)", using the first device registered under
        /// deviceName; an unknown or empty entry returns an error.
        /// </summary>
        private string GetDeviceSettingsDescription(string deviceName, string label, string settings, out string description)
        {
            description = "";
            List<ISettableDevice> devices;
            if (!settableDevices.TryGetValue(deviceName, out devices)
                || !devices.Any())
            {
                return "Settable device does not exist: " + deviceName + ".";
            }

            string error;
            error = devices.First().GetSettingsDescription(settings, out string settingsDescription);
            if (error != null)
            {
                return error;
            }

            description = label + ": " + settings + " (" + settingsDescription + ")";

            return null;
        }

        /// <summary>
        /// True when a stop or abort is pending or timePoint is past Repetitions; for example, with
        /// 3 repetitions, 3 is not past but 4 is.
        /// </summary>
        private bool ShouldStop(int timePoint, SchedulerModel schedulerModel)
        {
            return PendingStop || PendingAbort || schedulerModel.Repetitions < timePoint;
        }

        /// <summary>
        /// Each of these only sets a flag that the worker reads at its next check.
        /// </summary>
        public void Pause() { PendingPause = true; }

        public void Stop() { PendingStop = true; }

        public void Abort() { PendingAbort = true; }

        /// <summary>
        /// Checks the enabled settings, the stage positions and channel name uniqueness, then
        /// visits every stage position in stage order. At each position that is not skipped it sets
        /// the scheduler devices, acquires each matching settings, may hold for a JSON pause, may
        /// photomanipulate, and then updates Progress. Returns the first error or null.
        /// </summary>
        private string AcquireTimePoint(SchedulerModel schedulerModel, PhotomanipulationSettingsModel photomanipulationModel,
            int timePoint, string directory, int repetitions)
        {
            List<SettingsModel> settingsList = new List<SettingsModel>();
            foreach (SettingsModel settings in schedulerModel.Settings)
            {
                if (settings.Enabled && settings.ZStackEnabled && settings.ZStackName == null)
                {
                    return "Settings '" + settings.Name + "' doesn't have specified name of Z-Stack.";
                }
                if (settings.Enabled && settings.PositionsError != null)
                {
                    return "Settings '" + settings.Name + "' has invalid value for Positions.\n" + settings.PositionsError;
                }
                if (settings.Enabled)
                {
                    settingsList.Add(settings);
                }
            }

            if (settingsList.Count == 0)
            {
                return "At least one settings has to be enabled.";
            }

            List<string> positionNames = deviceStage.PositionSettings.GetSettingsNames();

            if (positionNames.Count == 0)
            {
                return "At least one position has to be added in the sample stage device.";
            }

            foreach (SettingsModel settings in settingsList)
            {
                HashSet<string> channelNames = new HashSet<string>();
                foreach (ChannelModel channelSettings in settings.Channels)
                {
                    if (channelSettings.Enabled)
                    {
                        if (!channelNames.Add(channelSettings.Name))
                        {
                            return "Two channels in settings '" + settings.Name + "' have the same name. Channel names must be unique.";
                        }
                    }
                }
            }

            // imagings counts every position, skipped ones too, so the "n/N" text and the progress
            // follow the position's index rather than the number imaged.
            int imagings = 0;
            foreach (string positionName in positionNames)
            {
                imagings++;

                if (PendingAbort)
                {
                    break;
                }

                PositionSettingsModel positionSettings = deviceStage.PositionSettings.GetItem(positionName);
                if (positionSettings != null && !positionSettings.SkipPosition)
                {
                    // For example, the third of five positions shows "3/5".
                    State = SchedulerState.Acquiring(timePoint, imagings + "/" + positionNames.Count);

                    string errorString = SetSettableDevices(schedulerModel.DeviceSettings, positionName);
                    if (errorString != null)
                    {
                        return errorString;
                    }

                    foreach (SettingsModel settings in settingsList)
                    {
                        if (settings.PositionsAll || settings.PositionsNumbers.Contains(positionSettings.GetPositionNumber()))
                        {
                            errorString = AcquireSettings(settings, positionName, directory, timePoint, schedulerModel.TimeIntervalMin * 60 + schedulerModel.TimeIntervalSec);
                            if (errorString != null)
                            {
                                return errorString;
                            }

                            // This break leaves only the settings loop; the abort checks below
                            // then leave the position loop.
                            if (PendingAbort)
                            {
                                break;
                            }
                        }
                    }

                    // The pause data is recorded and pauseEntered set under pauseLock, so
                    // WaitForPause callers see a consistent position and time point. The worker
                    // then polls every 100 ms until it is continued, a stop or abort is requested,
                    // or pause-after-position is turned off. On every way out it clears paused and
                    // sets pauseExitted.
                    if (pauseAfterPosition)
                    {
                        lock (pauseLock)
                        {
                            paused = true;
                            pausedPosition = positionName;
                            pausedTimePoint = timePoint;
                            pauseContinue.Reset();
                            pauseEntered.Set();
                        }

                        State = SchedulerState.Paused(timePoint, imagings + "/" + positionNames.Count);
                        while (!pauseContinue.Wait(100))
                        {
                            if (PendingAbort || PendingStop || !pauseAfterPosition)
                            {
                                break;
                            }
                        }

                        lock (pauseLock)
                        {
                            paused = false;
                            pauseEntered.Reset();
                            pauseExitted.Set();
                        }
                    }

                    if (PendingAbort)
                    {
                        break;
                    }

                    // Photomanipulation runs once per time lapse, only at the configured time
                    // point and position, after that position's images.
                    if (photomanipulationModel.Enabled && photomanipulationModel.TimePoint == timePoint && photomanipulationModel.Positions == positionName)
                    {
                        PhotomanipulationSettingsModel photomanipulation = photomanipulationModel.Clone();
                        if (photomanipulation.Enabled && photomanipulation.TimePoint == timePoint && photomanipulationModel.Positions == positionName)
                        {
                            State = SchedulerState.Photomanipulation(timePoint, imagings + "/" + positionNames.Count);
                            errorString = Photomanipulate(photomanipulation, positionName, directory, timePoint);
                            if (errorString != null)
                            {
                                return errorString;
                            }
                        }
                    }

                    if (PendingAbort)
                    {
                        break;
                    }

                    // For example, with 4 repetitions, time point 2 and the 3rd of 5 positions: 25
                    // + (1/4) × (3/5) × 100 = 40. The value is updated only for positions that are
                    // not skipped.
                    Progress = 1.0 * (timePoint - 1) / repetitions * 100 + 1.0 / repetitions * imagings / positionNames.Count * 100;
                }
            }

            return null;
        }

        /// <summary>
        /// Checks the Z-stack and channels, groups the due channels into sequences, and sets the
        /// settings' devices. It then moves to the position (first plane if stacked) and arms the
        /// camera for every frame of this time point. For each sequence it sets that sequence's
        /// devices and triggers it at each plane, then waits for the camera. Returns null or the
        /// first error.
        /// </summary>
        private string AcquireSettings(SettingsModel settings, string positionName, string directory,
            int timePoint, double? interval = null)
        {
            if (settings.ZStackEnabled && settings.ZStackName == null)
            {
                return "No Z-Stack is selected.";
            }

            ZStackSettingsModel zStackSettings = null;
            if (settings.ZStackEnabled)
            {
                zStackSettings = deviceStage.ZStackSettings.GetItem(settings.ZStackName);
                if (zStackSettings == null)
                {
                    return "Selected Z-Stack is not defined in the sample stage device.";
                }
                if (zStackSettings.Planes < 1)
                {
                    return "Selected Z-Stack must have at least one plane.";
                }
            }

            // At least one enabled channel with AcquireNthTimePoint 1 is required, so every time
            // point has something to acquire.
            if (!settings.Channels.Any(channel => channel.Enabled && channel.AcquireNthTimePoint == 1))
            {
                return "At least one channel must be acquired on every time point.";
            }

            List<List<int>> cameraSequence;
            // A channel with AcquireNthTimePoint 3 is due at time points 1, 4, 7 and so on; the
            // check above already ensures at least one channel is due.
            List<List<int>> channelSequence = GenerateChannelSequence(settings.Channels, timePoint, out cameraSequence);
            if (channelSequence.Count == 0)
            {
                return "At least one channel must be enabled.";
            }

            // configure which views will be used

            bool camera1 = false;
            bool camera2 = false;
            if (settings.Views == ViewOptions.View1 || settings.Views == ViewOptions.View1and2)
            {
                camera1 = true;
            }
            if (settings.Views == ViewOptions.View2 || settings.Views == ViewOptions.View1and2)
            {
                camera2 = true;
            }

            foreach (ChannelModel channel in settings.Channels)
            {
                if (channel.Enabled)
                {
                    if (channel.ExposureSetting == null || channel.IlluminationSetting == null)
                    {
                        return "Channel '" + channel.Name + "' is enabled but no exposure settings are specified.";
                    }
                }
            }

            PositionSettingsModel positionSettings = deviceStage.PositionSettings.GetItem(positionName);
            Tuple<double, double, double> coordinates = null;
            if (positionSettings != null)
            {
                coordinates = new Tuple<double, double, double>(positionSettings.PositionX, positionSettings.PositionY, positionSettings.PositionZ);
            }

            AcquisitionSettings cameraSettings;
            if (zStackSettings != null)
            {
                cameraSettings = CreateCameraAcqusitionSettings(positionName, settings.Name, settings.Channels, channelSequence, cameraSequence, zStackSettings.Planes,
                    camera1, camera2, coordinates);
                cameraSettings.VoxelZ = zStackSettings.Step;
            }
            else
            {
                cameraSettings = CreateCameraAcqusitionSettings(positionName, settings.Name, settings.Channels, channelSequence, cameraSequence, 1,
                    camera1, camera2, coordinates);
            }

            cameraSettings.Directory = directory;
            cameraSettings.TimePoint = timePoint;
            cameraSettings.Interval = interval;

            string errorString = SetSettableDevices(settings.DeviceSettings, positionName);
            if (errorString != null)
            {
                return errorString;
            }

            if (zStackSettings != null)
            {
                // Moving with the stack name and plane 1 puts the stage on the first plane, which
                // is why the plane loop skips the move for plane 1 of the first sequence.
                errorString = deviceStage.Move(positionName, settings.ZStackName, 1).CommandError;
            }
            else
            {
                errorString = deviceStage.Move(positionName).CommandError;
            }
            if (errorString != null)
            {
                return errorString;
            }

            // Sequences are the outer loop and planes the inner one, so each sequence walks the
            // whole stack. For example, with 2 sequences and 3 planes, the first snaps at planes
            // 1–3 and the second moves back to plane 1 and snaps at 1–3 again.
            bool firstPlane = true;

            errorString = deviceCamera.AcquireStart(cameraSettings, false).CommandError;
            if (errorString != null)
            {
                return errorString;
            }

            foreach (List<int> sequence in channelSequence)
            {
                // Only the first channel's devices are set, because all channels in a sequence
                // share DeviceSettings.
                errorString = SetSettableDevices(settings.Channels[sequence[0]].DeviceSettings, positionName);
                if (errorString != null)
                {
                    break;
                }

                // Without a stack, each sequence is triggered once at the current position.
                if (zStackSettings == null)
                {
                    errorString = SnapSimultanousChannels(settings.Channels, sequence, camera1, camera2);
                }

                if (zStackSettings != null)
                {
                    for (int plane = 1; plane <= zStackSettings.Planes; plane++)
                    {
                        if (firstPlane && plane == 1)
                        {
                            firstPlane = false;
                        }
                        else
                        {
                            errorString = deviceStage.MoveZ(positionName, settings.ZStackName, plane).CommandError;
                            if (errorString != null)
                            {
                                break;
                            }
                        }
                        
                        errorString = SnapSimultanousChannels(settings.Channels, sequence, camera1, camera2);
                        if (errorString != null)
                        {
                            break;
                        }
                    }
                }

                if (errorString != null)
                {
                    break;
                }
            }

            // WaitReady is always called so the camera can finish. After an earlier error its
            // result is discarded and the first error is returned.
            if (errorString != null)
            {
                deviceCamera.WaitReady();
            }
            else
            {
                errorString = deviceCamera.WaitReady().CommandError;
            }

            return errorString;
        }

        /// <summary>
        /// Walks one sequence in order. When a channel and the next one share illumination and
        /// exposure but use different cameras, one trigger with both views serves both and the next
        /// index is skipped. Otherwise each channel is triggered alone. For example, [0,1,2] where
        /// 0 and 1 pair up gives two triggers. Returns the first controller error or null.
        /// </summary>
        private string SnapSimultanousChannels(List<ChannelModel> channelModels, List<int> channelIndexes, bool camera1, bool camera2)
        {
            string errorString = null;

            for (int i = 0; i < channelIndexes.Count; i++)
            {
                int chIndex = channelIndexes[i];

                bool singleChInBothViews = false;
                if (i < channelIndexes.Count - 1)
                {
                    ChannelModel ch1 = channelModels[channelIndexes[i]];
                    ChannelModel ch2 = channelModels[channelIndexes[i + 1]];
                    if (ch1.IlluminationSetting == ch2.IlluminationSetting && ch1.ExposureSetting == ch2.ExposureSetting
                        && ch1.Camera != ch2.Camera)
                    {
                        singleChInBothViews = true;
                    }
                }

                if (singleChInBothViews)
                {
                    ChannelModel ch = channelModels[chIndex];

                    errorString = deviceAcquisitionController.Acquire(ch.IlluminationSetting, ch.ExposureSetting, true, true).CommandError;
                    if (errorString != null)
                    {
                        return errorString;
                    }

                    i++;
                }
                else
                {
                    // Resetting before the trigger makes the wait below see only an image caused
                    // by this trigger.
                    if (this.verifyCameraImageReceived)
                    {
                        deviceCamera.Buffer.ImageArrived.Reset();
                    }

                    ChannelModel ch = channelModels[chIndex];

                    if (ch.Camera == 1)
                    {
                        errorString = deviceAcquisitionController.Acquire(ch.IlluminationSetting, ch.ExposureSetting,
                            false, true).CommandError;
                    }
                    else
                    {
                        errorString = deviceAcquisitionController.Acquire(ch.IlluminationSetting, ch.ExposureSetting,
                            camera1, camera2).CommandError;
                    }

                    if (errorString != null)
                    {
                        return errorString;
                    }

                    // WaitOne(500) returns false if no image arrived within 500 ms; the channel is
                    // then triggered one more time, and that second trigger is not checked for an
                    // image.
                    if (this.verifyCameraImageReceived && !deviceCamera.Buffer.ImageArrived.WaitOne(500))
                    {
                        log.Error("Camera driver did not receive an image withing 500ms. Sending a trigger signal again.");

                        if (ch.Camera == 1)
                        {
                            errorString = deviceAcquisitionController.Acquire(ch.IlluminationSetting, ch.ExposureSetting,
                                false, true).CommandError;
                        }
                        else
                        {
                            errorString = deviceAcquisitionController.Acquire(ch.IlluminationSetting, ch.ExposureSetting,
                                camera1, camera2).CommandError;
                        }

                        if (errorString != null)
                        {
                            return errorString;
                        }
                    }
                }
            }

            return errorString;
        }

        /// <summary>
        /// Groups the channels due at this time point into sequences of neighbouring channels whose
        /// DeviceSettings strings are equal, returning channel indexes and, in cameraSequence, the
        /// matching camera numbers. For example, four due channels where 0 and 1 match and 2 and 3
        /// match give [[0,1],[2,3]]. Any AcquireNthTimePoint must be nonzero, as a zero makes the
        /// modulo throw DivideByZeroException.
        /// </summary>
        private List<List<int>> GenerateChannelSequence(List<ChannelModel> chanelModels, int timePoint, out List<List<int>> cameraSequence)
        {
            List<List<int>> channelSequence = new List<List<int>>();
            cameraSequence = new List<List<int>>();

            int seqIndex = -1;
            for (int i = 0; i < chanelModels.Count; i++)
            {
                if (chanelModels[i].Enabled && (timePoint - 1) % chanelModels[i].AcquireNthTimePoint == 0)
                {
                    bool joinTheLastSequence = true;
                    // A new sequence starts at the first channel, or when the previous channel is
                    // disabled or not due; for example, enabled 0, disabled 1 and enabled 2 give
                    // [[0],[2]] even with equal settings.
                    if (i == 0 || !chanelModels[i - 1].Enabled || (timePoint - 1) % chanelModels[i - 1].AcquireNthTimePoint != 0)
                    {
                        joinTheLastSequence = false;
                    }
                    else
                    {
                        // Compares column by column using channel i's column count; sibling
                        // channels are built from the same BeforeStack list, so their counts
                        // match.
                        for (int dim = 0; dim < chanelModels[i].DeviceSettings.Count; dim++)
                        {
                            if (chanelModels[i].DeviceSettings[dim].Settings != chanelModels[i - 1].DeviceSettings[dim].Settings)
                            {
                                joinTheLastSequence = false;
                                break;
                            }
                        }
                    }
                    if (joinTheLastSequence)
                    {
                        channelSequence[seqIndex].Add(i);
                        cameraSequence[seqIndex].Add(chanelModels[i].Camera);
                    }
                    else
                    {
                        seqIndex++;
                        channelSequence.Add(new List<int>());
                        channelSequence[seqIndex].Add(i);
                        cameraSequence.Add(new List<int>());
                        cameraSequence[seqIndex].Add(chanelModels[i].Camera);
                    }
                }
            }

            return channelSequence;
        }

        /// <summary>
        /// Flattens the sequences into one frame list with each channel's name and colour, and
        /// renumbers every sequence by frame position. For example, [[0,1],[3]] gives frames for
        /// channels 0, 1 and 3 and the camera sequence [[0,1],[2]]. channelFrameCount is the number
        /// of planes, or 1.
        /// </summary>
        private AcquisitionSettings CreateCameraAcqusitionSettings(string position, string settings, List<ChannelModel> channels,
            List<List<int>> channelSequence, List<List<int>> cameraSequence, int channelFrameCount, bool view1, bool view2,
            Tuple<double, double, double> coordinatesImaged)
        {
            List<string> frames = new List<string>();
            List<ImageColor> framesColor = new List<ImageColor>();
            List<List<int>> channelSequenceCamera = new List<List<int>>();

            int seqIndex = 0;
            int frameIndex = 0;
            foreach (List<int> sequence in channelSequence)
            {
                channelSequenceCamera.Add(new List<int>());
                foreach (int i in sequence)
                {
                    channelSequenceCamera[seqIndex].Add(frameIndex);
                    frames.Add(channels[i].Name);
                    framesColor.Add(channels[i].Color);
                    frameIndex++;
                }
                seqIndex++;
            }

            AcquisitionSettings aqSettings = new AcquisitionSettings(channelFrameCount, position, settings,
                channelSequenceCamera, cameraSequence, frames, framesColor, view1, view2);
            aqSettings.Coordinates = coordinatesImaged;

            return aqSettings;
        }

        /// <summary>
        /// Applies each column's settings to every device registered under its name, the main
        /// device then its linked one, stopping at the first device error. A null settings value
        /// returns an error, and a name missing from settableDevices makes the indexer throw
        /// KeyNotFoundException. An empty list returns null.
        /// </summary>
        private string SetSettableDevices(List<DeviceSettingsModel> deviceSettingsModels, string position = null)
        {
            foreach (DeviceSettingsModel deviceSettings in deviceSettingsModels)
            {
                if (deviceSettings.Settings != null)
                {
                    foreach (ISettableDevice device in settableDevices[deviceSettings.Name])
                    {
                        DeviceResult result = device.Set(deviceSettings.Settings, position);
                        if (result.CommandError != null)
                        {
                            return result.CommandError;
                        }
                    }
                }
                else
                {
                    return "No settings selected for devices " + deviceSettings.Name + ".";
                }
            }

            return null;
        }

        /// <summary>
        /// Local time in yyyyMMdd_HHmmss_ form followed by the experiment name, so two runs of the
        /// same experiment started within the same second get the same name.
        /// </summary>
        private string GetUniqueDirectoryName(string experimentName)
        {
            return DateTime.Now.ToString("yyyyMMdd_HHmmss_") + experimentName;
        }

        /// <summary>
        /// Sets the stop flag and gives Run 500 ms to notice it; it checks every 100 ms while idle.
        /// Then it aborts the thread to end a running command and waits up to another second for it
        /// to exit.
        /// </summary>
        public void TerminateSchedulerThread()
        {
            schedulerThreadTerminate = true;
            schedulerThread.Join(500);
            schedulerThread.Abort();
            schedulerThread.Join(1000);
        }

        /// <summary>
        /// Written under schedulerThreadLock before schedulerThreadStart is set, and read by Run
        /// only after it sees that event set.
        /// </summary>
        private Action schedulerCommand;

        /// <summary>
        /// The worker loop. BeginThreadAffinity keeps this managed thread on its OS thread, so
        /// pinning that OS thread's ProcessorAffinity to mask 1 (the first logical processor)
        /// lasts. It then waits up to 100 ms at a time for a queued command.
        /// </summary>
        private void Run()
        {
            Thread.BeginThreadAffinity();

            int osThreadId = AppDomain.GetCurrentThreadId();
            ProcessThread thread1 = Process.GetCurrentProcess().Threads.Cast<ProcessThread>().Where(t => t.Id == osThreadId).Single();
            thread1.ProcessorAffinity = (System.IntPtr)1;

            while (!schedulerThreadTerminate)
            {
                if (schedulerThreadStart.Wait(100))
                {
                    schedulerThreadStarted.Set();

                    // Clearing before the command keeps a stop or pause left from an earlier
                    // request from ending the new one; clearing after keeps this command's
                    // requests from carrying over.
                    PendingAbort = false;
                    PendingStop = false;
                    PendingPause = false;
                    schedulerCommand.Invoke();
                    PendingAbort = false;
                    PendingStop = false;
                    PendingPause = false;

                    // Completed is set before the start event is reset, so the JSON Snap caller is
                    // released, and other queuing calls keep seeing the worker as busy until the
                    // reset.
                    schedulerThreadCompleted.Set();
                    schedulerThreadStart.Reset();
                }
            }
        }
        /// <summary>
        /// Called through UIDispatcher by the State setter; it raises StateChanged only when a
        /// handler is attached.
        /// </summary>
        private void OnStateChanged()
        {
            if (StateChanged != null)
            {
                StateChanged(this, EventArgs.Empty);
            }
        }

        private void OnProgressChanged()
        {
            if (ProgressChanged != null)
            {
                ProgressChanged(this, EventArgs.Empty);
            }
        }

        private void OnCommandChanged()
        {
            if (CommandChanged != null)
            {
                CommandChanged(this, EventArgs.Empty);
            }
        }
    }
}
