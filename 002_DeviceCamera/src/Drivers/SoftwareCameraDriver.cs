using DeviceCamera.ImageData;
using MicroscopeCommon.Utilities;
using MicroscopeInterfaces.Drivers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceCamera.Drivers
{
    /// <summary>
    /// Implementation of camera driver. This is a template for writing other camera drivers.
    /// </summary>
    public class SoftwareCameraDriver : ICameraDriver
    {
        private bool connected;
        private int aoiOffsetY;
        private int aoiOffsetX;
        private int aoiWidth;
        private int aoiHeight;
        private SoftwareCameraSettings settings;
        private bool stopAcquisition;
        private bool acquisitionStarted;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="settingsFolder">Name of the folder where all files with settings are stored.</param>
        /// <param name="configurationFile">Name of the file with settings including file extension.</param>
        public SoftwareCameraDriver(string settingsFolder, string configurationFile)
        {
            // A non-null result is an error message; the driver cannot be built without valid
            // settings.
            var result = Json.TryLoadFromJsonFile(settingsFolder, configurationFile, out settings);
            if (result != null)
            {
                throw new Exception("Configuration file of software camera driver is not valid. " + result);
            }
            aoiOffsetX = 0;
            aoiOffsetY = 0;
            // The area of interest starts as the full configured image size, matching what Connect
            // restores.
            aoiWidth = settings.Width;
            aoiHeight = settings.Height;
            acquisitionStarted = false;
            connected = false;
        }

        /// <summary>
        /// Current area of interest X-offset.
        /// </summary>
        public int AOIOffsetX { get { return aoiOffsetX; } }
        /// <summary>
        /// Current area of interest Y-offset.
        /// </summary>
        public int AOIOffsetY { get { return aoiOffsetY; } }
        /// <summary>
        /// Current area of interest width.
        /// </summary>
        public int AOIWidth { get { return aoiWidth; } }
        /// <summary>
        /// Current area of interest height.
        /// </summary>
        public int AOIHeight { get { return aoiHeight; } }
        /// <summary>
        /// Full width of the camera sensor.
        /// </summary>
        public int SensorWidth { get { return settings.SensorWidth; } }
        /// <summary>
        /// Full height of the camera sensor.
        /// </summary>
        public int SensorHeight { get { return settings.SensorHeight; } }

        public DriverResult Connect()
        {
            // The area of interest is reset only on the first connect. Calling Connect again while
            // connected keeps any region set by SetAOI.
            if (!connected)
            {
                aoiOffsetX = 0;
                aoiOffsetY = 0;
                aoiWidth = settings.Width;
                aoiHeight = settings.Height;
            }
            connected = true;
            return new DriverResult();
        }

        public DriverResult Disconnect()
        {
            connected = false;
            return new DriverResult();
        }

        public DriverResult Ping()
        {
            if (connected)
            {
                return new DriverResult();
            }
            else
            {
                return new DriverResult("The camera device is not connected.");
            }
        }

        public string Update()
        {
            if (connected)
            {
                return null;
            }
            else
            {
                return "The camera device is not connected.";
            }
        }

        public DriverResult ReadSensorTemperature(out double t)
        {
            t = 0;
            return DriverResult.ResultSuccess();
        }

        /// <summary>
        /// Values are stored as given, with no check against the sensor size. Acquire later
        /// requires the width and height to match the buffer.
        /// </summary>
        public DriverResult SetAOI(int width, int height, int offsetX, int offsetY)
        {
            aoiOffsetX = offsetX;
            aoiOffsetY = offsetY;
            aoiWidth = width;
            aoiHeight = height;
            return new DriverResult();
        }

        /// <summary>
        /// Marks the acquisition as started.
        /// </summary>
        /// <param name="camera1">If True, camera 1 is used.</param>
        /// <param name="camera2">If True, camera 2 is used.</param>
        public DriverResult AcquireInitialize(bool camera1, bool camera2)
        {
            // Only one acquisition may be open at a time. Acquire clears the flag whatever its
            // outcome.
            if (acquisitionStarted)
            {
                throw new Exception("Acquisition has already been started.");
            }
            acquisitionStarted = true;
            return new DriverResult();
        }

        /// <summary>
        /// Camera driver implementation.
        /// </summary>
        /// <param name="frames">Number of frames per channel.</param>
        /// <param name="channelSequence">Determines channel sequence for acquisition. Channel are identified by indexes starting from 0. The list of items determines used channels and their sequence. Each element pf the list is list of channels corresponding to a camera trigger event (DXDYXDYXDY...).</param>
        /// <param name="buffer">Preallocated buffer to store acquired images.</param>
        /// <param name="view1">If True, view 1 captures images from camera lense.</param>
        /// <param name="view2">If True, view 2 captures images from camera lense.</param>
        public DriverResult Acquire(int frames, List<List<int>> channelSequence, ImageBuffer buffer, bool view1, bool view2, List<List<int>> cameraSequence)
        {
            if (!acquisitionStarted)
            {
                throw new Exception("Acquisition has not been started. Start acquisition using AcquireStart before calling Acquire.");
            }
            acquisitionStarted = false;
            // Each frame is copied whole into the buffer, so the buffer size must equal the
            // current area of interest.
            if(aoiWidth != buffer.Size.Width || aoiHeight != buffer.Size.Height)
            {
                throw new Exception("Camera crop settings does not correspont to the allocated memory.");
            }
            if (!view1 && !view2)
            {
                throw new ArgumentException("View one must be enabled.", nameof(view1));
            }
            // Cleared at the start so an earlier stop does not end this run.
            stopAcquisition = false;
            //Validate ChannelSequence argument
            int expectedId = -1;
            int channelCount = 0;
            foreach (var sequence in channelSequence)
            {
                foreach (var channelId in sequence)
                {
                    if (channelId != expectedId + 1)
                    {
                        throw new ArgumentException("Format of channelSequence is not valid!");
                    }
                    expectedId = channelId;
                    channelCount++;
                }
            }

            //Fill a large buffer with random numbers.
            byte[] source = new byte[aoiWidth * aoiHeight * 2 + 1000];
            byte[] image = new byte[aoiWidth * aoiHeight * 2];
            // The source is filled once per call; frames differ only by their random start offset.
            Random random = new Random();
            random.NextBytes(source);

            //Aquire images
            foreach (var sequence in channelSequence)
            {
                if (stopAcquisition)
                {
                    break;
                }
                for (int i = 0; i < frames; i++)
                {
                    if (stopAcquisition)
                    {
                        break;
                    }
                    foreach (var channelId in sequence)
                    {
                        if (stopAcquisition)
                        {
                            break;
                        }
                        // View index 0 is written whenever either view is enabled, even when only
                        // view2 is.
                        if (view1 || (!view1 & view2))
                        {
                            //Copy a part of random buffer to the image. By copy the buffer we simulate an image with noise.
                            int index = random.Next(0, 1000);
                            Buffer.BlockCopy(source, index, image, 0, image.Length);
                            buffer.WriteImage(channelId, 0, image);
                        }
                        // View index 1 is written only when both views are enabled.
                        if (view1 && view2)
                        {
                            //Copy a part of random buffer to the image. By copy the buffer we simulate an image with noise.
                            int index = random.Next(0, 1000);
                            Buffer.BlockCopy(source, index, image, 0, image.Length);
                            buffer.WriteImage(channelId, 1, image);
                        }
                        //Sleep the exposure time
                        System.Threading.Thread.Sleep(settings.Exposure);
                    }
                }
            }
            if (stopAcquisition)
            {
                return new DriverResult("Acquisition was cancelled before completion.");
            }
            return new DriverResult();
        }
    }
}
