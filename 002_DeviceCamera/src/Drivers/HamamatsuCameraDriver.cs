using MicroscopeCommon.Hardware.DCAM4;
using MicroscopeCommon.Utilities;
using DeviceCamera.ImageData;
using MicroscopeInterfaces.Drivers;
using System;
using System.Collections.Generic;
using System.Threading;

namespace DeviceCamera.Drivers
{
    /// <summary>
    /// Implementation of microscope camera driver for Hamamatsu Dcam library
    /// </summary>
    internal class HamamatsuCameraDriver : ICameraDriver
    {
        #region Private memmbers

        /// <summary>
        /// Settings of the camera.
        /// </summary>
        private HamamatsuCameraSettings settings;

        /// <summary>
        /// False if Hamamatsu library not initialized.
        /// </summary>
        private bool libraryInitialized;

        /// <summary>
        /// True if the camera is connected.
        /// </summary>
        private bool view1camera1Connected;

        /// <summary>
        /// True of the camera is started for acquisition.
        /// </summary>
        private bool view1camera1Started;

        /// <summary>
        /// Handle to Hamamatsu camera. Zero if the camera is not connected.
        /// </summary>
        private IntPtr view1camera1Handle;

        /// <summary>
        /// Time of last successful acquisition for view 1, camera 1.
        /// </summary>
        private DateTime view1camera1AcquireTime = DateTime.UtcNow;

        /// <summary>
        /// True if the camera 2 is connected.
        /// </summary>
        private bool view2camera1Connected;

        /// <summary>
        /// True if the camera is started for acquisition.
        /// </summary>
        private bool view2camera1Started;

        /// <summary>
        /// Handle to Hamamatsu camera. Zero if the camera is not connected.
        /// </summary>
        private IntPtr view2camera1Handle;

        /// <summary>
        /// Time of last successful acquisition for view 2, camera 1.
        /// </summary>
        private DateTime view2camera1AcquireTime = DateTime.UtcNow;

        /// <summary>
        /// Index of last acquired frame for view 1 camera 1.
        /// </summary>
        private int view1camera1NewestFrame;

        /// <summary>
        /// Number of frames recorded by view 1 camera1.
        /// </summary>
        private int view1camera1FrameCount;

        /// <summary>
        /// Number of frames transferred by view 1 camera 1.
        /// </summary>
        private int view1camera1TransferredCount;

        /// <summary>
        /// Index of last acquired frame for view 2 camera 1.
        /// </summary>
        private int view2camera1NewestFrame;

        /// <summary>
        /// Number of frames recorded by view 2 camera 1.
        /// </summary>
        private int view2camera1FrameCount;

        /// <summary>
        /// Number of frames transferred by view 2 camera 1.
        /// </summary>
        private int view2camera1TransferredCount;

        /// <summary>
        /// View 1 camera 1 AOI-induced image offset X.
        /// </summary>
        private int view1OffsetLeft;

        /// <summary>
        /// View 1 camera 1 AOI-induced image offset Y.
        /// </summary>
        private int view1OffsetTop;

        /// <summary>
        /// View 2 camera 1 AOI-induced image offset X.
        /// </summary>
        private int view2OffsetLeft;

        /// <summary>
        /// View 2 camera 1 AOI-induced image offset Y.
        /// </summary>
        private int view2OffsetTop;

        #endregion Private members

        #region Public members

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="settingsFolder">Folder where device home folder is found.</param>
        /// <param name="configurationFile">File with camera settings.</param>
        public HamamatsuCameraDriver(string settingsFolder, string configurationFile)
        {
            // Parse settings from json file.
            string parseError = Json.TryLoadFromJsonFile(settingsFolder, configurationFile, out settings);
            // A configuration that fails to parse throws, so a constructed driver always holds
            // settings.
            if (parseError != null)
            {
                throw new Exception("Configuration file of camera driver is not valid. " + parseError);
            }
        }

        //
        // Properties:
        //

        public int AOIOffsetX { get; private set; }
        public int AOIOffsetY { get; private set; }
        public int AOIWidth { get; private set; }
        public int AOIHeight { get; private set; }
        /// <summary>
        /// The sensor size comes from the settings file, not from the camera.
        /// </summary>
        public int SensorWidth { get { return settings.SensorWidth; } }
        public int SensorHeight { get { return settings.SensorHeight; } }
        /// <summary>
        /// Readout time in milliseconds, rounded up, updated on Connect and after each SetAOI.
        /// </summary>
        public int ReadoutTime { get; private set; }

