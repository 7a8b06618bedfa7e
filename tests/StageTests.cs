/*
 * Tests the XYZ stage device on its software driver, with position, Z-stack and limit settings
 * written by the constructor. Each test gets a fresh instance, and Dispose stops the device
 * thread. The driver is kept in a field, so tests can read its real position and can move or
 * disconnect it without going through the device, which the device's polling must then notice.
 * Moves are checked by the driver coordinates they produce, using numbers from the files: two
 * positions, a 5-plane stack of 2 µm steps, and StackDirection 1.
 */
using System;
using System.IO;
using System.Threading;
using DeviceStageXYZ.Devices;
using DeviceStageXYZ.Drivers;
using MicroscopeInterfaces.Devices;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The stage built as the loader builds it, on the software driver, with settings the test writes.
    /// </summary>
    public sealed class StageTests : IDisposable
    {
        /// <summary>
        /// Used to compare what the device reports with the driver's own position.
        /// </summary>
        private readonly SoftwareStageXYZDriver driver;
        private readonly StageXYZDevice stage;

        public StageTests()
        {
            string dir = TestFolder.Create();
            File.WriteAllText(Path.Combine(dir, "Stage_Driver.json"), "{\"DriverType\":\"SoftwareStageXYZDriver\",\"Delay\":20}");
            // Z is limited to 0 to 500, which is why a Z of 900 is refused later. X and Y are
            // limited to -1000 to 1000.
            File.WriteAllText(Path.Combine(dir, "Stage_Device.json"), @"{
                ""ImagingPositionX"": 100, ""ImagingPositionY"": 200, ""ImagingPositionZ"": 30, ""ImagingPositionMoveOrder"": ""ZXY"",
                ""LoadPositionX"": 0, ""LoadPositionY"": 0, ""LoadPositionZ"": 0, ""LoadPositionMoveOrder"": ""ZXY"",
                ""PositionXLimit"": [-1000, 1000], ""PositionYLimit"": [-1000, 1000], ""PositionZLimit"": [0, 500],
                ""StackDirection"": 1 }");
            File.WriteAllText(Path.Combine(dir, "Stage_PositionSettings.json"),
                "[{\"Name\":\"Well 1\",\"PositionX\":10,\"PositionY\":20,\"PositionZ\":100,\"SkipPosition\":false}," +
                "{\"Name\":\"Well 2\",\"PositionX\":300,\"PositionY\":20,\"PositionZ\":50,\"SkipPosition\":false}]");
            // Five planes of 2 µm around a position's Z put plane 1 at +4, plane 2 at +2 and plane
            // 5 at -4.
            File.WriteAllText(Path.Combine(dir, "Stage_ZStackSettings.json"), "[{\"Name\":\"Stack 1\",\"Step\":2,\"Planes\":5}]");

            driver = new SoftwareStageXYZDriver(dir, "Stage_Driver.json");
            stage = new StageXYZDevice("Stage", dir, dir, driver);
            stage.StartDeviceThread();
            Assert.Null(stage.Connect().CommandError);
            Assert.Null(stage.LoadUserSettings(dir));
        }

        public void Dispose()
        {
            stage.TerminateDeviceThread();
        }

        private JObject Execute(string command)
        {
            return TestFolder.Execute(stage, command);
        }

        private double[] DriverPosition()
        {
            // Reads the driver itself rather than the device's reported position.
            Assert.True(driver.GetPosition(out double x, out double y, out double z).IsSuccess);
            return new[] { x, y, z };
        }

        [Fact]
        public void JsonCommandsReadSetAndMove()
        {
            Assert.Equal(new[] { "Well 1", "Well 2" }, Execute("{\"CommandName\":\"PositionNamesGet\"}")["Names"].ToObject<string[]>());
            Assert.Equal(300, (double)Execute("{\"CommandName\":\"PositionGet\",\"Name\":\"Well 2\"}")["PositionX"]);

            // Only the given field changes: Y becomes -40, and X and Z keep their values.
            Assert.True((bool)Execute("{\"CommandName\":\"PositionSet\",\"Name\":\"Well 2\",\"PositionY\":-40}")["Success"]);
            Assert.Equal(-40, stage.PositionSettings.GetItem("Well 2").PositionY);
            var refused = Execute("{\"CommandName\":\"PositionSet\",\"Name\":\"Well 2\",\"PositionX\":5,\"PositionZ\":900}");
            Assert.False((bool)refused["Success"]);
            Assert.Equal("Position Z is out of range (0µm to 500µm).", (string)refused["ErrorMessage"]);
            // The refused command changes nothing, not even the valid X of 5.
            Assert.Equal(300, stage.PositionSettings.GetItem("Well 2").PositionX);

            Assert.True((bool)Execute("{\"CommandName\":\"Move\",\"Name\":\"Well 2\"}")["Success"]);
            // The move uses the updated Y of -40.
            Assert.Equal(new double[] { 300, -40, 50 }, DriverPosition());
            Assert.Equal("Well 2", stage.CurrentPosition);

            // Plane 1 of a 5-plane stack of 2 µm steps lies 4 µm above the centre with StackDirection 1.
            Assert.True((bool)Execute("{\"CommandName\":\"Move\",\"Name\":\"Well 1\",\"ZStackName\":\"Stack 1\",\"Plane\":1}")["Success"]);
            // X and Y are Well 1's, and Z is 100 + 4.
            Assert.Equal(new double[] { 10, 20, 104 }, DriverPosition());
            Assert.Equal(1, stage.CurrentPlane);

            var unknown = Execute("{\"CommandName\":\"Rotate\"}");
            Assert.False((bool)unknown["Success"]);
            // The error message names the unknown command.
            Assert.Contains("'Rotate'", (string)unknown["ErrorMessage"]);
        }

        [Fact]
        public void MovesCheckPlanesAndOffsets()
        {
            // Planes are numbered 1 to 5, so 6 is refused and the message gives the stack's size.
            Assert.Equal("Can not move to plane 6. Z-Stack 'Stack 1' contains only 5 planes.", stage.Move("Well 1", "Stack 1", 6).CommandError);
            // A Z-stack given without a plane is refused.
            Assert.Equal("Plane is not specified.", stage.Move("Well 1", "Stack 1").CommandError);
            Assert.Equal("Position setting 'Well 9' does not exit.", stage.Move("Well 9").CommandError);

            // The offset is subtracted; Z follows StackDirection.
            Assert.Null(stage.Move("Well 1", null, null, new System.Collections.Generic.List<double> { 1, 2, 3 }).CommandError);
            // 10 - 1, 20 - 2 and 100 - 3, with StackDirection 1.
            Assert.Equal(new double[] { 9, 18, 97 }, DriverPosition());

            Assert.Null(stage.MoveZ("Well 1", "Stack 1", 5).CommandError);
            // MoveZ counts from Well 1's Z of 100, without the earlier offset: plane 5 is 100 - 4
            // = 96.
            Assert.Equal(96, DriverPosition()[2]);
            Assert.Null(stage.BeginMoveZ("Well 1", "Stack 1", 2).CommandError);
            Assert.Null(stage.WaitReady().CommandError);
            // BeginMoveZ returns at once, and WaitReady waits for the move to end. Plane 2 is 100
            // + 2 = 102, and X and Y stay at the 9 and 18 of the offset move.
            Assert.Equal(new double[] { 9, 18, 102 }, DriverPosition());

            Assert.Null(stage.MoveImaging().CommandError);
            Assert.Equal(new double[] { 100, 200, 30 }, DriverPosition());
            // Moving to the imaging position clears the current position name.
            Assert.Null(stage.CurrentPosition);

            Assert.Equal("Well 2", stage.GetClosestPosition(290, 25, out double distance));
            // Well 2 at (300, 20) is 10 and 5 away from (290, 25), which gives sqrt(125). Well 1
            // is 280 away in X alone.
            Assert.Equal(Math.Sqrt(125), distance, 6);
        }

        [Fact]
        public void UpdateKeepsThePlaneOnlyWhileZStaysOnIt()
        {
            // The move to the stack's bottom runs in the background.
            Assert.Null(stage.BeginMoveBottom("Well 1", "Stack 1").CommandError);
            // A second command is refused while the first is still running.
            Assert.Equal("Device 'Stage' is busy.", stage.BeginMoveImaging().CommandError);
            Assert.Null(stage.WaitReady().CommandError);
            // The bottom of Stack 1 at Well 1 is plane 1's Z of 104.
            Assert.Equal(new double[] { 10, 20, 104 }, DriverPosition());

            // Polling keeps plane 1 while Z stays within 0.3 µm of it.
            driver.MoveZ(104.1);
            // First the polling must read the new Z; the sleep then leaves time for further polls
            // before the plane is checked.
            Assert.True(SpinWait.SpinUntil(() => stage.CurrentPositionZ == 104.1, 5000));
            Thread.Sleep(300);
            Assert.Equal(1, stage.CurrentPlane);

            // Z moved away: the stage is still at the position, no longer on the plane.
            driver.MoveZ(50);
            // Moving Z far from any plane clears the Z-stack and the plane but keeps Well 1.
            Assert.True(SpinWait.SpinUntil(() => stage.CurrentZStack == null, 5000));
            Assert.Null(stage.CurrentPlane);
            Assert.Equal("Well 1", stage.CurrentPosition);
        }

        [Fact]
        public void CommandStatesFollowTheCommand()
        {
            Assert.Equal(DeviceStatus.Ready, stage.DeviceState.Status);
            Assert.Null(stage.Move("Well 1").CommandError);
            Assert.Equal(CommandStatus.Success, stage.CommandState.Status);
            Assert.Equal("Move", stage.CommandState.CommandName);
            // Each command records its name, its status and a time.
            Assert.NotNull(stage.CommandState.Time);

            Assert.NotNull(stage.Move("Well 9").CommandError);
            Assert.Equal(CommandStatus.Error, stage.CommandState.Status);
            Assert.Equal("Position setting 'Well 9' does not exit.", stage.CommandState.ErrorMessage);
            // A failed command sets the command state to Error but leaves the device Ready.
            Assert.Equal(DeviceStatus.Ready, stage.DeviceState.Status);

            // While a command runs the device is busy and takes no other one.
            Assert.Null(stage.BeginMoveLoad().CommandError);
            Assert.Equal("Device 'Stage' is busy.", stage.BeginMoveImaging().CommandError);
            // The refusal above comes at once, but the Busy status can appear later, so the test
            // waits for it.
            Assert.True(SpinWait.SpinUntil(() => stage.DeviceState.Status == DeviceStatus.Busy, 1000));
            Assert.Equal(CommandStatus.Running, stage.CommandState.Status);
            Assert.Null(stage.WaitReady().CommandError);
            // After the move ends, the command state still names MoveLoad.
            Assert.Equal("MoveLoad", stage.CommandState.CommandName);

            Assert.Null(stage.Disconnect().CommandError);
            Assert.Equal(DeviceStatus.Disconnected, stage.DeviceState.Status);
            // The software stage moves while disconnected but can not read its position back.
            Assert.Equal("The stage device is not connected.", stage.Move("Well 1").CommandError);
            // With no position read back, X is null.
            Assert.Null(stage.CurrentPositionX);
            Assert.Equal("The stage device is not connected.", stage.Ping().CommandError);
        }

        [Fact]
        public void UpdateReportsTheDriverState()
        {
            // A driver that falls away while connected is seen by the idle polling.
            driver.Disconnect();
            // The SpinUntil result is not asserted; the asserts that follow check the state
            // reached.
            SpinWait.SpinUntil(() => stage.DeviceState.Status == DeviceStatus.Error, 5000);
            Assert.Equal("The stage device is not connected.", stage.DeviceState.ErrorMessage);
            Assert.Null(stage.CurrentPositionX);

            driver.Connect();
            SpinWait.SpinUntil(() => stage.DeviceState.Status == DeviceStatus.Ready, 5000);
            Assert.Equal(DeviceStatus.Ready, stage.DeviceState.Status);
            // No move has run in this instance, so the reconnected driver reports X as 0.
            Assert.Equal(0, stage.CurrentPositionX);
        }

        [Fact]
        public void TerminatedDeviceTakesNoCommand()
        {
            // Dispose terminates the thread once more after this test.
            stage.TerminateDeviceThread();
            Assert.Equal("Device 'Stage' is not running.", stage.Move("Well 1").CommandError);
            Assert.Equal("Device 'Stage' is not running.", stage.BeginMoveLoad().CommandError);
        }
    }
}
