/*
 * Tests FilterWheelDevice moving by name and by position, through presets and saved user settings.
 * This runs on SoftwareFilterWheelDriver, and on the MAC6000 and serial drivers served by StandIn
 * processes. The constructor writes driver, device, filter preset and user settings files into a
 * new folder, then builds the driver and device, starts the device thread, connects and loads the
 * user settings, which moves the wheel to RFP. Tests send command JSON through TestFolder.Execute
 * or call the device directly. They read the driver's own position to check that the wheel moved.
 * Every device here starts its thread before Connect and ends it with TerminateDeviceThread.
 */
using System;
using System.IO;
using DeviceFilterWheel.Devices;
using DeviceFilterWheel.Drivers;
using DeviceFilterWheel.Mvvm;
using MicroscopeCommon.Mvvm;
using MicroscopeInterfaces.Devices;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A filter wheel on its software driver, built as the loader builds it.
    /// </summary>
    public sealed class FilterWheelTests : IDisposable
    {
        /// <summary>
        /// Holds all the settings files; both folder arguments of the device point here.
        /// </summary>
        private readonly string dir = TestFolder.Create();
        private readonly SoftwareFilterWheelDriver driver;
        private readonly FilterWheelDevice wheel;

        public FilterWheelTests()
        {
            // Six positions and no delay; a move to 5 makes the driver report a command error, and
            // a move to 6 a device error.
            File.WriteAllText(Path.Combine(dir, "EMFW1_Driver.json"),
                "{\"DriverType\":\"SoftwareFilterWheelDriver\",\"FilterCount\":6,\"Delay\":0,\"CommandErrorPosition\":5,\"DeviceErrorPosition\":6}");
            File.WriteAllText(Path.Combine(dir, "EMFW1_Device.json"), "{\"SetMode\":\"BeforeStack\",\"SetLabel\":\"Emission\"}");
            // Broken and Jammed sit on those error positions; GFP and RFP sit on 2 and 3.
            File.WriteAllText(Path.Combine(dir, "EMFW1_FilterSettings.json"),
                "[{\"Name\":\"GFP\",\"Position\":2},{\"Name\":\"RFP\",\"Position\":3},{\"Name\":\"Broken\",\"Position\":5},{\"Name\":\"Jammed\",\"Position\":6}]");
            // The user settings select RFP, so loading them moves the wheel to position 3.
            File.WriteAllText(Path.Combine(dir, "EMFW1_DeviceSettings.json"), "{\"FilterSettings\":\"RFP\"}");

            driver = new SoftwareFilterWheelDriver(dir, "EMFW1_Driver.json");
            wheel = new FilterWheelDevice("EMFW1", dir, dir, driver);
            wheel.StartDeviceThread();
            Assert.Null(wheel.Connect().CommandError);
            Assert.Null(wheel.LoadUserSettings(dir));
        }

        public void Dispose()
        {
            wheel.TerminateDeviceThread();
        }

        private JObject Execute(string command)
        {
            return TestFolder.Execute(wheel, command);
        }

        private int DriverPosition()
        {
            // Asks the driver itself, so the check sees where the wheel is independently of the
            // device's CurrentPosition.
            Assert.True(driver.GetPosition(out int position).IsSuccess);
            return position;
        }

        [Fact]
        public void MovesByFilterNameAndByPosition()
        {
            // The user settings file moved the wheel to its filter.
            Assert.Equal(3, DriverPosition());
            Assert.Equal("RFP", wheel.CurrentFilter);

            // Move takes a preset name and goes to its position: GFP is 2.
            Assert.True((bool)Execute("{\"CommandName\":\"Move\",\"FilterName\":\"GFP\"}")["Success"]);
            Assert.Equal(2, DriverPosition());
            Assert.Equal(2, wheel.CurrentPosition);
            Assert.Equal("GFP", wheel.CurrentFilter);

            // MoveTo takes a bare position; 4 has no preset, so CurrentFilter becomes null.
            Assert.True((bool)Execute("{\"CommandName\":\"MoveTo\",\"Position\":4}")["Success"]);
            Assert.Equal(4, DriverPosition());
            Assert.Null(wheel.CurrentFilter);

            var unknown = Execute("{\"CommandName\":\"Move\",\"FilterName\":\"DAPI\"}");
            Assert.Equal("Filter settings 'DAPI' does not exit.", (string)unknown["ErrorMessage"]);
            // Positions run from 1 to FilterCount; 7 is refused and CurrentPosition is left null.
            Assert.Equal("Filter position must be larger or equal to 1 and smaller or equal to 6.",
                (string)Execute("{\"CommandName\":\"MoveTo\",\"Position\":7}")["ErrorMessage"]);
            Assert.Null(wheel.CurrentPosition);
        }

        [Fact]
        public void SettableDeviceSetsPresetsAndReportsDriverErrors()
        {
            ISettableDevice settable = wheel;
            // Preset names come back in file order.
            Assert.Equal(new[] { "GFP", "RFP", "Broken", "Jammed" }, settable.Settings);
            Assert.Null(settable.Set("GFP").CommandError);
            Assert.Equal(2, DriverPosition());
            Assert.Null(settable.GetSettingsDescription("GFP", out string description));
            // The description is the preset's position as text.
            Assert.Equal("pos: 2", description);

            // Position 5 gives the driver's command error: the move fails and CurrentFilter is
            // cleared, but the device stays Ready.
            Assert.Equal("Software simulated command error ocurred.", settable.Set("Broken").CommandError);
            Assert.Null(wheel.CurrentFilter);
            Assert.Equal(DeviceStatus.Ready, wheel.DeviceState.Status);

            // A device error puts the device in Error, with the driver's text.
            Assert.NotNull(settable.Set("Jammed").CommandError);
            Assert.Equal(DeviceStatus.Error, wheel.DeviceState.Status);
            Assert.Equal("Software simulated device error ocurred.", wheel.DeviceState.ErrorMessage);
        }

        [Fact]
        public void PresetsAreSavedAndLoadedBack()
        {
            // A preset is changed in memory before saving, so the saved file differs from the one
            // written by the constructor.
            wheel.FilterSettings.GetItem("GFP").Position = 1;
            string saved = TestFolder.Create();
            Assert.Null(wheel.SaveUserSettings(saved));
            // The saved user settings are replaced so the copy moves to GFP on load.
            File.WriteAllText(Path.Combine(saved, "EMFW1_DeviceSettings.json"), "{\"FilterSettings\":\"GFP\"}");

            // The copy lands on position 1, the changed GFP, so the edited preset went through the
            // save.
            var copy = new FilterWheelDevice("EMFW1", dir, saved, new SoftwareFilterWheelDriver(dir, "EMFW1_Driver.json"));
            copy.StartDeviceThread();
            try
            {
                Assert.Null(copy.Connect().CommandError);
                Assert.Null(copy.LoadUserSettings(saved));
                Assert.Equal(1, copy.CurrentPosition);
                Assert.Equal("GFP", copy.CurrentFilter);

                File.WriteAllText(Path.Combine(saved, "EMFW1_DeviceSettings.json"), "{\"FilterSettings\":\"CFP\"}");
                // An unknown preset in the user settings makes LoadUserSettings return text that
                // wraps the move error.
                Assert.Equal("Could not set filter wheel to settings 'CFP'. Filter settings 'CFP' does not exit.", copy.LoadUserSettings(saved));
            }
            finally
            {
                copy.TerminateDeviceThread();
            }
        }

        /// <summary>
        /// A filter wheel device on the driver, moved by filter name as the scheduler and the panel
        /// move it; returns the error of a move to position 7, which the wheels do not have.
        /// </summary>
        private string MoveByName(IFilterWheelDriver driver)
        {
            var device = new FilterWheelDevice("EMFW1", dir, dir, driver);
            device.StartDeviceThread();
            try
            {
                Assert.Null(device.Connect().CommandError);
                // Right after Connect the wheel reports position 1.
                Assert.Equal(1, device.CurrentPosition);
                // Loading moves to RFP at 3 before Move goes to GFP at 2; the driver tests below
                // expect both positions in that order.
                Assert.Null(device.LoadUserSettings(dir));
                Assert.Null(device.Move("GFP").CommandError);
                Assert.Equal("GFP", device.CurrentFilter);
                // The refused move to 7 comes back as error text while the device stays Ready.
                string refused = device.MoveTo(7).CommandError;
                Assert.Equal(DeviceStatus.Ready, device.DeviceState.Status);
                return refused;
            }
            finally
            {
                // Disconnect comes before TerminateDeviceThread.
                device.Disconnect();
                device.TerminateDeviceThread();
            }
        }

        [Fact]
        public void MAC6000DriverTurnsTheControllersWheel()
        {
            File.WriteAllText(Path.Combine(dir, "MAC_Driver.json"), "{\"DriverType\":\"MAC6000FilterWheelDriver\",\"IPAddress\":\"127.0.0.1\",\"FilterWheel\":1}");
            // The driver logs in with its own password.
            using (var controller = new StandIn("mac6000/mac6000.py", "YOUR_PASSWORD"))
            {
                // The move to 7 gets the controller's error response, not the range text of the
                // software driver.
                Assert.Equal("Can not move filter wheel. Received error response form filter wheel controller.", MoveByName(new MAC6000FilterWheelDriver(dir, "MAC_Driver.json")));
                // Position 3 from the user settings, then 2 for GFP.
                Assert.True(controller.Received("position M 3"));
                Assert.True(controller.Received("position M 2"));
            }
        }

        [Fact]
        public void SerialDriverTurnsTheWheelItsFileDescribes()
        {
            string driverFile = Path.Combine(dir, "Serial_Driver.json");
            string settings = "{\"DriverType\":\"SerialFilterWheelDriver\",\"VIDs\":[\"1234\"],\"PIDs\":[\"5678\"],\"SNs\":[\"FW\"]," +
                "\"COM\":\"" + Path.Combine(dir, "ttyWheel") + "\",\"BaudRate\":9600,\"ReadTimeout\":1000,\"MoveCommandPrefix\":\"MOVE \"," +
                "\"MoveCommandSuffix\":\"\\r\",\"MoveCommandResponse\":\"OK\\r\\n\",\"GetPositionCommand\":\"POS?\\r\",\"Echo\":true}";
            File.WriteAllText(driverFile, settings);
            // The StandIn process reads the same driver file, so both sides use the same commands.
            using (var wheel = new StandIn("serialfilterwheel/serialfilterwheel.py", driverFile))
            {
                Assert.Equal("Received an error response from filter wheel.", MoveByName(new SerialFilterWheelDriver(dir, "Serial_Driver.json")));
                Assert.True(wheel.Received("position 3"));
                Assert.True(wheel.Received("position 2"));

                // A position query the wheel does not know goes unanswered until the read times out.
                File.WriteAllText(Path.Combine(dir, "Silent_Driver.json"), settings.Replace("POS?", "WHERE?").Replace("\"Echo\":true", "\"Echo\":false"));
                var silent = new SerialFilterWheelDriver(dir, "Silent_Driver.json");
                Assert.Null(silent.Connect().CommandError);
                // A read that times out is reported as a DeviceError, and the position is set to
                // -1.
                Assert.Equal("Device communication error.", silent.GetPosition(out int position).DeviceError);
                Assert.Equal(-1, position);
                silent.Disconnect();
            }
        }

        [Fact]
        public void PresetEditorAcceptsOnlyWholeNumbers()
        {
            var collection = new DeviceSettingsCollection<FilterSettingsModel>("Filter");
            collection.LoadItemsFromJsonFile(Path.Combine(dir, "EMFW1_FilterSettings.json"));
            // The editor works on the preset file written by the constructor.
            var editor = new FilterSettingsViewModel(collection.GetItem("GFP"), collection);

            // 2.5 is not a whole number, and the save command stays disabled while the error
            // stands.
            editor.Position = "2.5";
            Assert.Equal(new[] { "Value must be numeric." }, editor.GetErrors("Position"));
            Assert.False(editor.SaveCommand.Enable);
            editor.Position = "";
            Assert.Equal(new[] { "Required value." }, editor.GetErrors("Position"));

            editor.Position = "4";
            Assert.Empty(editor.GetErrors("Position"));
            // Save writes the edited text back into the model as the integer 4.
            editor.Save();
            Assert.Equal(4, collection.GetItem("GFP").Position);
        }
    }
}