        #endregion Public members

        //
        // Methods implementing ICameraDriver interface.
        //
        #region ICameraDriver implementation

        public DriverResult Connect()
        {
            // Load the Hamamatsu library.
            DCAMERR err;
            DCAMAPI_INIT paraminit = new DCAMAPI_INIT(0);
            err = dcamapi.init(ref paraminit);
            if (err.failed())
            {
                return DriverResult.ResultDeviceError("Can not initialize camera library.");
            }
            libraryInitialized = true;

            // Check the number of cameras in the system.
            long cameraCount = paraminit.iDeviceCount;
            if (cameraCount < 1)
            {
                return DriverResult.ResultDeviceError("No camera found in the system.");
            }

            // Loop the cameras to find the ones with correct serial number.
            int view1camera1DeviceIndex = -1;
            int view2camera1DeviceIndex = -1;
            for (int i = 0; i < cameraCount; ++i)
            {
                // Read camera serial number.
                string cameraSerial = "";
                // No camera is open yet, so the device index takes the place of a handle.
                err = MicroscopeCommon.Hardware.DCAM4.dcamdev.getstring((IntPtr)i, DCAMIDSTR.CAMERAID, ref cameraSerial);
                if (err.failed())
                {
                    return DriverResult.ResultDeviceError("Error while retrieveing camera serial number.");
                }

                // Check if the serial number of connected camera matches the view 1 camera 1 config.
                if (settings.View1Camera1 != null && cameraSerial.Contains(settings.View1Camera1))
                {
                    view1camera1DeviceIndex = i;
                }

                // Check if the serial number of connected camera matches the view 2 camera 1 config.
                if (settings.View2Camera1 != null && cameraSerial.Contains(settings.View2Camera1))
                {
                    view2camera1DeviceIndex = i;
                }
            }

            // Check that all the cameras were found.
            if (settings.View1Camera1 != null && view1camera1DeviceIndex == -1)
            {
                return DriverResult.ResultDeviceError("Did not find camera with serial number '" + settings.View1Camera1 + "'.");
            }
            if (settings.View2Camera1 != null && view2camera1DeviceIndex == -1)
            {
                return DriverResult.ResultDeviceError("Did not find camera with serial number '" + settings.View2Camera1 + "'.");
            }

            // Connect to view 1 camera 1.
            if (view1camera1DeviceIndex != -1)
            {
                DCAMDEV_OPEN paramopen = new DCAMDEV_OPEN(view1camera1DeviceIndex);
                err = dcamdev.open(ref paramopen);
                if (err.failed())
                {
                    return DriverResult.ResultDeviceError("Error while connecting to the camera with serial number '" + settings.View1Camera1 + "'.");
                }
                view1camera1Handle = paramopen.hdcam;
                // The flag is set before InitializeCamera, so Disconnect and Dispose still release
                // this camera if configuration fails. The same holds for the earlier return paths,
                // which leave the library initialized.
                view1camera1Connected = true;

                // Set default view 1 camera 1 parameters.
                string configError = InitializeCamera(view1camera1Handle);
                if (configError != null)
                {
                    return DriverResult.ResultDeviceError(configError);
                }
            }

            // Connect to view 2 camera 1.
            if (view2camera1DeviceIndex != -1)
            {
                DCAMDEV_OPEN paramopen = new DCAMDEV_OPEN(view2camera1DeviceIndex);
                err = dcamdev.open(ref paramopen);
                if (err.failed())
                {
                    return DriverResult.ResultDeviceError("Error while connecting to the camera with serial number '" + settings.View2Camera1 + "'.");
                }
                view2camera1Handle = paramopen.hdcam;
                view2camera1Connected = true;

                // Set default view 2 camera 1 parameters.
                string configError = InitializeCamera(view2camera1Handle);
                if (configError != null)
                {
                    return DriverResult.ResultDeviceError(configError);
                }
            }

            // Configure sensor size and AOI.
            DriverResult aoiResult = SetAOI(SensorWidth, SensorHeight, 0, 0);
            if (aoiResult.IsError)
            {
                return aoiResult;
            }

            // Read readout time.
            if (!UpdateReadoutTime())
            {
                return DriverResult.ResultDeviceError("Error while getting readout time form the camera.");
            }

            return new DriverResult();
        }

