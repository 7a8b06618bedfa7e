/*
 * Tests for the camera device as the loader builds it, with its software driver or with drivers
 * created by type name from JSON files in one folder. Acquisitions run through AcquireStart and
 * then WaitReady. Their planes are read from the buffer, directly and through JSON commands, and
 * compared with the TIFF, TIFF stack and OME-TIFF files saved under a second folder. The image
 * writers, the image saver and the buffer's pixel access are also tested on their own. Some tests
 * set the process-wide DCAM4_CAMERAS and ANDOR_SENSOR environment variables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using BitMiracle.LibTiff.Classic;
using DeviceCamera.Devices;
using DeviceCamera.Drivers;
using DeviceCamera.ImageData;
using DeviceCamera.ImageWriters;
using DeviceCamera.Mvvm;
using MicroscopeCommon.Utilities;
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
        /// <summary>
        /// Holds the driver, device, objective and preset files; saved images go to the separate
        /// storage folder, so folder-name checks there see only image output.
        /// </summary>
        private readonly string dir = TestFolder.Create();
        private readonly string storage = TestFolder.Create();
        /// <summary>
        /// Set by CreateCamera and stays null in tests that never build a camera, hence the
        /// null-conditional call in Dispose.
        /// </summary>
        private CameraDevice camera;

        public void Dispose()
        {
            // Ends the device thread started in CreateCamera, whether or not the test passed.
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
            // The preset's {path} becomes the storage folder, with backslashes doubled so the
            // Windows path stays a valid JSON string.
            File.WriteAllText(Path.Combine(dir, "Camera_StorageSettings.json"), "[" + storagePreset.Replace("{path}", storage.Replace("\\", "\\\\")) + "]");
            // Selects the presets by name, so "Small" and "Disk" must match the preset files
            // written above.
            File.WriteAllText(Path.Combine(dir, "Camera_DeviceSettings.json"), "{\"CameraSettings\":\"Small\",\"StorageSettings\":\"Disk\"}");

            // The thread is started before Connect, and user settings are loaded only once the
            // device is connected.
            camera = new CameraDevice("Camera", dir, dir, driver ?? new SoftwareCameraDriver(dir, "Camera_Driver.json"));
            camera.StartDeviceThread();
            Assert.Null(camera.Connect().CommandError);
            Assert.Null(camera.LoadUserSettings(dir));
            return camera;
        }

        /// <summary>
        /// Same naming as the saving presets, but with Autosave off, so acquisitions only fill the
        /// buffer.
        /// </summary>
        private const string NoSaving =
            "{\"Name\":\"Disk\",\"Path\":\"{path}\",\"Directory\":\"[P]_[S]_[CH]\",\"File\":\"[T]_[Z]\",\"Format\":\"TIFF Image\",\"Compression\":\"None\",\"Autosave\":false}";

        /// <summary>
        /// Acquires the planes of channels GFP and RFP as the scheduler does, and waits for the end.
        /// </summary>
        private void Acquire(int planes, bool twoChannels = true, string position = "Well1")
        {
            var channels = twoChannels ? new List<int> { 0, 1 } : new List<int> { 0 };
            // The second list holds one zero per channel. The two flags after the colours enable
            // view one only; with both false, the failed-acquisition test shows the driver
            // refusing to run.
            var settings = new AcquisitionSettings(planes, position, "Set1", new List<List<int>> { channels },
                new List<List<int>> { channels.Select(c => 0).ToList() },
                twoChannels ? new List<string> { "GFP", "RFP" } : new List<string> { "GFP" },
                twoChannels ? new List<ImageColor> { ImageColor.Green, ImageColor.Red } : new List<ImageColor> { ImageColor.Green },
                true, false) { Directory = "Run" };
            Assert.Null(camera.AcquireStart(settings).CommandError);
            // WaitReady blocks until the acquisition ends and returns its error, so buffer and
            // file checks afterwards see finished data.
            Assert.Null(camera.WaitReady().CommandError);
        }

        private byte[] Plane(int channel, int plane)
        {
            // Trims the image to width × height × 2 bytes, one plane at two bytes per pixel.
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
            // 32 × 16 from the "Small" preset, 3 planes, 2 channels and 1 view.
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
            // Plane 3 is buffer plane 2. Rows 3 to 7 each contribute 4 pixels from column 2: 8
            // bytes starting at byte (row × 32 + 2) × 2.
            byte[] expected = Enumerable.Range(3, 5).SelectMany(row => Plane(1, 2).Skip((row * 32 + 2) * 2).Take(8)).ToArray();
            Assert.Equal(expected, Convert.FromBase64String((string)region["ImageData"]));
            Assert.Equal(4, (int)region["Width"]);

            // Only channel indices 0 and 1 exist.
            Assert.Equal("No image data for channel index 2, view index 0, plane 1 are available.",
                (string)TestFolder.Execute(camera, "{\"CommandName\":\"ImageGet\",\"ChannelIndex\":2}")["ErrorMessage"]);
            // Left 30 + Width 4 = 34 exceeds the 32-pixel width.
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
            // The device file sets Views to 1, so 1 is the only valid view.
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
                // The directory pattern [P]_[S]_[CH] gives Well1_Set1_RFP, and the file pattern
                // [T]_[Z] gives 0001_0001 and 0001_0002.
                string file = Path.Combine(storage, "Run", "Well1_Set1_RFP", "0001_000" + (plane + 1) + ".tif");
                using (Tiff tiff = Tiff.Open(file, "r"))
                {
                    // One image per file in this format, so each file has a single directory.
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
            // Without [Z] in the file name, all planes of a channel go into one file, and Project
            // adds a maximum projection saved under a "_max" folder.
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
                    // The page number tag counts from 0, in step with the directory index.
                    Assert.Equal(page, tiff.GetField(TiffTag.PAGENUMBER)[0].ToInt());
                    Assert.Equal(Plane(0, page), ReadPage(tiff, 32, 16));
                }
            }

            using (Tiff max = Tiff.Open(Path.Combine(folder + "_max", "0001.tif"), "r"))
            {
                byte[] projection = ReadPage(max, 32, 16);
                for (int px = 0; px < 32 * 16; px++)
                {
                    // Worked rule: each projected pixel is the largest of the three planes' 16-bit
                    // values at that position.
                    int expected = Enumerable.Range(0, 3).Max(p => BitConverter.ToUInt16(Plane(0, p), px * 2));
                    Assert.Equal(expected, BitConverter.ToUInt16(projection, px * 2));
                }
            }
        }

        [Fact]
        public void SavesOmeTiffStacksWithTheirCompanionFile()
        {
            CreateCamera("{\"Name\":\"Disk\",\"Path\":\"{path}\",\"Directory\":\"[P]_[S]\",\"File\":\"[T]_[CH]\",\"Format\":\"OME-TIFF Stack\",\"Compression\":\"None\",\"Autosave\":true}");
            // A position name of over 100 characters, some of them taking two bytes in UTF-8.
            string position = "Wéll & " + new string('µ', 100);
            Acquire(2, position: position);

            string folder = Path.Combine(storage, "Run", position + "_Set1");
            // This preset has no Project, so no projection folder is made.
            Assert.False(Directory.Exists(folder + "_max"));
            using (Tiff tiff = Tiff.Open(Path.Combine(folder, "0001_RFP.tif"), "r"))
            {
                Assert.Equal(2, tiff.NumberOfDirectories());
                string description = tiff.GetField(TiffTag.IMAGEDESCRIPTION)[0].ToString();
                // Each data file's description refers to the shared companion file.
                Assert.Contains("MetadataFile=\"ome-tiff.companion.ome\"", description);
                Assert.Equal(Plane(1, 0), ReadPage(tiff, 32, 16));
                tiff.SetDirectory(1);
                Assert.Equal(Plane(1, 1), ReadPage(tiff, 32, 16));
            }

            string companion = File.ReadAllText(Path.Combine(folder, "ome-tiff.companion.ome"));
            // The first child of the XML root carries the position and set in its Name attribute.
            Assert.Equal(position + "_Set1", (string)XDocument.Parse(companion).Root.Elements().First().Attribute("Name"));
            Assert.Contains("SizeT=\"1\"", companion);
            Assert.Contains("SizeX=\"32\" SizeY=\"16\" SizeZ=\"2\" SizeC=\"2\"", companion);
            Assert.Contains("FileName=\"0001_GFP.tif\"", companion);
            Assert.Contains("FileName=\"0001_RFP.tif\"", companion);
        }

        [Fact]
        public void AcquiresAndSavesAgainAfterAFailedAcquisition()
        {
            CreateCamera("{\"Name\":\"Disk\",\"Path\":\"{path}\",\"Directory\":\"[P]_[S]_[CH]\",\"File\":\"[T]_[Z]\",\"Format\":\"TIFF Image\",\"Compression\":\"None\",\"Autosave\":true}");
            // With neither view the driver throws once the acquisition has started.
            var broken = new AcquisitionSettings(2, "Well1", "Set1", new List<List<int>> { new List<int> { 0 } }, new List<List<int>> { new List<int> { 0 } },
                new List<string> { "GFP" }, new List<ImageColor> { ImageColor.Green }, false, false) { Directory = "Run" };
            // Starting succeeds; the driver's error only surfaces from WaitReady.
            Assert.Null(camera.AcquireStart(broken).CommandError);
            Assert.StartsWith("View one must be enabled.", camera.WaitReady().CommandError);

            // A normal acquisition right after the failure still saves every plane of every
            // channel.
            Acquire(2);
            Assert.True(File.Exists(Path.Combine(storage, "Run", "Well1_Set1_RFP", "0001_0002.tif")));
            Assert.Equal(2, camera.Buffer.GetImageSavedCount(1));
        }

        [Fact]
        public void PixelValuesFollowTheBytesPerPixel()
        {
            var size = new ImageSize(2, 2, 1, 1, 1);
            var metadata = new ImageMetadata("Well1", "Set1", 1, null, 0.5, 0.5, null, null);
            foreach (int pixelBytes in new[] { 1, 2 })
            {
                // The same 8 input bytes fill four 1-byte pixels or, at 2 bytes per pixel, four
                // 16-bit pixels.
                var buffer = new ImageBuffer(size, pixelBytes);
                buffer.SetSize(size, new List<string> { "GFP" }, new List<ImageColor> { ImageColor.Green }, metadata);
                buffer.WriteImage(0, 0, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
                // The last pixel: byte 4 alone, or bytes 7 and 8 as a little-endian word.
                Assert.Equal(pixelBytes == 1 ? 4 : 8 * 256 + 7, buffer.GetPixelValue(0, 1, 1, 1, 1));
            }
        }

        [Fact]
        public void MagnificationMustBeNumericToSaveCameraSettings()
        {
            CreateCamera(NoSaving);
            var settings = new CameraSettingsViewModel(camera.CameraSettings.GetItem("Small"), camera.CameraSettings, 64, 48);
            // A value with a non-numeric character disables Save, and a comma decimal re-enables
            // it.
            settings.MagFactor = "x1.5";
            Assert.False(settings.SaveCommand.CanExecute(null));
            settings.MagFactor = "1,5";
            Assert.True(settings.SaveCommand.CanExecute(null));
        }

        [Fact]
        public void WritersReportFilesTheyCanNotOpenAndStartAfreshAfterwards()
        {
            var metadata = new ImageMetadata("Well1", "Set1", 1, null, 0.5, 0.5, null, null);
            var names = new List<string> { "GFP", "RFP" };
            var colors = new List<ImageColor> { ImageColor.Green, ImageColor.Red };
            byte[] plane = Enumerable.Range(0, 16).Select(i => (byte)i).ToArray();
            var settings = Json.LoadFromJsonString<DeviceSettings>("{\"BufferLength\":4,\"Channels\":2,\"MagFactors\":[1.0]}");

            // OME-TIFF: the second channel's file is taken by a folder, then freed.
            var ome = new OMETiffStackWriter(settings);
            string folder = Path.Combine(storage, "Well1_Set1");
            string taken = Path.Combine(folder, "0001_RFP.tif");
            // A folder at the RFP file's path makes the file impossible to open, so initialization
            // names that file.
            Directory.CreateDirectory(taken);
            Assert.Equal("Could not open file '" + taken + "' for writing.", ome.InitializeWriting(storage, "[P]_[S]", "[T]_[CH]", "None", false, 4, 2, 1, 2, metadata, names, colors));
            Directory.Delete(taken);
            // After the folder is removed, the same writer initializes again without stale state
            // and writes channel 1's plane.
            Assert.Null(ome.InitializeWriting(storage, "[P]_[S]", "[T]_[CH]", "None", false, 4, 2, 1, 2, metadata, names, colors));
            Assert.Null(ome.WriteImage(plane, 1, 16));
            Assert.Null(ome.FinalizeWriting());
            using (Tiff tiff = Tiff.Open(taken, "r"))
            {
                Assert.Equal(plane, ReadPage(tiff, 4, 2));
            }
            // A folder under the companion file's name in Well2's directory blocks the companion
            // file.
            Directory.CreateDirectory(Path.Combine(storage, "Well2_Set1", "ome-tiff.companion.ome"));
            Assert.Equal("Could not create ome-tiff companion file.",
                ome.InitializeWriting(storage, "[P]_[S]", "[T]_[CH]", "None", false, 4, 2, 1, 2, new ImageMetadata("Well2", "Set1", 1, null, 0.5, 0.5, null, null), names, colors));

            // TIFF stack: the projection folder is taken by a file, then the projection itself by
            // a folder.
            var stack = new TiffStackWriter();
            string max = Path.Combine(storage, "Well1_Set1_GFP_max");
            // A file at the "_max" path blocks creating the projection directory.
            File.WriteAllText(max, "");
            Assert.Equal("Could not write image. Could not create directory '" + max + "'.",
                stack.InitializeWriting(storage, "[P]_[S]_[CH]", "[T]", "None", true, 4, 2, 1, 2, metadata, names, colors));
            // Finalizing after a failed initialization reports no error.
            Assert.Null(stack.FinalizeWriting());
            File.Delete(max);
            Directory.CreateDirectory(Path.Combine(max, "0001.tif"));
            Assert.Null(stack.InitializeWriting(storage, "[P]_[S]_[CH]", "[T]", "None", true, 4, 2, 1, 2, metadata, names, colors));
            Assert.Null(stack.WriteImage(plane, 0, 16));
            // The projection is written only at finalization, so the blocked projection file is
            // reported there. The main stack file is still written, as the next check shows.
            Assert.Equal("Could not open file '" + Path.Combine(max, "0001.tif") + "' for writing.", stack.FinalizeWriting());
            using (Tiff tiff = Tiff.Open(Path.Combine(storage, "Well1_Set1_GFP", "0001.tif"), "r"))
            {
                Assert.Equal(plane, ReadPage(tiff, 4, 2));
            }

            // TIFF image: the plane's file is taken by a folder.
            var image = new TiffImageWriter();
            Directory.CreateDirectory(Path.Combine(storage, "Well1_Set1_RFP", "0001_0001.tif"));
            // Per-plane files are opened only when each plane is written, so initialization passes
            // and WriteImage reports the blocked file.
            Assert.Null(image.InitializeWriting(storage, "[P]_[S]_[CH]", "[T]_[Z]", "None", false, 4, 2, 1, 2, metadata, names, colors));
            Assert.Equal("Could not open file '" + Path.Combine(storage, "Well1_Set1_RFP", "0001_0001.tif") + "' for writing.", image.WriteImage(plane, 1, 16));
        }

        [Fact]
        public void ImageSaverAbortsALeftOverSaveBeforeTheNext()
        {
            var size = new ImageSize(4, 2, 2, 1, 1);
            var buffer = new ImageBuffer(size, 2);
            byte[] plane = new byte[16];
            using (var saver = new ImageSaver(Json.LoadFromJsonString<DeviceSettings>("{\"BufferLength\":4,\"Channels\":1,\"MagFactors\":[1.0]}")))
            {
                // Aborting when nothing is being saved must return; running it as a task with a 5
                // s wait turns a hang into a failed assert.
                Assert.True(Task.Run(() => saver.AbortSavingImages()).Wait(5000));

                // The first save gets one plane of two and is left waiting for the second.
                foreach (string position in new[] { "Well1", "Well2" })
                {
                    buffer.SetSize(size, new List<string> { "GFP" }, new List<ImageColor> { ImageColor.Green }, new ImageMetadata(position, "Set1", 1, null, 0.5, 0.5, null, null));
                    // When Well2's save starts, the Well1 save is still waiting for its second
                    // plane.
                    saver.StartSavingImages(storage, "[P]_[S]_[CH]", "[T]_[Z]", "TIFF Image", "None", false, position, "Set1", 1, buffer);
                    buffer.WriteImage(0, 0, plane);
                }
                // This second plane completes the Well2 save; Well1's second file must not appear,
                // showing that its save was abandoned.
                buffer.WriteImage(0, 0, plane);
                Assert.True(Task.Run(() => saver.WaitSavingComplete()).Wait(5000));
                Assert.True(File.Exists(Path.Combine(storage, "Well2_Set1_GFP", "0001_0002.tif")));
                Assert.False(File.Exists(Path.Combine(storage, "Well1_Set1_GFP", "0001_0002.tif")));
            }
        }

        [Fact]
        public void HamamatsuDriverRunsOnTheView2CameraAlone()
        {
            // View 1 has no camera and view 2 has serial 000123.
            var driver = CreateHamamatsuDriver("\"View1Camera1\":null,\"View2Camera1\":\"000123\"");
            Assert.Null(driver.Connect().CommandError);
            Assert.Equal(64, driver.AOIWidth);
            Assert.Null(driver.ReadSensorTemperature(out double temperature).CommandError);
            Assert.Equal(-20, temperature);
            Assert.Null(driver.Update());
            Assert.Null(driver.Disconnect().CommandError);
            // After Disconnect the temperature can no longer be read.
            Assert.NotNull(driver.ReadSensorTemperature(out _).CommandError);
            // The variable is process-wide, so it is cleared for other tests.
            Environment.SetEnvironmentVariable("DCAM4_CAMERAS", null);
        }

        [Fact]
        public void HamamatsuDriverAcquiresFromTheDcamStandIn()
        {
            var driver = CreateHamamatsuDriver("\"View1Camera1\":\"000777\"");
            CreateCamera(NoSaving, driver);
            Assert.Equal(-20, camera.SensorTemperature);

            // The 32 x 16 area sits in the sensor's centre, moved by the objective's offsets:
            // its corner is at column 15 and row 17 of the sensor.
            Assert.Equal(32, driver.AOIWidth);
            Acquire(3, false);
            // Corner (15, 17) is what this test expects for the 32 × 16 area moved by the
            // objective's offsets.
            AssertSensorPattern(15, 17, 3);

            Assert.Null(camera.Disconnect().CommandError);
            Environment.SetEnvironmentVariable("DCAM4_CAMERAS", "000123");
            // With only 000123 listed, reconnecting to the configured 000777 fails.
            Assert.Equal("Did not find camera with serial number '000777'.", camera.Connect().CommandError);
            Environment.SetEnvironmentVariable("DCAM4_CAMERAS", null);
        }

        [Fact]
        public void AndorDriverAcquiresFromTheSdkStandIn()
        {
            // Sets the sensor size that the Andor driver reports for this test; the variable is
            // left set afterwards.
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
            // Centred: (64 − 32) / 2 = 16 and (48 − 16) / 2 = 16.
            AssertSensorPattern(16, 16, 2);

            // Growing the area sets its left edge before its width, so the range check passes.
            Assert.Null(driver.SetAOI(64, 48, 0, 0).CommandError);
            // The full 64 × 48 sensor is accepted and one column more is refused.
            Assert.Equal("Width can not be larger than sensor width.", driver.SetAOI(65, 48, 0, 0).CommandError);
        }

        /// <summary>
        /// A DCAM driver, with the stand-in's cameras 000123 and 000777, for the views' serials given.
        /// </summary>
        private ICameraDriver CreateHamamatsuDriver(string serials)
        {
            // Both serials are listed, so a view may name either one.
            Environment.SetEnvironmentVariable("DCAM4_CAMERAS", "000123;000777");
            File.WriteAllText(Path.Combine(dir, "Hamamatsu_Driver.json"),
                "{\"DriverType\":\"HamamatsuCameraDriver\"," + serials + ",\"BufferLength\":4,\"SensorWidth\":64,\"SensorHeight\":48}");
            // The driver class is internal: the loader builds it by name.
            return (ICameraDriver)Activator.CreateInstance(Type.GetType("DeviceCamera.Drivers.HamamatsuCameraDriver, DeviceCamera"), dir, "Hamamatsu_Driver.json");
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
                // Checks pixel (0, 0) and the pixel at column 5, row 7. Worked: with a corner of
                // (16, 16), plane 1 gives 16 + 32 + 100 = 148 at the corner and 21 + 46 + 100 =
                // 167 at that pixel.
                Assert.Equal(left + 2 * top + 100 * plane, BitConverter.ToUInt16(image, 0));
                Assert.Equal(left + 5 + 2 * (top + 7) + 100 * plane, BitConverter.ToUInt16(image, (7 * 32 + 5) * 2));
            }
        }

        private static byte[] ReadPage(Tiff tiff, int width, int height)
        {
            var data = new byte[width * height * 2];
            // Reads strip 0 only, into a buffer sized for one whole 16-bit page of width × height
            // pixels.
            tiff.ReadEncodedStrip(0, data, 0, data.Length);
            return data;
        }
    }
}
