/*
 * Tests the photomanipulation device built with a null driver. The constructor writes its settings
 * files: internal and external base offsets with their starting X and Y offsets, one line region,
 * and one position that refers to that region. Each test gets a fresh instance that starts,
 * connects and loads the device, and stops its thread on Dispose. The tests cover the offset
 * commands, the starting offsets and scanner factor, and presets saved to another folder and
 * loaded into a second device.
 */
using System;
using System.IO;
using DevicePhotomanipulation.Devices;
using DevicePhotomanipulation.Mvvm;
using MicroscopeInterfaces.Drivers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The photomanipulation device, built without a driver as its driver file says "DriverType": null.
    /// </summary>
    public sealed class PhotomanipulationTests : IDisposable
    {
        private readonly string dir = TestFolder.Create();
        private readonly PhotomanipulationDevice device;

        public PhotomanipulationTests()
        {
            // The internal and external offsets use different numbers, so the tests can tell which
            // set a command touched.
            File.WriteAllText(Path.Combine(dir, "Photoman_Device.json"), @"{
                ""OffsetsBaseInternal"": {""Scanner1Offset"": 1, ""Scanner2Offset"": 2, ""Scanner3Offset"": 3, ""Scanner4Offset"": 4},
                ""OffsetsBaseExternal"": {""Scanner1Offset"": 5, ""Scanner2Offset"": 6, ""Scanner3Offset"": 7, ""Scanner4Offset"": 8},
                ""InternalOffsetX"": 0.4, ""InternalOffsetY"": -0.2, ""ExternalOffsetX"": 1.2, ""ExternalOffsetY"": 0 }");
            File.WriteAllText(Path.Combine(dir, "Photoman_RegionSettings.json"),
                "[{\"Name\":\"Cut\",\"Type\":\"Line\",\"Width\":15,\"Height\":0,\"Rotation\":30,\"ExposureTime\":40,\"Repetitions\":3}]");
            // Region refers to the region preset above by its name.
            File.WriteAllText(Path.Combine(dir, "Photoman_CoordinatesSettings.json"),
                "[{\"Name\":\"Well 1\",\"OffsetX\":1,\"OffsetY\":2,\"OffsetZ\":3,\"Region\":\"Cut\"}]");

            // Connect must succeed with no driver at all, as the asserts below require.
            device = new PhotomanipulationDevice("Photoman", dir, dir, (IDeviceDriver)null);
            device.StartDeviceThread();
            Assert.Null(device.Connect().CommandError);
            Assert.Null(device.LoadUserSettings(dir));
        }

        public void Dispose()
        {
            device.TerminateDeviceThread();
        }

        private JObject Execute(string command)
        {
            return TestFolder.Execute(device, command);
        }

        [Fact]
        public void BaseOffsetsOfBothMicroscopes()
        {
            // Without the OffsetsInternal flag, the internal offsets are returned: 1, not the
            // external 5.
            Assert.Equal(1, (double)Execute("{\"CommandName\":\"OffsetsBaseGet\"}")["OffsetsBase"]["Scanner1Offset"]);
            Assert.Equal(5, (double)Execute("{\"CommandName\":\"OffsetsBaseGet\",\"OffsetsInternal\":false}")["OffsetsBase"]["Scanner1Offset"]);

            Assert.True((bool)Execute("{\"CommandName\":\"OffsetsBaseSet\",\"OffsetsInternal\":false,\"OffsetsBase\":" +
                "{\"Scanner1Offset\":-5,\"Scanner2Offset\":-6,\"Scanner3Offset\":-7,\"Scanner4Offset\":-8}}")["Success"]);
            Assert.Equal(-8, device.OffsetsBaseExternal.Scanner4Offset);
            // Writing the external offsets leaves the internal 4 in place.
            Assert.Equal(4, device.OffsetsBaseInternal.Scanner4Offset);

            Assert.True((bool)Execute("{\"CommandName\":\"OffsetsBaseSet\",\"OffsetsBase\":" +
                "{\"Scanner1Offset\":9,\"Scanner2Offset\":9,\"Scanner3Offset\":9,\"Scanner4Offset\":9}}")["Success"]);
            // Offsets set without the flag go to the internal set, which DeviceSettings also
            // shows.
            Assert.Equal(9, device.DeviceSettings.OffsetsBaseInternal.Scanner1Offset);

            // A set without OffsetsBase fails, and so does a command name the device does not
            // handle.
            Assert.False((bool)Execute("{\"CommandName\":\"OffsetsBaseSet\"}")["Success"]);
            Assert.False((bool)Execute("{\"CommandName\":\"Bleach\"}")["Success"]);
        }

        [Fact]
        public void StartingOffsetsAndScannerFactorComeFromTheSettings()
        {
            Assert.Equal(0.4, device.OffsetInternalX);
            Assert.Equal(-0.2, device.OffsetInternalY);
            Assert.Equal(1.2, device.OffsetExternalX);
            // There is no scanner factor until SetScannerFactor sets one.
            Assert.Null(device.ScannerFactor);
            device.SetScannerFactor(0.25);
            Assert.Equal(0.25, device.ScannerFactor);
        }

        [Fact]
        public void PresetsAreSavedAndLoadedBack()
        {
            device.RegionSettings.GetItem("Cut").Repetitions = 5;
            device.PositionCoordinatesSettings.GetItem("Well 1").OffsetZ = -3;
            string saved = TestFolder.Create();
            // Saving to a fresh folder leaves the files written by the constructor unchanged.
            Assert.Null(device.SaveUserSettings(saved));

            // The copy is never started or connected; LoadUserSettings is called on it directly
            // and reads the saved folder.
            var copy = new PhotomanipulationDevice("Photoman", dir, saved, null);
            Assert.Null(copy.LoadUserSettings(saved));
            PhotomanRegionSettingsModel region = copy.RegionSettings.GetItem("Cut");
            // The region type, stored as the string "Line", loads back as the enum value.
            Assert.Equal(PhotomanRegionType.Line, region.Type);
            // Changed values come back as saved, and unchanged ones, such as the rotation of 30,
            // come back as the files wrote them.
            Assert.Equal(5, region.Repetitions);
            Assert.Equal(30, region.Rotation);
            Assert.Equal(-3, copy.PositionCoordinatesSettings.GetItem("Well 1").OffsetZ);
            Assert.Equal("Cut", copy.PositionCoordinatesSettings.GetItem("Well 1").Region);
        }
    }
}