        /// <summary>
        /// Set the default camera parameters.
        /// </summary>
        /// <param name="cameraHandle">Camera handle.</param>
        /// <returns>Error message or null.</returns>
        private string InitializeCamera(IntPtr cameraHandle)
        {
            // Set camera readout speed.
            DCAMERR err = dcamprop.setvalue(cameraHandle, DCAMIDPROP.READOUTSPEED, 3);
            if (err.failed())
            {
                return "Error while setting camera readout speed.";
            }

            // Set camera trigger source.
            err = dcamprop.setvalue(cameraHandle, DCAMIDPROP.TRIGGERSOURCE, (double)DCAMPROP.TRIGGERSOURCE.EXTERNAL);
            if (err.failed())
            {
                return "Error while setting camera trigger source.";
            }

            // Set camera trigger mode.
            err = dcamprop.setvalue(cameraHandle, DCAMIDPROP.TRIGGERACTIVE, (double)DCAMPROP.TRIGGERACTIVE.LEVEL);
            if (err.failed())
            {
                return "Error while setting camera trigger mode.";
            }

            // Set camera trigger polarity.
            err = dcamprop.setvalue(cameraHandle, DCAMIDPROP.TRIGGERPOLARITY, (double)DCAMPROP.TRIGGERPOLARITY.POSITIVE);
            if (err.failed())
            {
                return "Error while setting camera trigger polarity.";
            }

            // Allocate the default buffer.
            err = dcambuf.alloc(cameraHandle, settings.BufferLength);
            if (err.failed())
            {
                return "Error while allocating camera image buffer.";
            }

            return null;
        }

        public DriverResult Disconnect()
        {
            // The order is stop capture, release the buffer, then close the handle. The buffer
            // cannot be released while a sequence writes to it.
            if (view1camera1Connected)
            {
                // Stop imaging.
                if (view1camera1Started)
                {
                    dcamcap.stop(view1camera1Handle);
                }

                // Release the default buffer.
                dcambuf.release(view1camera1Handle, 0);

                // Disconnect.
                dcamdev.close(view1camera1Handle);
                view1camera1Connected = false;

                // Reset AOI.
                AOIOffsetX = 0;
                AOIOffsetY = 0;
                AOIWidth = 0;
                AOIHeight = 0;
            }

            if (view2camera1Connected)
            {
                // Stop imaging.
                if (view2camera1Started)
                {
                    dcamcap.stop(view2camera1Handle);
                }

                // Release the default buffer.
                dcambuf.release(view2camera1Handle, 0);

                // Disconnect.
                dcamdev.close(view2camera1Handle);
                view2camera1Connected = false;
            }

            // Unload the library.
            if (libraryInitialized)
            {
                // The flag is cleared, so a later Dispose does not uninitialize the library a
                // second time.
                dcamapi.uninit();
                libraryInitialized = false;
            }

            return new DriverResult();
        }

        public DriverResult Ping()
        {
            if (view1camera1Connected || view2camera1Connected)
            {
                return new DriverResult();
            }
            return new DriverResult("The camera is not connected.");
        }

        public string Update()
        {
            if (!view1camera1Connected && !view2camera1Connected)
            {
                return "The camera device is not connected.";
            }

            // Check if we should stop camera due to timeout.
            if (view1camera1Started & (DateTime.UtcNow - view1camera1AcquireTime).TotalSeconds > 10.0)
            {
                DCAMERR err = dcamcap.stop(view1camera1Handle);
                if (err.failed())
                {
                    return "Error while stopping camera.";
                }
                view1camera1Started = false;
            }

            if (view2camera1Started & (DateTime.UtcNow - view2camera1AcquireTime).TotalSeconds > 10.0)
            {
                DCAMERR err = dcamcap.stop(view2camera1Handle);
                if (err.failed())
                {
                    return "Error while stopping camera.";
                }
                view2camera1Started = false;
            }

            return null;
        }

