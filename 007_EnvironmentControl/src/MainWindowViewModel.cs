/*
 * Ties the hardware to the window by building two sensor drivers, a valve block driver chosen by a
 * setting, two PID controllers and the child view models. A one-second timer keeps the drivers
 * connected, pushes readings to the status and plot views, and flags the lid state. A ten-second
 * timer, started only by Start, feeds concentrations to the running controllers, writes their
 * flows to the valve block and saves each integral under the current gas-settings key. Stop and
 * Dispose zero both flows.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace EnvironmentControl
{
    public class MainWindowViewModel : ViewModelBase, IDisposable
    {
        private GasSensorDriverSNC1 driverCO2Sensor;
        private GasSensorDriverSNO1 driverO2Sensor;
        private IGasValveBlockDriver driverGasValveBlock;

        private PIDController pidControllerCO2;
        private PIDController pidControllerO2;

        /// <summary>
        /// Key of the settings in force at the last Start; integrals are stored and reused under
        /// it.
        /// </summary>
        private string gasSettingsKey;

        private DispatcherTimer updateTimer;

        private DispatcherTimer pidTimer;
        /// <summary>
        /// Seconds between PID steps, shared by the PID timer and both controllers.
        /// </summary>
        private int pidInterval = 10;

        /// <summary>
        /// Cleared by the update timer and set again by the next PID tick.
        /// </summary>
        private bool pidLidStatus = false;

        public MainWindowViewModel(
            ApplicationSettings applicationSettings,
            GasSettings gasSettings,
            PIDSettings pidSettingsCO2,
            PIDSettings pidSettingsO2,
            PIDEIntegrals pidEIntegralsCO2,
            PIDEIntegrals pidEIntegralsO2)
        {
            this.GasSettings = gasSettings;
            this.PIDEIntegralsCO2 = pidEIntegralsCO2;
            this.PIDEIntegralsO2 = pidEIntegralsO2;

            // CO2 readings are averaged over 20 samples and O2 readings over 10.
            this.driverCO2Sensor = new GasSensorDriverSNC1(20, applicationSettings.RequestCO2, applicationSettings.FactorCO2, applicationSettings.RegExCO2, applicationSettings.COMCO2);
            this.driverO2Sensor = new GasSensorDriverSNO1(10, applicationSettings.RequestO2, applicationSettings.FactorO2, applicationSettings.RegExO2, applicationSettings.COMO2);

            // The setting names the valve block's driver.
            this.driverGasValveBlock = applicationSettings.DriverGasValveBlock == "GVB1.2" ? (IGasValveBlockDriver)new GasValveBlockDriverGVB1_2(applicationSettings.COMGasValveBlock) : new GasValveBlockDriverGVB1(applicationSettings.COMGasValveBlock);

            // The O2 controller is created first because the CO2 controller takes it as its third
            // argument.
            this.pidControllerO2 = new PIDController(pidSettingsO2, this.pidInterval, null);
            this.pidControllerCO2 = new PIDController(pidSettingsCO2, this.pidInterval, this.pidControllerO2);

            this.GasSettingsViewModel = new GasSettingsViewModel(this.Start, this.Stop, gasSettings);
            this.GasStatusViewModel = new GasStatusViewModel();
            this.GasPlotViewModel = new GasPlotViewModel();
            this.PIDControllerCO2ViewModel = new PIDControllerViewModel(this.pidControllerCO2);
            this.PIDControllerO2ViewModel = new PIDControllerViewModel(this.pidControllerO2); 

            // The update timer runs from construction onward, whether or not control has been
            // started.
            this.updateTimer = new DispatcherTimer(DispatcherPriority.Normal);
            this.updateTimer.Tick += this.UpdateTimer_Tick;
            this.updateTimer.Interval = new TimeSpan(0, 0, 0, 1);
            this.updateTimer.Start();
            
            // Not started here; Start runs one step at once and then starts this timer.
            this.pidTimer = new DispatcherTimer(DispatcherPriority.Normal);
            this.pidTimer.Tick += this.PIDTimer_Tick;
            this.pidTimer.Interval = new TimeSpan(0, 0, 0, this.pidInterval);

        }

        public GasSettings GasSettings { get; private set; }

        public PIDEIntegrals PIDEIntegralsCO2 { get; private set; }

        public PIDEIntegrals PIDEIntegralsO2 { get; private set; }

        public GasSettingsViewModel GasSettingsViewModel { get; private set; }

        public GasStatusViewModel GasStatusViewModel { get; private set; }

        public GasPlotViewModel GasPlotViewModel { get; private set; }

        public PIDControllerViewModel PIDControllerCO2ViewModel { get; private set; }

        public PIDControllerViewModel PIDControllerO2ViewModel { get; private set; }

        public void Start()
        {
            // With nothing to control, no key is generated and the timer stays off.
            if (!this.GasSettingsViewModel.ControlCO2 && !this.GasSettingsViewModel.ControlO2)
            {
                return;
            }

            this.gasSettingsKey = this.GasSettings.GenerateKey();

            if ( this.GasSettingsViewModel.ControlCO2)
            {
                var eIntegral = 0.0;
                // The first start with these settings seeds a zero integral, and later starts
                // resume from the saved integral.
                if (this.PIDEIntegralsCO2.EIntegrals.ContainsKey(this.gasSettingsKey))
                {
                    eIntegral = this.PIDEIntegralsCO2.EIntegrals[this.gasSettingsKey];
                }
                else
                {
                    this.PIDEIntegralsCO2.EIntegrals.Add(this.gasSettingsKey, eIntegral);
                }

                this.pidControllerCO2.Start(this.GasSettingsViewModel.GasSettings.SetCO2, eIntegral);
                this.PIDControllerCO2ViewModel.UpdatePIDController();
            }

            if (this.GasSettingsViewModel.ControlO2)
            {
                var eIntegral = 0.0;
                if (this.PIDEIntegralsO2.EIntegrals.ContainsKey(this.gasSettingsKey))
                {
                    eIntegral = this.PIDEIntegralsO2.EIntegrals[this.gasSettingsKey];
                }
                else
                {
                    this.PIDEIntegralsO2.EIntegrals.Add(this.gasSettingsKey, eIntegral);
                }

                this.pidControllerO2.Start(this.GasSettingsViewModel.GasSettings.SetO2, eIntegral);
                this.PIDControllerO2ViewModel.UpdatePIDController();
            }

            this.GasSettingsViewModel.PIDRunning = true;
            
            // Runs one step at once, rather than after the first ten-second interval.
            this.PIDTimer_Tick(null, null);

            this.pidTimer.Start();
        }

        public void Stop()
        {
            // The timer is stopped first so that no tick can write new flows after they have been
            // zeroed.
            this.pidTimer.Stop();
            this.StopGasFlow();
            this.pidControllerCO2.Stop();
            this.pidControllerO2.Stop();
            this.PIDControllerCO2ViewModel.UpdatePIDController();
            this.PIDControllerO2ViewModel.UpdatePIDController();
            this.GasSettingsViewModel.PIDRunning = false;
        }

        public void Dispose()
        {
            // Timers stop before the drivers are disposed, and both flows are zeroed while the
            // valve driver is still open.
            updateTimer.Stop();
            pidTimer.Stop();
            this.driverGasValveBlock.SetCO2Flow(0);
            this.driverGasValveBlock.SetN2Flow(0);
            driverCO2Sensor.Dispose();
            driverO2Sensor.Dispose();
            driverGasValveBlock.Dispose();
        }

        public void StartCO2Flow(double flow)
        {
            this.driverGasValveBlock.SetCO2Flow(flow);
        }

        public void StartN2Flow(double flow)
        {
            this.driverGasValveBlock.SetN2Flow(flow);
        }

        public void StopGasFlow()
        {
            this.driverGasValveBlock.SetCO2Flow(0);
            this.driverGasValveBlock.SetN2Flow(0);
        }

        public void CalibrateCO2Sensor()
        {
            var result = this.driverCO2Sensor.Calibrate();
            if (result != null)
            {
                MessageBox.Show(result, "Sensor calibration", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void PIDTimer_Tick(object sender, EventArgs e)
        {
            // pidLidStatus starts false and is cleared by any null or false lid reading seen by
            // the update timer. This tick then resets both controllers' integration delay and
            // marks the flag true, so the first tick also resets.
            if (!pidLidStatus)
            {
                this.pidControllerCO2.ResetIntegrationDelay();
                this.pidControllerO2.ResetIntegrationDelay();
            }
            pidLidStatus = true;


            if (pidControllerCO2.Running)
            {
                var concCO2 = driverCO2Sensor.ConcentrationCO2;
                // A lost reading stops both controllers and zeroes both flows, and the O2 step is
                // skipped for this tick.
                if (concCO2 == null)
                {
                    this.Stop();
                    return;
                }
                this.pidControllerCO2.ValueMeasured((double)concCO2);
                // Saving on every step keeps the stored integral current for the next Start with
                // the same key.
                this.PIDEIntegralsCO2.EIntegrals[this.gasSettingsKey] = (double)this.pidControllerCO2.EIntegral;
                this.driverGasValveBlock.SetCO2Flow((double)this.pidControllerCO2.FlowRelative);
                this.PIDControllerCO2ViewModel.UpdatePIDController();
            }

            if (pidControllerO2.Running)
            {
                var concO2 = driverO2Sensor.ConcentrationO2;
                if (concO2 == null)
                {
                    this.Stop();
                    return;
                }
                this.pidControllerO2.ValueMeasured((double)concO2);
                this.PIDEIntegralsO2.EIntegrals[this.gasSettingsKey] = (double)this.pidControllerO2.EIntegral;
                this.driverGasValveBlock.SetN2Flow((double)this.pidControllerO2.FlowRelative);
                this.PIDControllerO2ViewModel.UpdatePIDController();
            }


        }

        private void UpdateTimer_Tick(object sender, EventArgs e)
        {
            var concCO2 = this.driverCO2Sensor.ConcentrationCO2;
            var concO2 = this.driverO2Sensor.ConcentrationO2;
            double? flowCO2 = this.driverGasValveBlock.FlowCO2 == null ? null : (double?)this.driverGasValveBlock.FlowCO2;
            double? flowN2 = this.driverGasValveBlock.FlowN2 == null ? null : (double?)this.driverGasValveBlock.FlowN2;
            var lidStatus = this.driverGasValveBlock.LidStatus;


            // A lid reading that is unknown or false is flagged for the next PID tick.
            if(lidStatus == null || lidStatus == false)
            {
                pidLidStatus = false;
                
            }

            bool dataCO2 = concCO2 != null;
            bool dataO2 = concO2 != null;
            // Valve data counts as valid only when both flows and the lid state are known.
            bool dataGasValveBlock = flowCO2 != null && flowN2 != null && lidStatus !=null;

            // Each tick retries any driver that is not connected.
            if (!this.driverCO2Sensor.Connected)
            {
                this.driverCO2Sensor.BeginConnect();
            }
            if (!this.driverO2Sensor.Connected)
            {
                this.driverO2Sensor.BeginConnect();
            }
            if (!this.driverGasValveBlock.Connected)
            {
                this.driverGasValveBlock.BeginConnect();
            }

            // The valid-data flags are assigned only when they change.
            if (this.GasSettingsViewModel.SensorCO2ValidData != dataCO2)
            {
                this.GasSettingsViewModel.SensorCO2ValidData = dataCO2;
            }
            if (this.GasSettingsViewModel.SensorO2ValidData != dataO2)
            {
                this.GasSettingsViewModel.SensorO2ValidData = dataO2;
            }
            if (this.GasSettingsViewModel.GasValveBlockValidData != dataGasValveBlock)
            {
                this.GasSettingsViewModel.GasValveBlockValidData = dataGasValveBlock;
            }

            this.GasStatusViewModel.UpdateCO2Concentration(driverCO2Sensor.ConcentrationCO2);
            this.GasStatusViewModel.UpdateO2Concentration(driverO2Sensor.ConcentrationO2);
            this.GasStatusViewModel.UpdateCO2Flow(this.driverGasValveBlock.FlowCO2 == null ? null : (double?)this.driverGasValveBlock.FlowCO2, this.pidControllerCO2);
            this.GasStatusViewModel.UpdateN2Flow(this.driverGasValveBlock.FlowN2 == null ? null : (double?)this.driverGasValveBlock.FlowN2, this.pidControllerO2); 
            this.GasStatusViewModel.UpdateLidStatus(this.driverGasValveBlock.LidStatus);

            // Adds one point per second, including null values.
            this.GasPlotViewModel.AddGasConcentration(driverCO2Sensor.ConcentrationCO2, driverO2Sensor.ConcentrationO2);

        }

    }

}
