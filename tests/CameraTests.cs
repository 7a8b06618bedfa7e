using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BitMiracle.LibTiff.Classic;
using DeviceCamera.Devices;
using DeviceCamera.Drivers;
using DeviceCamera.ImageData;
using MicroscopeInterfaces.Drivers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The camera device built as the loader builds it, its acquisitions, JSON commands and saving.
    /// </summary>
    public sealed class CameraTests : IDisposable
    {
        private readonly string dir = TestFolder.Create();
        private readonly string storage = TestFolder.Create();
        private CameraDevice camera;

        public void Dispose()
        {
            camera?.TerminateDeviceThread();
        }

        /// <summary>
        /// A camera with a 64 x 48 sensor, a 32 x 16 preset and the storage preset given.
        /// </summary>
        private CameraDevice CreateCamera(string storagePreset, ICameraDriver driver = null)
        {
            File.WriteAllText(Path.Combine(dir, "Camera_Driver.json"),
                "{\"DriverType\":\"SoftwareCameraDriver\",\"Width\":64,\"Height\":48,\"Exposure\":0,\"SensorWidth\":64,\"SensorHeight\":48}");
            File.WriteAllText(Path.Combine(dir, "Camera_Device.json"), "{\"BufferLength\":4,\"Channels\":2,\"Views\":1,\"MagFactors\":[1.0,1.5]}");
            File.WriteAllText(Path.Combine(dir, "Camera_Objective.json"),
                "{\"Objective\":\"20x\",\"Magnification\":20,\"NumericalAperture\":0.5,\"OffsetX\":2,\"OffsetY\":-1}");
            File.WriteAllText(Path.Combine(dir, "Camera_CameraSettings.json"), "[{\"Name\":\"Small\",\"AOIWidth\":32,\"AOIHeight\":16,\"MagFactor\":1.5}]");
            File.WriteAllText(Path.Combine(dir, "Camera_StorageSettings.json"), "[" + storagePreset.Replace("{path}", storage.Replace("\\", "\\\\")) + "]");
            File.WriteAllText(Path.Combine(dir, "Camera_DeviceSettings.json"), "{\"CameraSettings\":\"Small\",\"StorageSettings\":\"Disk\"}");

            camera = new CameraDevice("Camera", dir, dir, driver ?? new SoftwareCameraDriver(dir, "Camera_Driver.json"));
            camera.StartDeviceThread();
            Assert.Null(camera.Connect().CommandError);
            Assert.Null(camera.LoadUserSettings(dir));
            return camera;
        }

        private const string NoSaving =
            "{\"Name\":\"Disk\",\"Path\":\"{path}\",\"Directory\":\"[P]_[S]_[CH]\",\"File\":\"[T]_[Z]\",\"Format\":\"TIFF Image\",\"Compression\":\"None\",\"Autosave\":false}";

        /// <summary>
        /// Acquires the planes of channels GFP and RFP as the scheduler does, and waits for the end.
        /// </summary>
        private void Acquire(int planes, bool twoChannels = true)
        {
            var channels = twoChannels ? new List<int> { 0, 1 } : new List<int> { 0 };
            var settings = new AcquisitionSettings(planes, "Well1", "Set1", new List<List<int>> { channels },
                new List<List<int>> { channels.Select(c => 0).ToList() },
                twoChannels ? new List<string> { "GFP", "RFP" } : new List<string> { "GFP" },
                twoChannels ? new List<ImageColor> { ImageColor.Green, ImageColor.Red } : new List<ImageColor> { ImageColor.Green },
                true, false) { Directory = "Run" };
            Assert.Null(camera.AcquireStart(settings).CommandError);
            Assert.Null(camera.WaitReady().CommandError);
        }

        private byte[] Plane(int channel, int plane)
        {
            return camera.Buffer.GetImage(channel, 0, plane, out _, out ImageSize size).Take(size.Width * size.Height * 2).ToArray();
        }

        [Fact]
        public void AcquisitionFillsTheBufferAndJsonCommandsReadIt()
        {
            CreateCamera(NoSaving);
            // The preset's area and the objective's offsets reach the driver.
            Assert.Equal(32, camera.AOIWidth);
            Assert.Equal(2, camera.AOIOffsetX);
            Assert.Equal(0.217, camera.VolexlXY);

            Acquire(3);
            Assert.Equal(new ImageSize(32, 16, 3, 2, 1), camera.Buffer.Size);
            Assert.Equal(3, camera.Buffer.GetImageCount(1, 0));
            Assert.Equal("Acquire", camera.CommandState.CommandName);

            JObject info = TestFolder.Execute(camera, "{\"CommandName\":\"ImageInfoGet\"}");
            Assert.Equal(32, (int)info["Width"]);
            Assert.Equal(3, (int)info["Planes"]);
            Assert.Equal("Well1", (string)info["Position"]);
            Assert.Equal(0.5, (double)info["NumericalAperture"]);

            // The defaults ask for channel 0, view 0, plane 1.
            JObject whole = TestFolder.Execute(camera, "{\"CommandName\":\"ImageGet\"}");
            Assert.True((bool)whole["Success"]);
            Assert.Equal(Plane(0, 0), Convert.FromBase64String((string)whole["ImageData"]));

            JObject region = TestFolder.Execute(camera, "{\"CommandName\":\"ImageGet\",\"ChannelIndex\":1,\"Plane\":3,\"Left\":2,\"Top\":3,\"Width\":4,\"Height\":5}");
            byte[] expected = Enumerable.Range(3, 5).SelectMany(row => Plane(1, 2).Skip((row * 32 + 2) * 2).Take(8)).ToArray();
            Assert.Equal(expected, Convert.FromBase64String((string)region["ImageData"]));
            Assert.Equal(4, (int)region["Width"]);

            Assert.Equal("No image data for channel index 2, view index 0, plane 1 are available.",
                (string)TestFolder.Execute(camera, "{\"CommandName\":\"ImageGet\",\"ChannelIndex\":2}")["ErrorMessage"]);
            Assert.Equal("The image size to get (Top, Left, Width, Height) is not valid!",
                (string)TestFolder.Execute(camera, "{\"CommandName\":\"ImageGet\",\"Left\":30,\"Width\":4}")["ErrorMessage"]);
        }

        [Fact]
        public void OffsetsAndDisplayedViewThroughJsonCommands()
        {
            CreateCamera(NoSaving);
            JObject offset = TestFolder.Execute(camera, "{\"CommandName\":\"OffsetGet\"}");
            Assert.Equal(2, (int)offset["OffsetX"]);
            Assert.Equal(-1, (int)offset["OffsetY"]);

            Assert.True((bool)TestFolder.Execute(camera, "{\"CommandName\":\"OffsetSet\",\"OffsetX\":4,\"OffsetY\":6}")["Success"]);
            Assert.Equal(4, (int)TestFolder.Execute(camera, "{\"CommandName\":\"OffsetGet\"}")["OffsetX"]);
            // The new offsets are kept in the objective file.
            Assert.Equal(6, (int)JObject.Parse(File.ReadAllText(Path.Combine(dir, "Camera_Objective.json")))["OffsetY"]);
            Assert.Equal("Offsets are not valid, resulting image size would be smaller than 10px.",
                (string)TestFolder.Execute(camera, "{\"CommandName\":\"OffsetSet\",\"OffsetX\":60,\"OffsetY\":0}")["ErrorMessage"]);

            Assert.True((bool)TestFolder.Execute(camera, "{\"CommandName\":\"DisplayedViewSet\",\"View\":1}")["Success"]);
            Assert.Equal("View is not valid, should be between 1 and 1.",
                (string)TestFolder.Execute(camera, "{\"CommandName\":\"DisplayedViewSet\",\"View\":2}")["ErrorMessage"]);
            Assert.False((bool)TestFolder.Execute(camera, "{\"CommandName\":\"Expose\"}")["Success"]);
        }

        [Fact]
        public void SavesTiffImagesOneFilePerPlane()
        {
            CreateCamera("{\"Name\":\"Disk\",\"Path\":\"{path}\",\"Directory\":\"[P]_[S]_[CH]\",\"File\":\"[T]_[Z]\",\"Format\":\"TIFF Image\",\"Compression\":\"LZW\",\"Autosave\":true}");
            Acquire(2);

            for (int plane = 0; plane < 2; plane++)
            {
                string file = Path.Combine(storage, "Run", "Well1_Set1_RFP", "0001_000" + (plane + 1) + ".tif");
                using (Tiff tiff = Tiff.Open(file, "r"))
                {
                    Assert.Equal(1, tiff.NumberOfDirectories());
                    Assert.Equal(Compression.LZW, (Compression)tiff.GetField(TiffTag.COMPRESSION)[0].ToInt());
                    Assert.Equal(Plane(1, plane), ReadPage(tiff, 32, 16));
                }
            }
            Assert.Equal(2, camera.Buffer.GetImageSavedCount(0));
        }

        [Fact]
        public void SavesTiffStacksWithTheirMaximumProjection()
        {
            CreateCamera("{\"Name\":\"Disk\",\"Path\":\"{path}\",\"Directory\":\"[P]_[S]_[CH]\",\"File\":\"[T]\",\"Format\":\"TIFF Stack\",\"Compression\":\"None\",\"Project\":true,\"Autosave\":true}");
            Acquire(3);

            string folder = Path.Combine(storage, "Run", "Well1_Set1_GFP");
            using (Tiff tiff = Tiff.Open(Path.Combine(folder, "0001.tif"), "r"))
            {
                Assert.Equal(3, tiff.NumberOfDirectories());
                for (short page = 0; page < 3; page++)
                {
                    tiff.SetDirectory(page);
                    Assert.Equal(32, tiff.GetField(TiffTag.IMAGEWIDTH)[0].ToInt());
                    Assert.Equal(16, tiff.GetField(TiffTag.IMAGELENGTH)[0].ToInt());
                    Assert.Equal(page, tiff.GetField(TiffTag.PAGENUMBER)[0].ToInt());
                    Assert.Equal(Plane(0, page), ReadPage(tiff, 32, 16));
                }
            }

            using (Tiff max = Tiff.Open(Path.Combine(folder + "_max", "0001.tif"), "r"))
            {
                byte[] projection = ReadPage(max, 32, 16);
                for (int px = 0; px < 32 * 16; px++)
                {
                    int expected = Enumerable.Range(0, 3).Max(p => BitConverter.ToUInt16(Plane(0, p), px * 2));
                    Assert.Equal(expected, BitConverter.ToUInt16(projection, px * 2));
                }
            }
        }

        [Fact]
        public void SavesOmeTiffStacksWithTheirCompanionFile()
        {
            CreateCamera("{\"Name\":\"Disk\",\"Path\":\"{path}\",\"Directory\":\"[P]_[S]\",\"File\":\"[T]_[CH]\",\"Format\":\"OME-TIFF Stack\",\"Compression\":\"None\",\"Autosave\":true}");
            Acquire(2);

            string folder = Path.Combine(storage, "Run", "Well1_Set1");
            Assert.False(Directory.Exists(folder + "_max"));
            using (Tiff tiff = Tiff.Open(Path.Combine(folder, "0001_RFP.tif"), "r"))
            {
                Assert.Equal(2, tiff.NumberOfDirectories());
                string description = tiff.GetField(TiffTag.IMAGEDESCRIPTION)[0].ToString();
                Assert.Contains("MetadataFile=\"ome-tiff.companion.ome\"", description);
                Assert.Equal(Plane(1, 0), ReadPage(tiff, 32, 16));
                tiff.SetDirectory(1);
                Assert.Equal(Plane(1, 1), ReadPage(tiff, 32, 16));
            }

            string companion = File.ReadAllText(Path.Combine(folder, "ome-tiff.companion.ome"));
            Assert.Contains("SizeX=\"32\" SizeY=\"16\" SizeZ=\"2\" SizeC=\"2\"", companion);
            Assert.Contains("FileName=\"0001_GFP.tif\"", companion);
            Assert.Contains("FileName=\"0001_RFP.tif\"", companion);
        }

        [Fact]
        public void HamamatsuDriverAcquiresFromTheDcamStandIn()
        {
            Environment.SetEnvironmentVariable("DCAM4_CAMERAS", "000123;000777");
            File.WriteAllText(Path.Combine(dir, "Hamamatsu_Driver.json"),
                "{\"DriverType\":\"HamamatsuCameraDriver\",\"View1Camera1\":\"000777\",\"BufferLength\":4,\"SensorWidth\":64,\"SensorHeight\":48}");
            // The driver class is internal: the loader builds it by name.
            var driver = (ICameraDriver)Activator.CreateInstance(Type.GetType("DeviceCamera.Drivers.HamamatsuCameraDriver, DeviceCamera"), dir, "Hamamatsu_Driver.json");
            CreateCamera(NoSaving, driver);
            Assert.Equal(-20, camera.SensorTemperature);

            // The 32 x 16 area sits in the sensor's centre, moved by the objective's offsets:
            // its corner is at column 15 and row 17 of the sensor.
            Assert.Equal(32, driver.AOIWidth);
            Acquire(3, false);
            AssertSensorPattern(15, 17, 3);

            Assert.Null(camera.Disconnect().CommandError);
            Environment.SetEnvironmentVariable("DCAM4_CAMERAS", "000123");
            Assert.Equal("Did not find camera with serial number '000777'.", camera.Connect().CommandError);
            Environment.SetEnvironmentVariable("DCAM4_CAMERAS", null);
        }

        [Fact]
        public void AndorDriverAcquiresFromTheSdkStandIn()
        {
            Environment.SetEnvironmentVariable("ANDOR_SENSOR", "64x48");
            File.WriteAllText(Path.Combine(dir, "Andor_Driver.json"),
                "{\"DriverType\":\"AndorCameraDriver\",\"BufferLength\":4,\"SensorWidth\":64,\"SensorHeight\":48,\"Temperature\":\"-25.00\"}");
            // The driver class is internal: the loader builds it by name.
            var driver = (ICameraDriver)Activator.CreateInstance(Type.GetType("DeviceCamera.Drivers.AndorCameraDriver, DeviceCamera"), dir, "Andor_Driver.json");
            CreateCamera(NoSaving, driver);
            Assert.Equal(-25, camera.SensorTemperature);

            // The 32 x 16 area sits in the sensor's centre: its corner is at column 16, row 16.
            Assert.Equal(32, camera.AOIWidth);
            Assert.Equal(16, camera.AOIHeight);
            Acquire(2, false);
            AssertSensorPattern(16, 16, 2);

            // Growing the area sets its left edge before its width, so the range check passes.
            Assert.Null(driver.SetAOI(64, 48, 0, 0).CommandError);
            Assert.Equal("Width can not be larger than sensor width.", driver.SetAOI(65, 48, 0, 0).CommandError);
        }

        /// <summary>
        /// The camera stand-ins fill each pixel with its sensor column, plus twice its sensor row,
        /// plus 100 times the frame number; the area's corner is at (left, top).
        /// </summary>
        private void AssertSensorPattern(int left, int top, int planes)
        {
            for (int plane = 0; plane < planes; plane++)
            {
                byte[] image = Plane(0, plane);
                Assert.Equal(left + 2 * top + 100 * plane, BitConverter.ToUInt16(image, 0));
                Assert.Equal(left + 5 + 2 * (top + 7) + 100 * plane, BitConverter.ToUInt16(image, (7 * 32 + 5) * 2));
            }
        }

        private static byte[] ReadPage(Tiff tiff, int width, int height)
        {
            var data = new byte[width * height * 2];
            tiff.ReadEncodedStrip(0, data, 0, data.Length);
            return data;
        }
    }
}