        public DriverResult ReadSensorTemperature(out double t)
        {
            double temp = 0;
            // The view 1 camera's temperature is read, or the view 2 camera's when it is alone.
            DCAMERR err = dcamprop.getvalue(view1camera1Connected ? view1camera1Handle : view2camera1Handle, DCAMIDPROP.SENSORTEMPERATURE, ref temp);
            t = temp;
            if (err.failed())
            {
                return DriverResult.ResultDeviceError("Error while reading camera sensor temperature.");
            }
            return DriverResult.ResultSuccess();
        }

        public DriverResult SetAOI(int width, int height, int offsetX, int offsetY)
        {
            string err = null;

            // Correct size to be within the sensor area.
            if (width + Math.Abs(offsetX) > SensorWidth)
            {
                width = SensorWidth - Math.Abs(offsetX);
            }
            if (height + Math.Abs(offsetY) > SensorHeight)
            {
                height = SensorHeight - Math.Abs(offsetY);
            }

            // Check that the image would not be too small.
            if (width < 10 || height < 10)
            {
                return DriverResult.ResultDeviceError("Offsets result in image less than 10px.");
            }

            // Calculate numbers based on the sensor size and offsets.
            int view1Left;
            int view2Left;
            if (offsetX >= 0)
            {
                // The AOI is centred on the sensor and offsetX is split between the two views.
                // With SensorWidth 2048, width 1000 and offsetX 5: centre 524, view1Left 522,
                // view2Left 527. The difference is always offsetX, and the odd pixel goes to view
                // 2.
                view1Left = (SensorWidth - width) / 2 - offsetX / 2;
                view2Left = (SensorWidth - width) / 2 + offsetX / 2 + offsetX % 2;
            }
            else
            {
                // For negative offsets, C# division and remainder truncate toward zero. With
                // offsetX -5, offsetX / 2 is -2 and offsetX % 2 is -1, so view1Left 527 and
                // view2Left 522. The views swap sides and the separation stays 5.
                view1Left = (SensorWidth - width) / 2 - offsetX / 2 - offsetX % 2;
                view2Left = (SensorWidth - width) / 2 + offsetX / 2;
            }
            int view1Top;
            int view2Top;
            if (offsetY >= 0)
            {
                view1Top = (SensorHeight - height) / 2 - offsetY / 2;
                view2Top = (SensorHeight - height) / 2 + offsetY / 2 + offsetY % 2;
            }
            else
            {
                view1Top = (SensorHeight - height) / 2 - offsetY / 2 - offsetY % 2;
                view2Top = (SensorHeight - height) / 2 + offsetY / 2;
            }
            // A flipped camera reads the sensor upside down, so its top is mirrored: SensorHeight
            // 2048, top 100 and height 500 give 1448. The flip comes before the multiple-of-4
            // rounding, so the rounding and the crop offset apply to the mirrored position.
            if (settings.View1Camera1FlipVertically)
            {
                view1Top = SensorHeight - view1Top - height;
            }
            if (settings.View2Camera1FlipVertically)
            {
                view2Top = SensorHeight - view2Top - height;
            }

            // Round down offset to be multiple of four as required by Hamamatsu.
            int view1HLeft = (view1Left) / 4 * 4;
            int view1HTop = (view1Top) / 4 * 4;
            int view2HLeft = (view2Left) / 4 * 4;
            int view2HTop = (view2Top) / 4 * 4;

            // Round up the width to be multiple of four as required by Hamamatsu.
            int view1HWidth = (width + view1Left - view1HLeft + 3) / 4 * 4;
            int view2HWidth = (width + view2Left - view2HLeft + 3) / 4 * 4;
            int view1HHeight = (height + view1Top - view1HTop + 3) / 4 * 4;
            int view2HHeight = (height + view2Top - view2HTop + 3) / 4 * 4;

            // Save offsets.
            view1OffsetLeft = view1Left - view1HLeft;
            view1OffsetTop = view1Top - view1HTop;
            view2OffsetLeft = view2Left - view2HLeft;
            view2OffsetTop = view2Top - view2HTop;

            // Stop cameras before setting AOI.
            if (view1camera1Started)
            {
                DCAMERR videRR = dcamcap.stop(view1camera1Handle);
                if (videRR.failed())
                {
                    return DriverResult.ResultDeviceError("Error while stopping camera before setting AOI.");
                }
                view1camera1Started = false;
            }
            if (view2camera1Started)
            {
                DCAMERR err2 = dcamcap.stop(view2camera1Handle);
                if (err2.failed())
                {
                    return DriverResult.ResultDeviceError("Error while stopping camera before setting AOI.");
                }
                view2camera1Started = false;
            }

            // Configure AOI on camera 1 view 1.
            if (view1camera1Connected)
            {
                err = SetAOICamera(view1camera1Handle, view1HLeft, view1HTop, view1HWidth, view1HHeight);
            }
            if (err != null)
            {
                return DriverResult.ResultDeviceError(err);
            }

            // Configure AOI on camera 1 view 2.
            if (view2camera1Connected)
            {
                err = SetAOICamera(view2camera1Handle, view2HLeft, view2HTop, view2HWidth, view2HHeight);
            }
            if (err != null)
            {
                return DriverResult.ResultDeviceError(err);
            }

            // Record AOI setting.
            AOIOffsetX = offsetX;
            AOIOffsetY = offsetY;
            AOIWidth = width;
            AOIHeight = height;

            // Read readout time.
            if (!UpdateReadoutTime())
            {
                return DriverResult.ResultDeviceError("Error while updating camera readout time.");
            }

            return new DriverResult();
        }

