/*
 * Tests the illumination module on its software driver, through JSON commands and direct calls.
 * The constructor writes the driver, device, objective, preset, position-alignment and
 * user-settings files into a fresh folder, then builds, starts, connects and loads the device.
 * xUnit creates a new instance for each test and calls Dispose after it, so every test starts from
 * these files and stops the device thread when it finishes. Most expected values are sums of
 * numbers in the files: a preset plus the objective's offsets, and scanner offsets chosen by
 * branch.
 */
using System;
using System.IO;
using DeviceIlluminationModule.Devices;
using DeviceIlluminationModule.Drivers;
using MicroscopeInterfaces.Devices;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The illumination module on its software driver, built as the loader builds it.
    /// </summary>
    public sealed class IlluminationTests : IDisposable
    {
        private readonly IlluminationModuleDevice device;
        /// <summary>
        /// One folder serves as both the microscope folder and the user folder, and every file in
        /// it starts with the device name "Lightsheet".
        /// </summary>
        private readonly string dir = TestFolder.Create();

        public IlluminationTests()
        {
            // BranchCount 2 is why preset "Third", on branch 3, is refused later.
            File.WriteAllText(Path.Combine(dir, "Lightsheet_Driver.json"), "{\"DriverType\":\"SoftwareIlluminationModuleDriver\",\"BranchCount\":2,\"Delay\":0}");
            // Scanner1Offsets and Scanner2Offsets hold one value per branch. OffsetsBase gives all
            // four scanners for branch 2 only, which is where Right's Scanner3 offset of 30 comes
            // from.
            File.WriteAllText(Path.Combine(dir, "Lightsheet_Device.json"), @"{
                ""StageXYZDeviceName"": ""Stage"", ""ShowTranslationY"": true, ""SetMode"": ""BeforeStack"", ""SetLabel"": ""Sheet"",
                ""Scanner1Offsets"": [1.5, 2.5], ""Scanner2Offsets"": [-1, -2],
                ""OffsetsBase"": [{""Branch"": 2, ""Scanner1Offset"": 10, ""Scanner2Offset"": 20, ""Scanner3Offset"": 30, ""Scanner4Offset"": 40}] }");
            // These offsets are added to a preset when it is applied: TranslationX 1 and
            // TranslationZ 100 turn Left's 2 and 4 into 3 and 104.
            File.WriteAllText(Path.Combine(dir, "Lightsheet_Objective.json"), "{\"TranslationX\":1,\"RotationX\":0.5,\"TranslationZ\":100,\"RotationZ\":-1}");
            File.WriteAllText(Path.Combine(dir, "Lightsheet_IlluminationSettings.json"),
                "[{\"Name\":\"Left\",\"Branch\":1,\"TranslationX\":2,\"RotationX\":0.1,\"TranslationY\":3,\"TranslationZ\":4,\"RotationZ\":0.2}," +
                "{\"Name\":\"Right\",\"Branch\":2,\"TranslationX\":-2,\"RotationX\":0,\"TranslationY\":0,\"TranslationZ\":-4,\"RotationZ\":0}," +
                "{\"Name\":\"Third\",\"Branch\":3,\"TranslationX\":0,\"RotationX\":0,\"TranslationY\":0,\"TranslationZ\":0,\"RotationZ\":0}]");
            File.WriteAllText(Path.Combine(dir, "Lightsheet_PositionAlignmentSettings.json"), "[{\"Name\":\"Well 1\",\"TranslationZ\":7,\"Enable\":false}]");
            File.WriteAllText(Path.Combine(dir, "Lightsheet_DeviceSettings.json"), "{\"IlluminationSettings\":\"Right\"}");

            // The driver reads its own file from the same folder the device uses.
            device = new IlluminationModuleDevice("Lightsheet", dir, dir, new SoftwareIlluminationModuleDriver(dir, "Lightsheet_Driver.json"));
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
        public void IlluminationCommandsReadAndSetPresets()
        {
            // The user settings file chose "Right", with its branch's base offsets.
            Assert.Equal("Right", device.CurrentSettings);
            Assert.Equal(2, device.CurrentBranch);
            Assert.Equal(30, device.CurrentScanner3Offset);

            Assert.Equal(0.1, (double)Execute("{\"CommandName\":\"IlluminationGet\",\"Name\":\"Left\"}")["RotationX"]);

            Assert.True((bool)Execute("{\"CommandName\":\"IlluminationSet\",\"Name\":\"Left\",\"TranslationZ\":5,\"SetDevice\":true}")["Success"]);
            Assert.Equal("Left", device.CurrentSettings);
            Assert.Equal(1, device.CurrentBranch);
            // The objective's offsets are added to the preset.
            Assert.Equal(3, device.CurrentTranslationX);
            // The command's TranslationZ of 5 replaced Left's 4 before the preset was applied, so
            // Z is 5 + 100. CurrentTranslationZUser keeps the 5 without the objective.
            Assert.Equal(105, device.CurrentTranslationZ);
            Assert.Equal(5, device.CurrentTranslationZUser);
            // The objective has no TranslationY, so Left's 3 passes through unchanged.
            Assert.Equal(3, device.CurrentTranslationY);
            // Branch 1 has no base offsets: the per-branch lists apply.
            Assert.Equal(1.5, device.CurrentScanner1Offset);
            Assert.Equal(-1, device.CurrentScanner2Offset);
            // Scanner1 and Scanner2 take index 0 of their lists for branch 1. Scanner3 has no list
            // and stays 0.
            Assert.Equal(0, device.CurrentScanner3Offset);

            // CurrentIlluminationGet takes the objective's offsets off again.
            var current = Execute("{\"CommandName\":\"CurrentIlluminationGet\"}");
            Assert.Equal("Left", (string)current["Name"]);
            Assert.Equal(5, (double)current["TranslationZ"], 6);
            Assert.Equal(2, (double)current["TranslationX"], 6);

            // Without SetDevice only the preset changes.
            Assert.True((bool)Execute("{\"CommandName\":\"IlluminationSet\",\"Name\":\"Right\",\"TranslationY\":9}")["Success"]);
            // The change is stored in the preset list, while the device keeps Left applied.
            Assert.Equal(9, device.IlluminationSettings.GetItem("Right").TranslationY);
            Assert.Equal("Left", device.CurrentSettings);

            // A user settings file without a preset leaves the module as it is.
            File.WriteAllText(Path.Combine(dir, "Lightsheet_DeviceSettings.json"), "{\"IlluminationSettings\":null}");
            // A null preset name loads without error and applies nothing.
            Assert.Null(device.LoadUserSettings(dir));
            Assert.Equal("Left", device.CurrentSettings);

            Assert.Equal("Illumination setting 'None' does not exist.",
                (string)Execute("{\"CommandName\":\"IlluminationSet\",\"Name\":\"None\",\"SetDevice\":true}")["ErrorMessage"]);
            // Third names branch 3, which lies beyond BranchCount 2. The bounds in the message
            // come from that count.
            Assert.Equal("Branch must be larger or equal to 1 and smaller or equal to 2.",
                (string)Execute("{\"CommandName\":\"IlluminationSet\",\"Name\":\"Third\",\"SetDevice\":true}")["ErrorMessage"]);
            // After the refused branch, no preset counts as applied.
            Assert.Null(device.CurrentSettings);
        }

        [Fact]
        public void PositionAlignmentReplacesTheZOfAnEnabledPosition()
        {
            // The alignment entry from the file starts disabled.
            Assert.False((bool)Execute("{\"CommandName\":\"PositionAlignmentGet\",\"Name\":\"Well 1\"}")["Enable"]);
            Assert.Null(device.Set("Left", "Well 1").CommandError);
            Assert.Null(device.CurrentPosition);
            // With the entry disabled, Left's own Z of 4 plus the objective's 100 gives 104, and
            // no position is recorded.
            Assert.Equal(104, device.CurrentTranslationZ);

            Assert.True((bool)Execute("{\"CommandName\":\"PositionAlignmentSet\",\"Name\":\"Well 1\",\"TranslationZ\":-3,\"Enable\":true}")["Success"]);
            Assert.True(device.PositionAlignmentSettings.Modified);
            Assert.Null(device.Set("Left", "Well 1").CommandError);
            Assert.Equal("Well 1", device.CurrentPosition);
            // Once the entry is enabled, its Z of -3 replaces Left's 4: -3 + 100 = 97.
            Assert.Equal(97, device.CurrentTranslationZ);

            Assert.Null(device.SetOffset("Left", 2).CommandError);
            // SetOffset adds 2 to Left's own Z and leaves the alignment out: 4 + 100 + 2 = 106.
            Assert.Equal(106, device.CurrentTranslationZ);

            // An unknown position name makes the command report failure.
            Assert.False((bool)Execute("{\"CommandName\":\"PositionAlignmentGet\",\"Name\":\"Well 2\"}")["Success"]);
        }

        [Fact]
        public void BaseOffsetsAreReplacedWhole()
        {
            var offsets = Execute("{\"CommandName\":\"OffsetsBaseGet\"}")["OffsetsBase"];
            Assert.Single(offsets);
            // The file's single entry, for branch 2.
            Assert.Equal(2, (int)offsets[0]["Branch"]);

            var duplicate = Execute("{\"CommandName\":\"OffsetsBaseSet\",\"OffsetsBase\":[" +
                "{\"Branch\":1,\"Scanner1Offset\":1,\"Scanner2Offset\":2,\"Scanner3Offset\":3,\"Scanner4Offset\":4}," +
                "{\"Branch\":1,\"Scanner1Offset\":1,\"Scanner2Offset\":2,\"Scanner3Offset\":3,\"Scanner4Offset\":4}]}");
            // Two entries for one branch cause the whole list to be refused.
            Assert.Equal("Base offset for branch 1 defined more than once.", (string)duplicate["ErrorMessage"]);
            // The refused list left the stored one in place, so branch 2 is still the first entry.
            Assert.Equal(2, (int)Execute("{\"CommandName\":\"OffsetsBaseGet\"}")["OffsetsBase"][0]["Branch"]);

            Assert.True((bool)Execute("{\"CommandName\":\"OffsetsBaseSet\",\"OffsetsBase\":[" +
                "{\"Branch\":1,\"Scanner1Offset\":1,\"Scanner2Offset\":2,\"Scanner3Offset\":3,\"Scanner4Offset\":4}]}")["Success"]);
            Assert.Null(device.Set("Left").CommandError);
            // Left is on branch 1, which now has base offsets, so Scanner4 reads that entry's 4.
            Assert.Equal(4, device.CurrentScanner4Offset);
            Assert.Null(device.Set("Right").CommandError);
            // Branch 2 lost its base offsets.
            Assert.Equal(2.5, device.CurrentScanner1Offset);
            // Right falls back to the per-branch lists: index 1 of Scanner1Offsets gives 2.5, and
            // Scanner4, which has no list, gives 0.
            Assert.Equal(0, device.CurrentScanner4Offset);
        }

        [Fact]
        public void SettableDeviceSetsAndDescribesPresets()
        {
            ISettableDevice settable = device;
            Assert.Equal(SetMode.BeforeStack, settable.SetMode);
            Assert.Equal("Sheet", settable.SetLabel);
            // Presets are listed in file order, including Third, even though its branch can not be
            // applied.
            Assert.Equal(new[] { "Left", "Right", "Third" }, settable.Settings);

            Assert.Null(settable.Set("Left").CommandError);
            Assert.Equal("Left", device.CurrentSettings);
            // An unknown name comes back as an error string in CommandError.
            Assert.Equal("Settings 'Gone' does not exit.", settable.Set("Gone").CommandError);

            Assert.Null(settable.GetSettingsDescription("Left", out string description));
            // The description shows the preset's own values, without the objective's offsets that
            // are added when it is applied.
            Assert.Equal("transl. X: 2µm, rot. X: 0.1deg, transl. Y: 3µm, transl. Z: 4µm, rot. Z: 0.2deg", description);
            Assert.Equal("Illumination settings 'Gone' does not exit.", settable.GetSettingsDescription("Gone", out _));
        }
    }
}
