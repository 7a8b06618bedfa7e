/*
 * Runs EnvironmentControl against gas devices served by a StandIn process: two gas sensors and a
 * gas valve block, started on a folder of port paths and a chamber volume. Tests either build the
 * full MainWindowViewModel from the settings files under the test's base directory, with its ports
 * redirected into that folder, or drive one driver directly. StartDevices must run before any
 * driver or view model is made, because it creates the port folder the drivers are given. The
 * process and the view model are kept in fields so Dispose ends both. Waits go through
 * StandIn.RunUntil or SpinWait.SpinUntil, and a test fails when its condition is not met in time.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using EnvironmentControl;
using Xunit;

namespace Tests
{
    /// <summary>
    /// EnvironmentControl's MainWindowViewModel as App builds it from the shipped settings, with
    /// the port names pointed at the gas devices' stand-in.
    /// </summary>
    public sealed class EnvironmentTests : IDisposable
    {
        /// <summary>
        /// The process serving the sensors and the valve block; null until StartDevices runs.
        /// </summary>
        private StandIn devices;
        /// <summary>
        /// Folder of port paths; each device's port is a path inside it named after the device.
        /// </summary>
        private string ports;
        /// <summary>
        /// Set only by Create; tests that drive drivers directly leave it null.
        /// </summary>
        private MainWindowViewModel viewModel;

        public void Dispose()
        {
            // The view model is disposed before the devices it talks to; both may be null, since
            // some tests never call Create.
            viewModel?.Dispose();
            devices?.Dispose();
        }

        private static T Load<T>(string file) where T : class
        {
            // The settings files are read from Settings/Environment under the test's base
            // directory.
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings", "Environment");
            // A null return is success; any error text fails the test before the data is used.
            Assert.Null(EnvironmentControl.Json.TryLoadFromJsonFile(folder, file, out T data));
            return data;
        }

        /// <summary>
        /// Starts the gas devices' stand-in on a chamber of the volume (ml).
        /// </summary>
        private void StartDevices(double volume)
        {
            // A new folder for each test, so the port paths of different tests do not meet.
            ports = TestFolder.Create();
            // The volume goes as invariant text, so 0.5 would be passed as "0.5" and not "0,5"
            // whatever the machine's culture.
            devices = new StandIn("gasdevices/gasdevices.py", ports, volume.ToString(CultureInfo.InvariantCulture));
        }

        private MainWindowViewModel Create(double volume = 1000, string valveBlock = "GVB1", string co2Port = "SNC1")
        {
            StartDevices(volume);
            // Only the port and driver fields are changed below; everything else comes from the
            // settings file.
            var settings = Load<ApplicationSettings>("ApplicationSettings.json");
            settings.COMCO2 = Path.Combine(ports, co2Port);
            settings.COMO2 = Path.Combine(ports, "SNO1");
            // The driver name picks which valve block driver the view model builds, and the port
            // path carries the same name.
            settings.DriverGasValveBlock = valveBlock;
            settings.COMGasValveBlock = Path.Combine(ports, valveBlock);
            viewModel = new MainWindowViewModel(settings, Load<GasSettings>("GasSettings.json"),
                Load<PIDSettings>("PID_SettingsCO2.json"), Load<PIDSettings>("PID_SettingsO2.json"),
                Load<PIDEIntegrals>("PID_EIntegralsCO2.json"), Load<PIDEIntegrals>("PID_EIntegralsO2.json"));
            return viewModel;
        }

        private bool AllDataValid()
        {
            var gas = viewModel.GasSettingsViewModel;
            return gas.SensorCO2ValidData && gas.SensorO2ValidData && gas.GasValveBlockValidData;
        }

        /// <summary>
        /// Takes the number before the first space of a status text: "20.95 %" gives 20.95.
        /// </summary>
        private static double Value(string text)
        {
            return double.Parse(text.Split(' ')[0], CultureInfo.InvariantCulture);
        }

        [Fact]
        public void ReadingsReachTheStatus()
        {
            Create();
            // Nothing is asserted until all three devices have reported valid data.
            Assert.True(StandIn.RunUntil(AllDataValid, 15));
            // A condition that never holds makes RunUntil spend its whole limit of 1.2, so further
            // readings reach the status.
            StandIn.RunUntil(() => false, 1.2);
            var status = viewModel.GasStatusViewModel;
            Assert.Equal("0.04 %", status.CurrentCO2);
            Assert.Equal("20.95 %", status.CurrentO2);
            Assert.Equal("0.00 ml/min", status.FlowCO2);
            Assert.Equal("0.00 ml/min", status.FlowN2);
            Assert.Equal("Closed", status.LidStatus);
            // All data is valid, so Start is enabled.
            Assert.True(viewModel.GasSettingsViewModel.StartCommand.Enable);

            // The lid change reaches LidStatus only some time later, hence the wait.
            devices.Control("lid open");
            Assert.True(StandIn.RunUntil(() => status.LidStatus == "Opened", 5));
        }

        [Fact]
        public void PidControlDrivesTheValvesUntilStopped()
        {
            // A 100 ml chamber, so the CO2 reading rises within the wait further down.
            Create(volume: 100);
            Assert.True(StandIn.RunUntil(AllDataValid, 15));
            var gas = viewModel.GasSettingsViewModel;
            // The set point texts form the key of stored integrals: CO2 5.0 and O2 15.0 give
            // CO2_5.0_O2_15.0.
            gas.SetCO2 = "5.0";
            gas.SetO2 = "15.0";
            gas.ControlO2 = true;
            // A stored integral is resumed for the same set points.
            viewModel.PIDEIntegralsCO2.EIntegrals["CO2_5.0_O2_15.0"] = 12.5;

            // Start resumes the CO2 integral stored under that key and writes 0 under the same key
            // for O2, which had none.
            gas.StartCommand.Execute(null);
            Assert.True(gas.PIDRunning);
            Assert.Equal("12.5 %s", viewModel.PIDControllerCO2ViewModel.EIntegral);
            Assert.Equal(0, viewModel.PIDEIntegralsO2.EIntegrals["CO2_5.0_O2_15.0"]);
            Assert.Equal(12.5, viewModel.PIDEIntegralsCO2.EIntegrals["CO2_5.0_O2_15.0"]);
            // CO2 far below its set point opens the CO2 valve; O2 far above opens the N2 valve fully.
            Assert.True(StandIn.RunUntil(() => devices.Received("GVB1 < N2 10000"), 5));
            // E is the reading minus the set point: 0.04 - 5.0 gives -4.960.
            Assert.Equal("-4.960 %", viewModel.PIDControllerCO2ViewModel.E);
            // The valve command carries the relative flow in hundredths of a percent: 98.58 % is
            // sent as 9858, and 100 % as 10000.
            Assert.Equal("98.58 %", viewModel.PIDControllerCO2ViewModel.SetFlowRelative);
            Assert.True(devices.Received("GVB1 < CO2 9858"));

            // The chamber fills with CO2 and the readings follow.
            Assert.True(StandIn.RunUntil(() => viewModel.GasStatusViewModel.CurrentCO2 != "N/A" && Value(viewModel.GasStatusViewModel.CurrentCO2) > 1, 15));
            // The relative setting of 98.58 % is reported back as 98.58 ml/min.
            Assert.Equal("98.58 ml/min", viewModel.GasStatusViewModel.FlowCO2);

            // Stop sends zero flow for both gases.
            gas.StopCommand.Execute(null);
            Assert.False(gas.PIDRunning);
            Assert.True(StandIn.RunUntil(() => devices.Received("GVB1 < CO2 0") && devices.Received("GVB1 < N2 0"), 5));
            // FlowN2 shows the zero only after a later reading, hence the second wait.
            Assert.True(StandIn.RunUntil(() => viewModel.GasStatusViewModel.FlowN2 == "0.00 ml/min", 5));
        }

        [Fact]
        public void ManualFlowsAreClampedAndStopped()
        {
            Create();
            Assert.True(StandIn.RunUntil(AllDataValid, 15));
            // Flows are given in ml/min: 10 is sent as 1000, and 150 is above the top flow, so it
            // is clamped, sent as 10000 and shown as 100.00 ml/min.
            viewModel.StartCO2Flow(10);
            viewModel.StartN2Flow(150);
            Assert.True(StandIn.RunUntil(() => devices.Received("GVB1 < CO2 1000") && devices.Received("GVB1 < N2 10000"), 5));
            Assert.True(StandIn.RunUntil(() => viewModel.GasStatusViewModel.FlowCO2 == "10.00 ml/min", 5));
            Assert.Equal("100.00 ml/min", viewModel.GasStatusViewModel.FlowN2);

            viewModel.StopGasFlow();
            Assert.True(StandIn.RunUntil(() => viewModel.GasStatusViewModel.FlowCO2 == "0.00 ml/min" && viewModel.GasStatusViewModel.FlowN2 == "0.00 ml/min", 5));
        }

        [Fact]
        public void SecondValveBlockIsPolledAndSet()
        {
            // The name GVB1.2 picks the second valve block driver and its port.
            Create(valveBlock: "GVB1.2");
            Assert.True(StandIn.RunUntil(AllDataValid, 15));
            // This block is asked for PV, and the lid state is still reported as Closed.
            Assert.True(devices.Received("GVB1.2 < PV"));
            Assert.Equal("Closed", viewModel.GasStatusViewModel.LidStatus);

            viewModel.StartCO2Flow(5);
            Assert.True(StandIn.RunUntil(() => viewModel.GasStatusViewModel.FlowCO2 == "5.00 ml/min", 5));
            // This block takes the flow as text with one decimal, padded to four characters: 5
            // becomes FSC 05.0.
            Assert.True(devices.Received("GVB1.2 < FSC 05.0"));
        }

        [Fact]
        public void SecondValveBlockToleratesFiveMissedOrGarbledReplies()
        {
            StartDevices(1000);
            // The driver class is internal: MainWindowViewModel picks it by the settings' name.
            var driver = (IGasValveBlockDriver)Activator.CreateInstance(Type.GetType("EnvironmentControl.GasValveBlockDriverGVB1_2, EnvironmentControl"),
                Path.Combine(ports, "GVB1.2"));
            try
            {
                driver.BeginConnect();
                // SpinWait.SpinUntil limits are in milliseconds.
                Assert.True(SpinWait.SpinUntil(() => driver.LidStatus == true, 5000));

                // Replies cut short count as missed ones.
                devices.Control("garble 3");
                // Three garbled and two muted replies make five misses, and the driver must stay
                // connected through them.
                devices.Control("mute 2");
                driver.SetN2Flow(12.5);
                // The flow read back is in hundredths of ml/min: 12.5 gives 1250.
                Assert.True(SpinWait.SpinUntil(() => driver.FlowN2 == 1250, 15000));
                Assert.True(driver.Connected);
                Assert.True(devices.Received("GVB1.2 < FSO 12.5"));

                // Six misses, one more than the tolerated five, make the driver drop the
                // connection.
                devices.Control("mute 6");
                Assert.True(SpinWait.SpinUntil(() => !driver.Connected, 15000));
            }
            finally
            {
                driver.Dispose();
            }
        }

        [Fact]
        public void CalibrationZeroesTheCO2SensorOnlyBelowTwoPercent()
        {
            // A 50 ml chamber, so 100 ml/min of CO2 lifts the reading past 2 % within the 10000 ms
            // wait.
            StartDevices(50);
            var settings = Load<ApplicationSettings>("ApplicationSettings.json");
            // Request, factor and RegExCO2 come from the settings file.
            var sensor = new GasSensorDriverSNC1(2, settings.RequestCO2, settings.FactorCO2, settings.RegExCO2, Path.Combine(ports, "SNC1"));
            var valves = new GasValveBlockDriverGVB1(Path.Combine(ports, "GVB1"));
            try
            {
                Assert.Equal("Sensor not connected, calibration can not be executed.", sensor.Calibrate());
                sensor.BeginConnect();
                valves.BeginConnect();
                Assert.True(SpinWait.SpinUntil(() => sensor.ConcentrationCO2 == 0.04 && valves.Connected, 5000));

                // At the starting 0.04 % reading, calibration is accepted: null comes back, G
                // reaches the sensor and the reading drops to 0.
                Assert.Null(sensor.Calibrate());
                Assert.True(SpinWait.SpinUntil(() => devices.Received("SNC1 < G"), 2000));
                Assert.True(SpinWait.SpinUntil(() => sensor.ConcentrationCO2 == 0, 5000));

                valves.SetCO2Flow(100);
                Assert.True(SpinWait.SpinUntil(() => sensor.ConcentrationCO2 > 2, 10000));
                // With the reading above 2 %, calibration is refused with this text.
                Assert.Equal("Sensor reading more than 1%, calibration cancelled.", sensor.Calibrate());
            }
            finally
            {
                // Both drivers were made here, so they are disposed here; the class's Dispose ends
                // only the devices.
                sensor.Dispose();
                valves.Dispose();
            }
        }

        [Fact]
        public void AbsentSensorLeavesItsValuesInvalid()
        {
            // The CO2 port path names nothing the devices serve, so that sensor never answers.
            Create(co2Port: "missing");
            Assert.True(StandIn.RunUntil(() => viewModel.GasSettingsViewModel.SensorO2ValidData && viewModel.GasSettingsViewModel.GasValveBlockValidData, 15));
            // Waits the whole limit of 2, so the CO2 sensor has had time to answer if it could.
            StandIn.RunUntil(() => false, 2);
            Assert.False(viewModel.GasSettingsViewModel.SensorCO2ValidData);
            Assert.Equal("N/A", viewModel.GasStatusViewModel.CurrentCO2);
            // The shipped settings control CO2, so Start needs its sensor.
            Assert.False(viewModel.GasSettingsViewModel.StartCommand.Enable);
            // The error is read through GetErrors under the property name SensorCO2ValidData.
            Assert.Equal(new[] { "CO2 sensor is not connected." }, viewModel.GasSettingsViewModel.GetErrors("SensorCO2ValidData"));
        }
    }
}