        /// <summary>
        /// Set component of AOI for camera handle.
        /// </summary>
        /// <param name="cameraHandle">Camera handle.</param>
        /// <param name="left">Left offset.</param>
        /// <param name="top">Top offset.</param>
        /// <param name="width">Width.</param>
        /// <param name="height">Height.</param>
        /// <returns>Error message or null.</returns>
        private string SetAOICamera(IntPtr cameraHandle, int left, int top, int width, int height)
        {
            // Release buffer before updatting AOI.
            DCAMERR err = dcambuf.release(cameraHandle, 0);
            if (err.failed())
            {
                return "Error when releasing camera buffer before setting AOI.";
            }

            // Turn off AOI to configure AOI.
            err = dcamprop.setvalue(cameraHandle, DCAMIDPROP.SUBARRAYMODE, (double)DCAMPROP.MODE.OFF);
            if (err.failed())
            {
                return "Error when setting camera area mode to off.";
            }

            // Setting camera AOI.
            err = dcamprop.setvalue(cameraHandle, DCAMIDPROP.SUBARRAYHPOS, (double)left);
            if (err.failed())
            {
                return "Error when setting camera AOI left.";
            }
            err = dcamprop.setvalue(cameraHandle, DCAMIDPROP.SUBARRAYHSIZE, (double)width);
            if (err.failed())
            {
                return "Error when setting camera AOI width.";
            }
            err = dcamprop.setvalue(cameraHandle, DCAMIDPROP.SUBARRAYVPOS, (double)top);
            if (err.failed())
            {
                return "Error when setting camera AOI top.";
            }
            err = dcamprop.setvalue(cameraHandle, DCAMIDPROP.SUBARRAYVSIZE, (double)height);
            if (err.failed())
            {
                return "Error when setting camera AOI height.";
            }

            // If we are at full sensor size, leave AOI off.
            if (left != 0 || top != 0 || width != SensorWidth || height != SensorHeight)
            {
                err = dcamprop.setvalue(cameraHandle, DCAMIDPROP.SUBARRAYMODE, (double)DCAMPROP.MODE.ON);
                if (err.failed())
                {
                    return "Error when setting camera area mode to on.";
                }
            }

            // Allocate the default buffer.
            err = dcambuf.alloc(cameraHandle, settings.BufferLength);
            if (err.failed())
            {
                return "Error while allocating camera image buffer after setting AOI.";
            }

            return null;
        }

