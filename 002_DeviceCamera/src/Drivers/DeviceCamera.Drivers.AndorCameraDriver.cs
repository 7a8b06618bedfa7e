/*
 * Drives a single Andor SDK3 camera in externally triggered exposure mode and copies each
 * delivered frame into an ImageBuffer by channel. Connect opens the library and the first device,
 * fixes the readout settings, then reads the area of interest, sizes and allocates a ring of
 * native frame buffers, and reads the readout time. SetAOI changes the centred area of interest
 * and refreshes the same three cached values. AcquireInitialize must run before each Acquire: it
 * queues every buffer and starts acquisition, and Acquire then waits, copies, requeues, and
 * finally stops and flushes. Disconnect or Dispose frees the native buffers and closes the camera
 * and library.
 */
using DeviceCamera.ImageData;
using MicroscopeCommon.Hardware;
using MicroscopeCommon.Utilities;
using MicroscopeInterfaces.Drivers;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace DeviceCamera.Drivers
{ 
    internal class AndorCameraDriver: ICameraDriver, IDeviceDriver, IDisposable
    {

        /// <summary>
        /// Loaded from the JSON configuration in the constructor; it supplies sensor size, cooling,
        /// temperature and buffer count.
        /// </summary>
        private AndorCameraSettings settings;
        /// <summary>
        /// These two flags record which SDK resources have been acquired, so Disconnect and Dispose
        /// only undo steps that succeeded, even after Connect returned early.
        /// </summary>
        private bool libraryInitialized;
        private bool cameraOneConnected;
        private int cameraOneHandle;
        /// <summary>
        /// Cached from the camera by UpdateAOI; the offsets are always reset to zero there rather
        /// than read back.
        /// </summary>
        private int aoiOffsetX;
        private int aoiOffsetY;
        private int aoiWidth;
        private int aoiHeight;
        private int aoiStride;
        /// <summary>
        /// Raw pointers from AllocHGlobal, kept only so they can be freed; bufferAlignedArray holds
        /// the 8-byte-aligned pointer inside each block at the same index, and only those are
        /// handed to the SDK.
        /// </summary>
        private List<IntPtr> bufferArray;
        private List<IntPtr> bufferAlignedArray;
        /// <summary>
        /// Bytes per frame as reported by "Image Size Bytes"; used both for allocation and as the
        /// size passed to QueueBuffer.
        /// </summary>
        private Int64 bufferSize;
        /// <summary>
        /// Readout time in whole milliseconds, rounded up by UpdateReadoutTime and used as a sleep
        /// after starting acquisition.
        /// </summary>
        public int ReadoutTime;

        #region "Constructor"

        public AndorCameraDriver(string settingsFolder, string configurationFile)
        {
            // A null return means the file loaded; any other value is an error message and aborts
            // construction.
            string s = Json.TryLoadFromJsonFile<AndorCameraSettings>(settingsFolder, configurationFile, out this.settings);
            if (s != null) throw new Exception("Configuration file of Andor camera driver is not valid. " + s);
        }

        #endregion

        #region "Properties"

        public int AOIOffsetX
        {
            get { return this.aoiOffsetX; }
        }

        public int AOIOffsetY
        {
            get { return this.aoiOffsetY; }
        }

        public int AOIWidth
        {
            get { return this.aoiWidth; }
        }

        public int AOIHeight
        {
            get { return this.aoiHeight; }
        }

        public int AOIStride
        {
            get { return this.aoiStride; }
        }

        public int SensorWidth
        {
            get { return this.settings.SensorWidth; }
        }

        public int SensorHeight
        {
            get { return this.settings.SensorHeight; }
        }

        #endregion

        #region "Public methods"

        public DriverResult Connect()
        {
            // Each step below returns at the first failure without rolling back, leaving the flags
            // set so a later Disconnect can release what was opened.
            if (AndorSDK3.InitialiseLibrary() != AndorSDK3.AT_SUCCESS)
            {
                return DriverResult.ResultDeviceError("Can not initialize camera library.");
            }
            this.libraryInitialized = true;
            Int64 deviceCount = 0;
            if (AndorSDK3.GetInt(AndorSDK3.AT_HANDLE_SYSTEM, "Device Count", ref deviceCount) != AndorSDK3.AT_SUCCESS)
            {
                return DriverResult.ResultDeviceError("Error while getting camera count.");
            }
            if (deviceCount < 1)
            {
                return DriverResult.ResultDeviceError("No camera found in the system.");
            }

            // Only device index 0 is opened, even when more devices are counted.
            if (AndorSDK3.Open(0, ref this.cameraOneHandle) != AndorSDK3.AT_SUCCESS)
            {
                return DriverResult.ResultDeviceError("Error while connecting to the camera.");
            }
            this.cameraOneConnected = true;

            if (AndorSDK3.SetEnumeratedString(this.cameraOneHandle, "PixelEncoding", "Mono16") != AndorSDK3.AT_SUCCESS)
            {
                return DriverResult.ResultDeviceError("Error while setting pixel encoding.");
            }
            if (AndorSDK3.SetEnumeratedString(this.cameraOneHandle, "SimplePreAmpGainControl", "16-bit (low noise & high well capacity)") != AndorSDK3.AT_SUCCESS)
            {
                return DriverResult.ResultDeviceError("Error while setting pre amplifier gain.");
            }
            if (AndorSDK3.SetEnumeratedString(this.cameraOneHandle, "PixelReadoutRate", "270 MHz") != AndorSDK3.AT_SUCCESS)
            {
                return DriverResult.ResultDeviceError("Error while setting pixel readout rate.");
            }
            if (AndorSDK3.SetEnumeratedString(this.cameraOneHandle, "CycleMode", "Continuous") != AndorSDK3.AT_SUCCESS)
            {
                return new DriverResult("Error while setting camera cycle mode.");
            }
            if (AndorSDK3.SetEnumeratedString(this.cameraOneHandle, "TriggerMode", "External Exposure") != AndorSDK3.AT_SUCCESS)
            {
                return new DriverResult("Error while setting external exposure trigger time.");
            }
            if (AndorSDK3.SetBool(this.cameraOneHandle, "Overlap", false) != AndorSDK3.AT_SUCCESS)
            {
                return new DriverResult("Error while setting non overlap mode.");
            }

            if (AndorSDK3.SetBool(this.cameraOneHandle, "SensorCooling", this.settings.Cooling) != AndorSDK3.AT_SUCCESS)
            {
                return new DriverResult("Error while setting sensor cooling.");
            }
            // A null Temperature skips the temperature setting and keeps whatever the camera
            // already has.
            if (this.settings.Temperature != null)
            {
                if (AndorSDK3.SetEnumeratedString(this.cameraOneHandle, "TemperatureControl", this.settings.Temperature) != AndorSDK3.AT_SUCCESS)
                {
                    return new DriverResult("Error while setting temperature.");
                }
            }

            // AOI must be read before UpdateBuffer, because the frame size in bytes depends on the
            // current area of interest.
            if (!this.UpdateAOI())
            {
                return DriverResult.ResultDeviceError("Error while reading out parameters form the camera.");
            }

            if (!this.UpdateBuffer())
            {
                return DriverResult.ResultDeviceError("Error while allocating camera image buffer.");
            }

            if (!this.UpdateReadoutTime())
            {
                return DriverResult.ResultDeviceError("Error while getting readout time form the camera.");
            }
            return new DriverResult();
        }

        public DriverResult Disconnect()
        {
            if (this.cameraOneConnected)
            {
                // Flush drops any still-queued buffers before Close, and the buffers themselves
                // are freed only after the library is finalised below.
                AndorSDK3.Flush(this.cameraOneHandle);
                AndorSDK3.Close(this.cameraOneHandle);
                this.cameraOneConnected = false;
                this.aoiOffsetX = 0;
                this.aoiOffsetY = 0;
                this.aoiWidth = 0;
                this.aoiHeight = 0;
            }
            if (this.libraryInitialized)
            {
                AndorSDK3.FinaliseLibrary();
                this.libraryInitialized = false;
            }
            if (bufferArray != null)
            {
                foreach (IntPtr i in this.bufferArray)
                {
                    Marshal.FreeHGlobal(i);
                }
                this.bufferArray = null;
                this.bufferAlignedArray = null;
            }
            return new DriverResult();
        }

        public DriverResult Ping()
        {
            // Reports only the cached connection flag; the camera itself is not contacted.
            if (this.cameraOneConnected)
                return new DriverResult();
            return new DriverResult("The camera is not connected.");
        }

        public string Update()
        {
            // Returns null when connected and an error message otherwise.
            if (this.cameraOneConnected)
                return null;
            return "The camera device is not connected.";
        }

        public DriverResult ReadSensorTemperature(out double t)
        {
            double temperature = 0.0;
            if (AndorSDK3.GetFloat(this.cameraOneHandle, "SensorTemperature", ref temperature) != AndorSDK3.AT_SUCCESS)
            {
                // On failure the out value is set to 0.0, so callers must check the result rather
                // than the number.
                t = 0.0;
                return DriverResult.ResultDeviceError("Error when reading sensor temperature.");
            }
            t = temperature;
            return DriverResult.ResultSuccess();
        }

        public DriverResult SetAOI(int width, int height, int offsetX, int offsetY)
        {
            // Width and height are limited to the sensor size from settings; offsetX and offsetY
            // are not used and the area is always centred.
            if (width > this.SensorWidth)
            {
                return DriverResult.ResultCommandError("Width can not be larger than sensor width.");
            }
            if (height > this.SensorHeight)
            {
                return DriverResult.ResultCommandError("Height can not be larger than sensor height.");
            }
            // Centres the area and adds one to the left edge; for example sensor width 2560 and
            // width 2048 give (512 / 2) + 1 = 257, and an odd margin such as 2560 - 1001 = 1559
            // rounds down to 779 + 1 = 780.
            int left = (this.SensorWidth - width) / 2 + 1;
            // When widening, left moves first and width second; when narrowing, width shrinks
            // first. Either order keeps left plus width inside the sensor at every intermediate
            // step, so neither SetInt is asked for a region that would run off the sensor edge.
            if (width > this.AOIWidth)
            {
                if (AndorSDK3.SetInt(this.cameraOneHandle, "AOILeft", left) != AndorSDK3.AT_SUCCESS)
                {
                    return DriverResult.ResultDeviceError("Error when setting AOI left.");
                }
                if (AndorSDK3.SetInt(this.cameraOneHandle, "AOIWidth", width) != AndorSDK3.AT_SUCCESS)
                {
                    return DriverResult.ResultDeviceError("Error when setting AOI width.");
                }
            }
            else
            {
                if (AndorSDK3.SetInt(this.cameraOneHandle, "AOIWidth", width) != AndorSDK3.AT_SUCCESS)
                {
                    return DriverResult.ResultDeviceError("Error when setting AOI width.");
                }
                if (AndorSDK3.SetInt(this.cameraOneHandle, "AOILeft", left) != AndorSDK3.AT_SUCCESS)
                {
                    return DriverResult.ResultDeviceError("Error when setting AOI left.");
                }
            }
            // Same centring and ordering rule as for the horizontal direction, applied to top and
            // height.
            int top = (this.SensorHeight - height) / 2 + 1;
            if (height > this.AOIHeight)
            {
                if (AndorSDK3.SetInt(this.cameraOneHandle, "AOITop", top) != AndorSDK3.AT_SUCCESS)
                {
                    return DriverResult.ResultDeviceError("Error when setting AOI top.");
                }
                if (AndorSDK3.SetInt(this.cameraOneHandle, "AOIHeight", height) != AndorSDK3.AT_SUCCESS)
                {
                    return DriverResult.ResultDeviceError("Error when setting AOI height.");
                }
            }
            else
            {
                if (AndorSDK3.SetInt(this.cameraOneHandle, "AOIHeight", height) != AndorSDK3.AT_SUCCESS)
                {
                    return DriverResult.ResultDeviceError("Error when setting AOI height.");
                }
                if (AndorSDK3.SetInt(this.cameraOneHandle, "AOITop", top) != AndorSDK3.AT_SUCCESS)
                {
                    return DriverResult.ResultDeviceError("Error when setting AOI top.");
                }
            }
            // The camera may adjust requested values, so the AOI is read back rather than trusting
            // the arguments, and buffers are reallocated because the frame size changes.
            if (!this.UpdateAOI())
            {
                return DriverResult.ResultDeviceError("Error while reading updated AOI.");
            }
            if (!this.UpdateReadoutTime())
            {
                return DriverResult.ResultDeviceError("Error while updating camera readout time.");
            }
            if (!this.UpdateBuffer())
            {
                return DriverResult.ResultDeviceError("Error while updating camera buffer.");
            }
            return new DriverResult();
        }

        /// <summary>
        /// Requires a successful Connect, since bufferAlignedArray is created there; the two camera
        /// flags are not used.
        /// </summary>
        public DriverResult AcquireInitialize( bool camera1, bool camera2)
        {
            // Every aligned buffer is queued before starting, so the camera has the whole ring to
            // fill; a failure flushes whatever was already queued.
            for (int i = 0; i < this.bufferAlignedArray.Count; i++)
            {
                if (AndorSDK3.QueueBuffer(this.cameraOneHandle, this.bufferAlignedArray[i], (int)this.bufferSize) != AndorSDK3.AT_SUCCESS)
                {
                    AndorSDK3.Flush(this.cameraOneHandle);
                    return new DriverResult("Error while queueing buffer.");
                }
            }

            if (AndorSDK3.Command(this.cameraOneHandle, "Acquisition Start") != AndorSDK3.AT_SUCCESS)
            {
                AndorSDK3.Flush(this.cameraOneHandle);
                return new DriverResult("Error while starting acquisition.");
            }
            // Blocks the calling thread for ReadoutTime milliseconds after the start command
            // succeeds.
            Thread.Sleep(this.ReadoutTime);  // "The time it takes to start acquisition is the readout time for some reason."

            return new DriverResult();
        }

        public DriverResult Acquire(
            int frames,
            List<List<int>> channelSequence,
            ImageBuffer buffer,
            bool view1,
            bool view2,
            List<List<int>> cameraSequence)
        {
            // Checks that channel numbers, read across all inner lists in order, run 0, 1, 2 and
            // so on without gaps; for example [[0,1],[2]] passes while [[0,2]] or [[1]] throws.
            int prevChannel = -1;
            int requiredFrames = 0;
            foreach (List<int> cameraDelay in channelSequence)
            {
                foreach (int channel in cameraDelay)
                {
                    if (channel != prevChannel + 1)
                    {
                        throw new ArgumentException("Format of channelSequence is not valid!");
                    }
                    prevChannel = channel;
                    requiredFrames += 1;
                }
            }

            IntPtr pointer = new IntPtr();
            int size = 0;
            // For each inner list, every listed channel is captured once per frame, so [[0,1]]
            // with frames = 3 waits for six frames in the order 0,1,0,1,0,1.
            foreach (List<int> cameraDelay in channelSequence)
            {
                for (int frame = 0; frame < frames; frame++)
                {
                    foreach (int channel in cameraDelay)
                    {
                        // Waits up to 5000 ms for the next filled buffer; pointer is set to one of
                        // the aligned buffers queued earlier.
                        int result = AndorSDK3.WaitBuffer(this.cameraOneHandle, ref pointer, ref size, 5000);
                        if (result != AndorSDK3.AT_SUCCESS)
                        {
                            // Try to stop the acquisition
                            AndorSDK3.Command(this.cameraOneHandle, "Acquisition Stop");
                            AndorSDK3.Flush(this.cameraOneHandle);
                            if (result == AndorSDK3.AT_ERR_TIMEDOUT)
                            {
                                return new DriverResult("Timeout error while waiting for buffer.");
                            }
                            return new DriverResult("Error while waiting for buffer.");
                        }

                        // The frame is copied into the ImageBuffer before the same memory is
                        // requeued, since the camera may overwrite it as soon as it is queued
                        // again.
                        buffer.WriteImage(channel, 0, pointer, this.aoiStride);
                        
                        // Requeuing each buffer right after use keeps the ring full, so a long
                        // sequence never runs out of queued buffers.
                        if (AndorSDK3.QueueBuffer(this.cameraOneHandle, pointer, (int)this.bufferSize) != AndorSDK3.AT_SUCCESS)
                        {
                            // Try to stop the acquisition
                            AndorSDK3.Command(this.cameraOneHandle, "Acquisition Stop");
                            AndorSDK3.Flush(this.cameraOneHandle);
                            return new DriverResult("Error while queueing buffer.");
                        }
                    }
                }
            }

            bool error = false;
            // Flush runs even when the stop command fails, so queued buffers are always released
            // from the SDK before returning.
            if (AndorSDK3.Command(this.cameraOneHandle, "Acquisition Stop") != AndorSDK3.AT_SUCCESS)
            {
                error = true;
            }
            AndorSDK3.Flush(this.cameraOneHandle);

            if (error)
            {
                return new DriverResult("Error while stopping acquisition.");
            }
            return new DriverResult();
        }

        #endregion
        #region "Private methods"

        private bool UpdateAOI()
        {
            Int64 left = 0;
            Int64 top = 0;
            Int64 width = 0;
            Int64 height = 0;
            Int64 stride = 0;
            // Uses non-short-circuit | so all five reads are attempted even if an earlier one
            // fails; any failure leaves the cached fields unchanged.
            if (AndorSDK3.GetInt(this.cameraOneHandle, "AOILeft", ref left) != AndorSDK3.AT_SUCCESS
                | AndorSDK3.GetInt(this.cameraOneHandle, "AOITop", ref top) != AndorSDK3.AT_SUCCESS
                | AndorSDK3.GetInt(this.cameraOneHandle, "AOIWidth", ref width) != AndorSDK3.AT_SUCCESS
                | AndorSDK3.GetInt(this.cameraOneHandle, "AOIHeight", ref height) != AndorSDK3.AT_SUCCESS
                | AndorSDK3.GetInt(this.cameraOneHandle, "AOIStride", ref stride) != AndorSDK3.AT_SUCCESS)
            {
                return false;
            }
            this.aoiOffsetX = 0;
            this.aoiOffsetY = 0;
            this.aoiWidth = (int)width;
            this.aoiHeight = (int)height;
            this.aoiStride = (int)stride;
            return true;
        }

        private bool UpdateReadoutTime()
        {
            double readoutTime = 0.0;
            if (AndorSDK3.GetFloat(this.cameraOneHandle, "ReadoutTime", ref readoutTime) != AndorSDK3.AT_SUCCESS)
            {
                return false;
            }
            // Treats the SDK value as seconds and rounds up to milliseconds, for example 0.0105
            // becomes 10.5 and then 11.
            this.ReadoutTime = (int)Math.Ceiling(readoutTime * 1000);
            return true;
        }

        private bool UpdateBuffer()
        {
            // Any previous ring is freed first, so calling this again after an AOI change does not
            // leak the old blocks.
            if (this.bufferArray != null)
            {
                foreach (IntPtr i in this.bufferArray)
                {
                    Marshal.FreeHGlobal(i);
                }
                this.bufferArray = null;
                this.bufferAlignedArray = null;
            }

            this.bufferSize = 0;
            if (AndorSDK3.GetInt(this.cameraOneHandle, "Image Size Bytes", ref this.bufferSize) != AndorSDK3.AT_SUCCESS)
            {
                return false;
            }

            this.bufferArray = new List<IntPtr>();
            this.bufferAlignedArray = new List<IntPtr>();
            // Allocates settings.BufferLength blocks, each bufferSize + 8 bytes, to leave room for
            // the alignment shift.
            for (int i = 0; i < this.settings.BufferLength; i++)
            {
                // The nativestructures need to be aligned with 8 bytes -> so we allocate a bit more memory and find the right address for alignment.
                IntPtr b = Marshal.AllocHGlobal((int)this.bufferSize + 8);
                Int64 address = b.ToInt64();
                // Moves forward to the next multiple of 8; an address ending in remainder 3 moves
                // by 5. An address already aligned still moves by a full 8, which the extra 8
                // bytes cover exactly.
                IntPtr align = IntPtr.Add(b, (int)(8 - address % 8));
                this.bufferArray.Add(b);
                this.bufferAlignedArray.Add(align);
            }

            return true;
        }

        #endregion
        #region "IDisposable Support"
        private bool disposedValue = false;

        /// <summary>
        /// Releases the same resources as Disconnect, guarded by disposedValue so a second call, or
        /// the finalizer after an explicit Dispose, does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (bufferArray != null)
                {
                    foreach (IntPtr i in this.bufferArray)
                    {
                        Marshal.FreeHGlobal(i);
                    }
                    this.bufferArray = null;
                    this.bufferAlignedArray = null;
                }

                if (cameraOneConnected)
                {
                    AndorSDK3.Flush(this.cameraOneHandle);
                    AndorSDK3.Close(this.cameraOneHandle);
                }
                if (libraryInitialized)
                {
                    AndorSDK3.FinaliseLibrary();
                }
                disposedValue = true;
            }
        }

        /// <summary>
        /// Runs the same cleanup if the object is collected without Dispose being called, so native
        /// buffers and SDK handles are still released.
        /// </summary>
        ~AndorCameraDriver()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(false);
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            // After an explicit Dispose there is nothing left for the finalizer to do, so it is
            // suppressed.
            GC.SuppressFinalize(this);
        }
        #endregion

    }
}
