/*
 * Tests for the acquisition controller on its software driver, for both microscope models, and for
 * the timed programs its parameter classes compute. Each test writes JSON configuration into a
 * test folder, substituting the model into the shared Settings text, then builds devices or
 * parameter objects from it. Start launches and connects each device and records it, so Dispose
 * can end every started thread. Program checks compare each channel's entry list in order. A DO
 * entry is a duration in microseconds and a level. An AO entry is a duration, a start voltage and
 * a slope per microsecond, so Vo + Vd × T gives the entry's end voltage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DeviceAcquisitionController.Devices;
using DeviceSettings = DeviceAcquisitionController.Devices.DeviceSettings;
using DeviceAcquisitionController.Drivers;
using DeviceIlluminationModule.Devices;
using DeviceIlluminationModule.Drivers;
using DevicePhotomanipulation.Devices;
using DevicePhotomanipulation.Mvvm;
using MicroscopeCommon.Utilities;
using MicroscopeInterfaces.Devices;
using MicroscopeInterfaces.Drivers;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The acquisition controller on its software driver, for both microscope models, and the
    /// programs its parameter classes compute.
    /// </summary>
    public sealed class AcquisitionControllerTests : IDisposable
    {
        // DO: cameras 0 and 1, frame 2, lasers 3 and 4, UV 5, shutter 6, external 7.
        // AO: light sheet 1 scanners 0 and 1, light sheet 2 scanners 2 and 3, lasers 4 and 5,
        // photomanipulation scanners 6 to 9, external 10.
        private const string Settings = @"{
            ""MicroscopeModel"": ""{model}"",
            ""IlluminNames"": [""488"", ""561""], ""IlluminLabels"": {""488"": ""Blue"", ""561"": ""Green""},
            ""IlluminAOChannels"": {""488"": 4, ""561"": 5}, ""IlluminDOChannels"": {""488"": 3, ""561"": 4},
            ""Camera1DOChannel"": 0, ""Camera2DOChannel"": 1, ""CameraReadoutTime"": 1, ""FrameDOChannel"": 2,
            ""Illumin1DeviceName"": ""Sheet1"", ""Illumin2DeviceName"": ""Sheet2"",
            ""Illumin1Scanner1AOChannel"": 0, ""Illumin1Scanner2AOChannel"": 1, ""Illumin2Scanner1AOChannel"": 2, ""Illumin2Scanner2AOChannel"": 3,
            ""Illumin1Scanner1Offset"": 0.1, ""Illumin1Scanner1Factor"": 0.02, ""Illumin1Scanner1Disabled"": -5,
            ""Illumin1Scanner2Offset"": 0.2, ""Illumin1Scanner2Factor"": 0.01, ""Illumin1ScannerRelation"": 1,
            ""Illumin2Scanner1Offset"": -0.1, ""Illumin2Scanner1Factor"": 0.02, ""Illumin2Scanner1Disabled"": -6,
            ""Illumin2Scanner2Offset"": -0.2, ""Illumin2Scanner2Factor"": 0.01, ""Illumin2ScannerRelation"": -1,
            ""Scanner1AO"": 6, ""Scanner2AO"": 7, ""Scanner3AO"": 8, ""Scanner4AO"": 9,
            ""Scanner1Factor"": 0.01, ""Scanner2Factor"": 0.02, ""Scanner3Factor"": 0.03, ""Scanner4Factor"": 0.04,
            ""PhotomanShutterDO"": 6, ""PhotomanExternalDO"": 7, ""PhotomanExternalAO"": 10,
            ""PhotomanExternalPercentage"": [0, 50, 100], ""PhotomanExternalVoltage"": [0, 1, 4],
            ""PhotomanScannerFactor"": 0.1, ""AblationLaserUVDOChannel"": 5 }";

        /// <summary>
        /// xUnit constructs the class once per test, so this folder path is set once per test and
        /// receives that test's configuration files.
        /// </summary>
        private readonly string dir = TestFolder.Create();
        /// <summary>
        /// Lists every device whose thread Start launched, so Dispose can end those threads even
        /// when an assert fails partway through a test.
        /// </summary>
        private readonly List<IDevice> started = new List<IDevice>();

        /// <summary>
        /// Runs after each test, passed or failed, and terminates the started device threads in the
        /// order they were started.
        /// </summary>
        public void Dispose()
        {
            foreach (var device in started) device.TerminateDeviceThread();
        }

        /// <summary>
        /// Writes the driver, device, illumination-preset and exposure-preset files under the
        /// "Controller" prefix, then builds, starts and connects the device. A null
        /// LoadUserSettings result means the presets loaded. A caller may pass its own driver, as
        /// the recording one is passed, in place of the default software driver.
        /// </summary>
        private AcquisitionControllerDevice CreateController(string model, IAcquisitionControllerDriver driver = null)
        {
            File.WriteAllText(Path.Combine(dir, "Controller_Driver.json"), "{\"DriverType\":\"SoftwareAcquisitionControllerDriver\",\"Delay\":0}");
            File.WriteAllText(Path.Combine(dir, "Controller_Device.json"), Settings.Replace("{model}", model));
            // The single "Blue" preset drives 488 at 40 and 561 at 0. "Fast" is a 20 ms, 50 %
            // range exposure with illumination 1 only and sheet offsets 2 and -2, the values the
            // offset test traces.
            File.WriteAllText(Path.Combine(dir, "Controller_IlluminationSettings.json"), "[{\"Name\":\"Blue\",\"IlluminIntensities\":{\"488\":40,\"561\":0}}]");
            File.WriteAllText(Path.Combine(dir, "Controller_ExposureSettings.json"),
                "[{\"Name\":\"Fast\",\"ExposureTime\":20,\"Scans\":1,\"Range\":50,\"Illumination1\":true,\"Illumination2\":false,\"Offset1\":2,\"Offset2\":-2,\"MLS\":false}]");

            var controller = new AcquisitionControllerDevice("Controller", dir, dir, driver ?? new SoftwareAcquisitionControllerDriver(dir, "Controller_Driver.json"));
            Start(controller);
            Assert.Null(controller.LoadUserSettings(dir));
            return controller;
        }

        /// <summary>
        /// "Sheet1" and "Sheet2" are the names that Settings gives as Illumin1DeviceName and
        /// Illumin2DeviceName. Each sheet gets a software driver with two branches and zeroed
        /// objective values.
        /// </summary>
        private IlluminationModuleDevice CreateSheet(string name)
        {
            File.WriteAllText(Path.Combine(dir, name + "_Driver.json"), "{\"DriverType\":\"SoftwareIlluminationModuleDriver\",\"BranchCount\":2,\"Delay\":0}");
            File.WriteAllText(Path.Combine(dir, name + "_Device.json"), "{\"StageXYZDeviceName\":\"Stage\",\"ShowTranslationY\":false,\"SetMode\":\"None\"}");
            File.WriteAllText(Path.Combine(dir, name + "_Objective.json"), "{\"TranslationX\":0,\"RotationX\":0,\"TranslationZ\":0,\"RotationZ\":0}");
            var sheet = new IlluminationModuleDevice(name, dir, dir, new SoftwareIlluminationModuleDriver(dir, name + "_Driver.json"));
            Start(sheet);
            return sheet;
        }

        /// <summary>
        /// The device is added to the list before its Connect is asserted, so a failed connection
        /// still leaves its thread for Dispose to terminate.
        /// </summary>
        private void Start(IDevice device)
        {
            device.StartDeviceThread();
            started.Add(device);
            Assert.Null(device.Connect().CommandError);
        }

        /// <summary>
        /// Parses Settings directly into DeviceSettings, with no device involved, for the Calculate
        /// methods of the parameter classes.
        /// </summary>
        private static DeviceSettings LoadSettings(string model)
        {
            return Json.LoadFromJsonString<DeviceSettings>(Settings.Replace("{model}", model));
        }

        [Fact]
        public void AcquiresThroughJsonCommandsOnModel1()
        {
            var controller = CreateController("ILM_1");
            // TestFolder.Execute returns the device's JSON reply as a JObject; a successful
            // command leaves its name in CommandState.
            Assert.True((bool)TestFolder.Execute(controller, "{\"CommandName\":\"Acquire\",\"IlluminationSettings\":\"Blue\",\"ExposureSettings\":\"Fast\"}")["Success"]);
            Assert.Equal("Acquire", controller.CommandState.CommandName);
            Assert.True((bool)TestFolder.Execute(controller, "{\"CommandName\":\"LaserAblateUV\",\"PulseCount\":3}")["Success"]);

            // The expected messages match the device's text exactly, word for word.
            Assert.Equal("Exposure settings 'Slow' does not exit.",
                (string)TestFolder.Execute(controller, "{\"CommandName\":\"Acquire\",\"IlluminationSettings\":\"Blue\",\"ExposureSettings\":\"Slow\"}")["ErrorMessage"]);
            Assert.Equal("Illumination settings 'Red' does not exit.", controller.Acquire("Red", "Fast", true, false).CommandError);

            // After Disconnect, Acquire is refused with an error instead of running.
            Assert.Null(controller.Disconnect().CommandError);
            Assert.Equal("The acquisition controller device is not connected.", controller.Acquire("Blue", "Fast", true, false).CommandError);
        }

        [Fact]
        public void Model1WithoutModulesTakesEachSheetsOwnOffset()
        {
            // The software driver is built directly here rather than by type name, so its file
            // needs only Delay.
            File.WriteAllText(Path.Combine(dir, "Driver.json"), "{\"Delay\":0}");
            var driver = new RecordingDriver(new SoftwareAcquisitionControllerDriver(dir, "Driver.json"));
            var controller = CreateController("ILM_1", driver);
            // The driver records every program it receives, so Last() holds the program from this
            // one Acquire call.
            Assert.Null(controller.Acquire("Blue", "Fast", true, false, true, true).CommandError);

            // Sheet 2 centres on -0.1 V + Offset2 (-2) × 0.02 V, its 1 V sweep starting 0.5 V below.
            Assert.Equal(-0.64, driver.Commands.Last().AO[2][0].Vo, 9);
            // Sheet 1: 0.1 V + 2 × 0.02 V = 0.14 V, and half of the 1 V sweep below that gives
            // -0.36 V on AO 0.
            Assert.Equal(-0.36, driver.Commands.Last().AO[0][0].Vo, 9);
        }

        [Fact]
        public void AcquiresAndPhotomanipulatesOnModel2WithItsModules()
        {
            var controller = CreateController("ILM_2");
            var sheet1 = CreateSheet("Sheet1");
            var sheet2 = CreateSheet("Sheet2");
            // Internal base offsets 1 to 4 and external base offsets of zero for the four
            // photomanipulation scanners.
            File.WriteAllText(Path.Combine(dir, "Photoman_Device.json"),
                "{\"OffsetsBaseInternal\":{\"Scanner1Offset\":1,\"Scanner2Offset\":2,\"Scanner3Offset\":3,\"Scanner4Offset\":4}," +
                "\"OffsetsBaseExternal\":{\"Scanner1Offset\":0,\"Scanner2Offset\":0,\"Scanner3Offset\":0,\"Scanner4Offset\":0}}");
            // The photomanipulation device is built with a null driver; its work reaches the
            // hardware through the controller.
            var photoman = new PhotomanipulationDevice("Photoman", dir, dir, null);
            Start(photoman);

            // The list also holds the controller itself. The asserts that follow show the
            // controller's PhotomanScannerFactor (0.1) and Scanner4Factor (0.04) pushed into the
            // dependent devices.
            controller.ConnectDependentDevices(new List<IDevice> { controller, sheet1, sheet2, photoman });
            Assert.Equal(0.1, photoman.ScannerFactor);
            Assert.Equal(0.04, sheet2.Scanner4Factor);

            Assert.Null(controller.Acquire("Blue", "Fast", true, true).CommandError);
            var region = new PhotomanRegionSettingsModel("Cut") { Width = 10, Rotation = 30, Repetitions = 2 };
            Assert.Null(controller.Photomanipulate("Blue", region, true, 0).CommandError);
            // A null illumination preset is accepted when the third argument is false, while an
            // empty name with true is refused.
            Assert.Null(controller.Photomanipulate(null, region, false, 75).CommandError);
            Assert.Equal("Illumination settings is not selected.", controller.Photomanipulate("", region, true, 0).CommandError);
        }

        [Fact]
        public void Model1ProgramSweepsTheEnabledLightSheet()
        {
            var parameters = new AcquisitionParameters
            {
                ExposureTime = 20, ScanRange = 50, Camera1Enabled = true, Camera2Enabled = false,
                DelayBefore = 1, DelayAfter = 1, Illumin1Enable = true, Illumin2Enable = false, Illumin1Offset = 2,
                IlluminIntensities = new Dictionary<string, double> { { "488", 40 }, { "561", 0 } }
            };
            Assert.Null(parameters.Validate());
            var command = parameters.CalculateAcquisitionCommand(new SoftwareAcquisitionControllerDriver(WriteDriver(), "Driver.json"), LoadSettings("ILM_1"));

            // 1 ms before, 20 ms exposure, 1 ms after and 5 µs to stop.
            AssertDO(command.DO[0], (1000, 1), (20000, 1), (1005, 0));
            AssertDO(command.DO[1], (1000, 0), (20000, 0), (1005, 0));
            // The frame line stays high for the whole 1 + 20 + 1 = 22 ms, then drops for the 5 µs
            // stop.
            AssertDO(command.DO[2], (22000, 1), (5, 0));
            // Laser 488 on DO 3 is high only during the exposure; laser 561 on DO 4, at intensity
            // 0, stays low.
            AssertDO(command.DO[3], (1000, 0), (20000, 1), (1005, 0));
            AssertDO(command.DO[4], (1000, 0), (20000, 0), (1005, 0));
            // A 1 V sweep (50 % of 0.02 V) centred on 0.1 V + 2 × 0.02 V, up and back down.
            AssertAO(command.AO[0], (1000, -0.36, 0), (10000, -0.36, 1e-4), (10000, 0.64, -1e-4), (1005, -0.36, 0));
            AssertAO(command.AO[1], (1000, 0.2, 0), (20000, 0.2, 0), (1005, 0.2, 0));
            // Sheet 2 is disabled, so its scanner 1 holds its Disabled value of -6 V from Settings
            // for the whole program.
            AssertAO(command.AO[2], (1000, -6, 0), (20000, -6, 0), (1005, -6, 0));
            AssertAO(command.AO[4], (1000, 2, 0), (20000, 2, 0), (1005, 2, 0));

            // Two UV pulses, each 100 µs on and 900 µs off. The frame line covers their 2000 µs as
            // 1995 µs high and 5 µs low.
            var ablation = parameters.CalculateLaserAblationUVCommand(new SoftwareAcquisitionControllerDriver(WriteDriver(), "Driver.json"), LoadSettings("ILM_1"), 2);
            AssertDO(ablation.DO[5], (100, 1), (900, 0), (100, 1), (900, 0));
            AssertDO(ablation.DO[2], (1995, 1), (5, 0));
            // With zero pulses the frame channel gets no entries at all.
            var none = parameters.CalculateLaserAblationUVCommand(new SoftwareAcquisitionControllerDriver(WriteDriver(), "Driver.json"), LoadSettings("ILM_1"), 0);
            Assert.Empty(none.DO[2]);

            parameters.ExposureTime = 5;
            // 5 ms falls below the 10 ms lower bound, so Validate returns the message instead of
            // null.
            Assert.Equal("Exposure time must be between 10ms and 1s.", parameters.Validate());
        }

        [Fact]
        public void Model2ProgramSwitchesSidesWithinOneFrame()
        {
            // The 100 ms exposure is split into one 50 ms half per side, with a 5 ms switch
            // between the halves.
            var parameters = new AcquisitionParametersILM2
            {
                ExposureTime = 100, ScanRange = 50, Camera1Enabled = true, Camera2Enabled = false,
                Illumin1Scanner1Offset = 0.3, Illumin1TranslationZ = 10, Illumin1Scanner2Offset = 0.5, Illumin1RotationX = 10,
                Illumin2Scanner1Offset = -0.3, Illumin2TranslationZ = 10, Illumin2Scanner2Offset = -0.5,
                IlluminIntensities = new Dictionary<string, double> { { "488", 40 } }
            };
            var command = parameters.CalculateAcquisitionCommand(new SoftwareAcquisitionControllerDriver(WriteDriver(), "Driver.json"), LoadSettings("ILM_2"));

            // Side 1 sweeps -0.3 V to 0.7 V in 50 ms (its rotation takes 10 × 0.03 V off scanner 2),
            // 5 ms to switch, side 2 sweeps 0 V to -1 V.
            AssertAO(command.AO[7], (50000, -0.3, 2e-5), (5000, 0.7, -1.4e-4), (50000, 0, -2e-5), (5, -1, 0));
            // Scanner 1 holds 0.4 V for side 1, then -1.2e-4 × 5000 = -0.6 V takes it to -0.2 V,
            // held for side 2 and the stop.
            AssertAO(command.AO[6], (50000, 0.4, 0), (5000, 0.4, -1.2e-4), (50005, -0.2, 0));
            // The laser is off during the 5 ms switch, so only the two sweeps are lit.
            AssertDO(command.DO[3], (50000, 1), (5000, 0), (50000, 1), (5, 0));
            AssertAO(command.AO[4], (100000, 2, 0), (5000, 2, 0), (5, 0, 0));
            AssertDO(command.DO[0], (105000, 1), (5, 0));
            AssertDO(command.DO[1], (105000, 0), (5, 0));
            // The frame line stays high through the exposure and the switch, as two entries of
            // 100000 µs and 5000 µs.
            AssertDO(command.DO[2], (100000, 1), (5000, 1), (5, 0));
        }

        [Fact]
        public void PhotomanipulationStartsWhereTheReadoutLeftTheMirrors()
        {
            var parameters = new AcquisitionParametersILM2
            {
                Illumin2Enable = false, Illumin1Scanner1Offset = 0.3, Illumin1Scanner2Offset = 0.5,
                Illumin1Scanner3Offset = 0.7, Illumin1Scanner4Offset = 0.9, PhotomanScanner1Offset = 1
            };
            // Both programs are computed with the same driver and model settings, so only the
            // parameter object links their end and start.
            var driver = new SoftwareAcquisitionControllerDriver(WriteDriver(), "Driver.json");
            var readout = parameters.CalculateReadoutCommand(driver, LoadSettings("ILM_2"));
            var start = parameters.CalculatePhotomanStartCommand(driver, LoadSettings("ILM_2"));

            // Scanners 1 to 4 on AO 6 to 9 end the readout at side 1 and ramp on from there.
            Assert.Equal(new[] { 0.3, 0.5, 0.7, 0.9 }, Enumerable.Range(6, 4).Select(i => Math.Round(readout.AO[i].Last().Vo, 9)));
            Assert.Equal(new[] { 0.3, 0.5, 0.7, 0.9 }, Enumerable.Range(6, 4).Select(i => Math.Round(start.AO[i][0].Vo, 9)));
        }

        [Fact]
        public void RTC100ProgramsAsManyChannelsAsConfigured()
        {
            // Two AO channels, with offset encoding on the second, and three DO channels.
            string settings = "{\"IPAddress\":\"127.0.0.1\",\"Port\":5000,\"AOCount\":2,\"AOVoltages\":[\"0to5V\",\"-5to5V\"],\"AOOffsetEncoding\":[false,true],\"DOCount\":3}";
            File.WriteAllText(Path.Combine(dir, "RTC.json"), settings);
            // Channel 1 gets one 100 µs entry at -5 V with no slope.
            var command = new RTC100AcquisitionControllerDriver(dir, "RTC.json").GetNewAcquisitionCommand(100);
            command.ProgramAOChannel(1, new List<AcquisitionAOCommand> { new AcquisitionAOCommand(100, -5, 0) });

            // Header, 2 AO blocks of 4 bytes and one 8-byte entry each, 3 DO blocks with a 4-byte entry.
            byte[] program = RTC100Commands.OutputCommand(command, Json.LoadFromJsonString<RTC100AcquisitionControllerSettings>(settings));
            // 8 + 24 + 24 = 56 bytes: a 12-byte block for each AO channel and an 8-byte block for
            // each DO channel.
            Assert.Equal(8 + 2 * 12 + 3 * 8, program.Length);
            // Byte 26 lies 6 bytes into the second AO block (header at 20, entry at 24). The test
            // reads the 16-bit word there in the machine's byte order and expects 1.
            Assert.Equal(1, BitConverter.ToUInt16(program, 8 + 12 + 6));
        }

        [Fact]
        public void PhotomanipulationProgramDrawsTheLine()
        {
            var parameters = new AcquisitionParametersILM2
            {
                PhotomanInternal = false, PhotomanIntensityExternal = 75, PhotomanRegionType = PhotomanRegionType.Line,
                PhotomanWidth = 10, PhotomanRotation = 30, PhotomanScanner1Offset = 1, PhotomanScanner2Offset = 2
            };
            var command = parameters.CalculatePhotomanipulateCommand(new SoftwareAcquisitionControllerDriver(WriteDriver(), "Driver.json"), LoadSettings("ILM_2"));

            // 10 µm × 0.1 V/µm at 30°: 0.5 V on scanner 1 and 0.866 V on scanner 2.
            AssertAO(command.AO[6], (20000, 0.75, 0.5 / 20000), (9995, 1.25, -0.5 / 9995), (5, 0.75, 0));
            double height = Math.Cos(Math.PI / 6);
            // Scanner 2 is centred on 2 V with ±cos 30° / 2 ≈ ±0.433 V.
            AssertAO(command.AO[7], (20000, 2 - height / 2, height / 20000), (9995, 2 + height / 2, -height / 9995), (5, 2 - height / 2, 0));
            // 75 % lies between the 50 % and 100 % calibration points: 2.5 V.
            AssertAO(command.AO[10], (20000, 2.5, 0), (10000, 0, 0));
            // The external trigger on DO 7 is high for the stroke and low for the return.
            AssertDO(command.DO[7], (20000, 1), (10000, 0));

            parameters.PhotomanRegionType = PhotomanRegionType.Point;
            var point = parameters.CalculatePhotomanipulateCommand(new SoftwareAcquisitionControllerDriver(WriteDriver(), "Driver.json"), LoadSettings("ILM_2"));
            // A point region holds scanner 1 at its offset for the same durations, with no slope.
            AssertAO(point.AO[6], (20000, 1, 0), (9995, 1, 0), (5, 1, 0));
        }

        /// <summary>
        /// Keeps every program that the device sends to the software driver.
        /// </summary>
        private sealed class RecordingDriver : IAcquisitionControllerDriver
        {
            /// <summary>
            /// The wrapped driver does the real work; every member forwards to it.
            /// </summary>
            private readonly SoftwareAcquisitionControllerDriver driver;
            public readonly List<AcquisitionCommand> Commands = new List<AcquisitionCommand>();

            public RecordingDriver(SoftwareAcquisitionControllerDriver driver) { this.driver = driver; }

            /// <summary>
            /// The command is recorded before it is forwarded, so a program the driver rejects is
            /// still kept.
            /// </summary>
            public DriverResult Acquire(AcquisitionCommand command) { Commands.Add(command); return driver.Acquire(command); }
            public AcquisitionCommand GetNewAcquisitionCommand(int T) => driver.GetNewAcquisitionCommand(T);
            public DriverResult Connect() => driver.Connect();
            public DriverResult Disconnect() => driver.Disconnect();
            public DriverResult Ping() => driver.Ping();
            public string Update() => driver.Update();
        }

        /// <summary>
        /// Rewrites the same Driver.json each time and returns the folder the software driver reads
        /// it from.
        /// </summary>
        private string WriteDriver()
        {
            File.WriteAllText(Path.Combine(dir, "Driver.json"), "{\"Delay\":0}");
            return dir;
        }

        private static void AssertDO(List<AcquisitionDOCommand> channel, params (int T, byte DO)[] expected)
        {
            // Tuple array equality also fails when the entry counts differ.
            Assert.Equal(expected, channel.Select(c => (c.T, c.DO)).ToArray());
        }

        private static void AssertAO(List<AcquisitionAOCommand> channel, params (int T, double Vo, double Vd)[] expected)
        {
            // The count is checked first, so the index loop never runs past the end of a shorter
            // channel.
            Assert.Equal(expected.Length, channel.Count);
            for (int i = 0; i < expected.Length; i++)
            {
                Assert.Equal(expected[i].T, channel[i].T);
                // Voltages and slopes are compared to 9 decimals to absorb floating-point error;
                // durations are compared exactly.
                Assert.Equal(expected[i].Vo, channel[i].Vo, 9);
                Assert.Equal(expected[i].Vd, channel[i].Vd, 9);
            }
        }
    }
}