        public DriverResult AcquireInitialize(bool camera1, bool camera2)
        {
            // Capture starts only if it is not already running. The counters reset only then, so
            // they stay aligned with the camera's own frame count for the whole sequence.
            if (camera1 && view1camera1Started == false)
            {
                // Start camera acquisition.
                DCAMERR err = dcamcap.start(view1camera1Handle, DCAMCAP_START.SEQUENCE);
                if (err.failed())
                {
                    return new DriverResult("Error while starting acquisition.");
                }
                view1camera1NewestFrame = 0;
                view1camera1FrameCount = 0;
                view1camera1TransferredCount = 0;
                view1camera1Started = true;
            }

            // The timestamp is refreshed on every call, even when capture was already running, to
            // hold off the 10 s idle stop in Update.
            if (camera1)
            {
                view1camera1AcquireTime = DateTime.UtcNow;
            }

            if (camera2 && view2camera1Started == false)
            {
                // Start camera acquisition.
                DCAMERR err = dcamcap.start(view2camera1Handle, DCAMCAP_START.SEQUENCE);
                if (err.failed())
                {
                    return new DriverResult("Error while starting acquisition.");
                }
                view2camera1NewestFrame = 0;
                view2camera1FrameCount = 0;
                view2camera1TransferredCount = 0;
                view2camera1Started = true;
            }

            if (camera2)
            {
                view2camera1AcquireTime = DateTime.UtcNow;
            }

            return new DriverResult();
        }

        public DriverResult Acquire(int frames, List<List<int>> channelSequence, ImageBuffer buffer, bool view1, bool view2, List<List<int>> cameraSequence)
        {
            // Both sequences must have the same nested shape. Each camera entry pairs with the
            // channel at the same position.
            if (cameraSequence.Count != channelSequence.Count)
            {
                throw new ArgumentException("First dimmension of channelSequence not equal to cameraSequence!");
            }

            // Check if initialization was done correctly by checking the sequences and get camera count
            int channelLastIndex = -1;
            // cameras becomes the highest camera index plus one. With 1, every entry is 0 and the
            // view1 and view2 flags choose the cameras. With 2, index 0 reads the view 1 camera
            // and index 1 reads the view 2 camera, both through the view 1 branch.
            int cameras = 1; // Minimum setup allows only one camera
            int i1 = 0;
            bool cam0used = false;
            bool cam1used = false;
            foreach (List<int> channelList in channelSequence)
            {
                List<int> cameraList = cameraSequence[i1];
                i1 = i1 + 1;
                if (cameraList.Count != channelList.Count)
                {
                    throw new ArgumentException("Size of channelSequence element not equal to cameraSequence element!");
                }

                foreach (int camera1 in cameraList)
                {
                    if (camera1 != 0 && camera1 != 1)
                    {
                        throw new ArgumentException("Invalid camera index in cameraSequence!");
                    }
                    if (camera1 + 1 > cameras)
                    {
                        cameras = camera1 + 1;
                    }
                    if (camera1 == 0)
                    {
                        cam0used = true;
                    }
                    if (camera1 == 1)
                    {
                        cam1used = true;
                    }
                }
                foreach (int channel2 in channelList)
                {
                    // Channels must count up from 0 without gaps across all groups. [[0,1],[2]] is
                    // accepted, while [[0],[0]] and [[1]] throw.
                    if (channel2 != channelLastIndex + 1)
                    {
                        throw new ArgumentException("Format of channelSequence is not valid!");
                    }
                    channelLastIndex = channel2;
                }
            }
            // Single-camera mode requires each selected view's camera to be started by
            // AcquireInitialize first.
            if (cameras == 1 && view1 && !view1camera1Started)
            {
                throw new ArgumentException("Camera 1-1 not initialized to correct state!");
            }
            if (cameras == 1 && view2 && !view2camera1Started)
            {
                throw new ArgumentException("Camera 2-1 not initialized to correct state!");
            }
            // Two-camera mode runs through the view 1 branch only, so view1 must be set and view2
            // clear.
            if (cameras == 2 && !view1)
            {
                throw new ArgumentException("Two cameras must use view 1");
            }
            if (cameras == 2 && view2)
            {
                throw new ArgumentException("Two cameras can not use view 2");
            }
            if (cameras == 2 && cam0used && !view1camera1Started)
            {
                throw new ArgumentException("Camera 1 not initialized to correct state!");
            }
            if (cameras == 2 && cam1used && !view2camera1Started)
            {
                throw new ArgumentException("Camera 2 not initialized to correct state!");
            }

            // Record images
            int i2 = 0;
            foreach (List<int> channelList in channelSequence)
            {
                List<int> cameraList = cameraSequence[i2];
                i2 = i2 + 1;
                // Each group is repeated frames times before the next group. With [[0,1],[2]] and
                // frames 2, the order is channels 0,1,0,1,2,2. The camera triggers must produce
                // frames in this same order.
                for (int frame = 0; frame < frames; frame++)
                {
                    int i = 0;
                    foreach (int channel in channelList)
                    {
                        int camera = cameraList[i];
                        i = i + 1;

                        // Ask view 1 camera 1 for image.
                        if (view1)
                        {
                            if (camera == 0)
                            {
                                DCAMBUF_FRAME bufFrame1;
                                string err1 = GetCameraImage(view1camera1Handle, ref view1camera1FrameCount, ref view1camera1NewestFrame, ref view1camera1TransferredCount, out bufFrame1);
                                if (err1 != null)
                                {
                                    // On failure, both cameras are stopped and their Started flags
                                    // cleared. This forces the next AcquireInitialize to restart
                                    // capture and reset the counters, rather than continue from
                                    // stale frame counts.
                                    dcamcap.stop(view1camera1Handle);
                                    if (view2camera1Started)
                                    {
                                        dcamcap.stop(view2camera1Handle);
                                    }
                                    view1camera1Started = false;
                                    view2camera1Started = false;
                                    return new DriverResult(err1);
                                }

                                buffer.WriteImage(channel, 0, bufFrame1.buf, bufFrame1.rowbytes, settings.View1Camera1FlipVertically, view1OffsetLeft, view1OffsetTop);
                            }
                            if (camera == 1)
                            {
                                DCAMBUF_FRAME bufFrame2;
                                string err2 = GetCameraImage(view2camera1Handle, ref view2camera1FrameCount, ref view2camera1NewestFrame, ref view2camera1TransferredCount, out bufFrame2);
                                if (err2 != null)
                                {
                                    if (view1camera1Started)
                                    {
                                        dcamcap.stop(view1camera1Handle);
                                    }
                                    dcamcap.stop(view2camera1Handle);
                                    view1camera1Started = false;
                                    view2camera1Started = false;
                                    return new DriverResult(err2);
                                }

                                buffer.WriteImage(channel, 0, bufFrame2.buf, bufFrame2.rowbytes, settings.View2Camera1FlipVertically, view2OffsetLeft, view2OffsetTop);
                            }
                        }

                        // Ask view 2 camera 1 for image.
                        if (view2)
                        {
                            DCAMBUF_FRAME bufFrame;
                            string err = GetCameraImage(view2camera1Handle, ref view2camera1FrameCount, ref view2camera1NewestFrame, ref view2camera1TransferredCount, out bufFrame);
                            if (err != null)
                            {
                                if (view1camera1Started)
                                {
                                    dcamcap.stop(view1camera1Handle);
                                }
                                dcamcap.stop(view2camera1Handle);
                                view1camera1Started = false;
                                view2camera1Started = false;
                                return new DriverResult(err);
                            }

                            // The view index is 1 only when view 1 also wrote this channel. When
                            // view 2 runs alone it fills slot 0.
                            buffer.WriteImage(channel, view1 ? 1 : 0, bufFrame.buf, bufFrame.rowbytes, settings.View2Camera1FlipVertically, view2OffsetLeft, view2OffsetTop);
                        }
                    }
                }
            }

            // Update acquisition times.
            if (view1)
            {
                view1camera1AcquireTime = DateTime.UtcNow;
            }
            if (view2)
            {
                view2camera1AcquireTime = DateTime.UtcNow;
            }

            return new DriverResult();
        }

        /// <summary>
        /// Get next image from camera.
        /// </summary>
        /// <param name="cameraHandle">Camera handle.</param>
        /// <param name="frameCount">Number of frames recorded by the camera.</param>
        /// <param name="newestFrame">Index of last acquired frame.</param>
        /// <param name="transferredCount">Number of frames transferred from the camera.</param>
        /// <param name="bufFrame">Camera buffer frame.</param>
        /// <returns>Error message or null.</returns>
        private string GetCameraImage(IntPtr cameraHandle, ref int frameCount, ref int newestFrame, ref int transferredCount, out DCAMBUF_FRAME bufFrame)
        {
            bufFrame = new DCAMBUF_FRAME(0);
            int waitTime = 0;
            DCAMERR err;

            // Wait until the next frame is available.
            while (frameCount == transferredCount)
            {
                DCAMCAP_TRANSFERINFO paramtransferinfo = new DCAMCAP_TRANSFERINFO(0);
                err = dcamcap.transferinfo(cameraHandle, ref paramtransferinfo);
                if (err.failed())
                {
                    return "Error while retrieving image from buffer.";
                }
                newestFrame = paramtransferinfo.nNewestFrameIndex;
                frameCount = paramtransferinfo.nFrameCount;
                if (frameCount == transferredCount)
                {
                    if (waitTime > 5000)
                    {
                        return "No image received from the camera within the timeout.";
                    }
                    Thread.Sleep(20);
                    waitTime = waitTime + 20;
                }
            }

            // Check that we would not overrun the camera driver buffer.
            if (frameCount - transferredCount >= settings.BufferLength)
            {
                return "Camera driver buffer full.";
            }

            // Compute which image buffer frame should be transferred next.
            transferredCount = transferredCount + 1;
            // Worked example with BufferLength 10: frames 0..11 recorded (frameCount 12), the
            // newest sits at index 1, and 9 have been transferred. transferredCount becomes 10, so
            // next = 1 - (12 - 10) = -1, which wraps to 9, the slot holding frame 9. The wrap
            // assumes the camera buffer holds exactly BufferLength frames, as allocated in
            // InitializeCamera and SetAOICamera.
            int nextFrameToTransfer = newestFrame - (frameCount - transferredCount);
            if (nextFrameToTransfer < 0)
            {
                nextFrameToTransfer = settings.BufferLength + nextFrameToTransfer;
            }

            // Acquire an frame from buffer.
            bufFrame.iFrame = nextFrameToTransfer;
            // The locked frame's buffer pointer and row stride are passed straight to WriteImage.
            // Only 16-bit monochrome frames are accepted.
            dcambuf.lockframe(cameraHandle, ref bufFrame);
            if (bufFrame.type != DCAM_PIXELTYPE.MONO16)
            {
                throw new Exception("Unsupported pixel type of Hamamatsu camera.");
            }

            return null;
        }

        /// <summary>
        /// Read sensor readout time form the camera and save it in <see cref="ReadoutTime"/>member.
        /// </summary>
        /// <returns>True is value if read correctly.</returns>
        private bool UpdateReadoutTime()
        {
            // Read readout time {s}.
            double readoutTime = 0;
            // The readout time is re-read after every AOI change, because it depends on the area
            // size. The view 2 camera gives it when it is alone.
            DCAMERR err = dcamprop.getvalue(view1camera1Connected ? view1camera1Handle : view2camera1Handle, DCAMIDPROP.TIMING_READOUTTIME, ref readoutTime);
            if (err.failed())
            {
                return false;
            }

            // Save rounded up value in ms.
            ReadoutTime = (int)Math.Ceiling(readoutTime * 1000);

            return true;
        }

        #endregion ICameraDriver implementation

        #region IDeviceDriver implementation

        //
        // IDisposable support.
        //
        #region IDisposable Support

        /// <summary>
        /// True if the object has been disposed of.
        /// </summary>
        private bool disposedValue;

        /// <summary>
        /// Disconnect from DCAM hardware.
        /// </summary>
        /// <param name="disposing">True if called from Dispose method.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Both the finalizer and Dispose do the same work, since every resource held here is a
            // DCAM handle or buffer. The Connected flags cleared by Disconnect prevent a second
            // release or close.
            if (!disposedValue)
            {
                if (view1camera1Connected)
                {
                    if (view1camera1Started) dcamcap.stop(view1camera1Handle);
                    dcambuf.release(view1camera1Handle, 0);
                    dcamdev.close(view1camera1Handle);
                }

                if (view2camera1Connected)
                {
                    if (view2camera1Started) dcamcap.stop(view2camera1Handle);
                    dcambuf.release(view2camera1Handle, 0);
                    dcamdev.close(view2camera1Handle);
                }

                if (libraryInitialized)
                {
                    dcamapi.uninit();
                }

                disposedValue = true;
            }
        }

        /// <summary>
        /// Finalizer.
        /// </summary>
        ~HamamatsuCameraDriver()
        {
            // Dispose of unmanaged resources.
            Dispose(false);
        }

        /// <summary>
        /// This code added to correctly implement the disposable pattern. Dispose method.
        /// </summary>
        public void Dispose()
        {
            // Dispose of unmanaged resources and suppress finalise
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion IDisposable Support

        #endregion IDeviceDriver implementation
    }
}
