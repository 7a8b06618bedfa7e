/*
 * Presents a GasSettings object for editing in the UI. The set points are kept as text and copied
 * back to GasSettings only once they validate, while the control switches are copied back at once.
 * Each property is registered with ViewModelBase together with a validation method and the command
 * it is linked to. The sensor, valve-block and PID flags are set from outside and feed the
 * connection and running checks.
 */
using System;
using System.Collections.Generic;

namespace EnvironmentControl
{
    public class GasSettingsViewModel : ViewModelBase
    {
        /// <summary>
        /// The text fields and switches are seeded straight into their backing fields rather than
        /// through the setters, so GasSettings is not written back during construction.
        /// </summary>
        public GasSettingsViewModel(Action start, Action stop, GasSettings gasSettings)
        {
            GasSettings = gasSettings;

            controlCO2 = gasSettings.ControlCO2;
            controlO2 = gasSettings.ControlO2;

            setCO2 = gasSettings.SetCO2.ToString("F1");
            setO2 = gasSettings.SetO2.ToString("F1");

            StartCommand = new ViewModelCommand(start);
            StopCommand = new ViewModelCommand(stop);

            // These names are linked to both control switches because the connection checks read
            // controlCO2 and controlO2. Changing a switch therefore changes their result.
            List<string> connectedRequiredProperties = new List<string>() { "SensorCO2ValidData", "SensorO2ValidData", "GasValveBlockValidData"};
            RegisterProperty("SetCO2", ValidateSetCO2, new List<ViewModelCommand>() { StartCommand });
            RegisterProperty("SetO2", ValidateSetO2, new List<ViewModelCommand>() { StartCommand });
            RegisterProperty("ControlCO2", ValidateControlGas, new List<ViewModelCommand>() { StartCommand }, connectedRequiredProperties);
            RegisterProperty("ControlO2", ValidateControlGas, new List<ViewModelCommand>() { StartCommand }, connectedRequiredProperties);
            RegisterProperty("SensorCO2ValidData", ValidateSensorCO2Connected, new List<ViewModelCommand>() { StartCommand });
            RegisterProperty("SensorO2ValidData", ValidateSensorO2Connected, new List<ViewModelCommand>() { StartCommand });
            RegisterProperty("GasValveBlockValidData", ValidateGasValveBlockConnected, new List<ViewModelCommand>() { StartCommand });

            // PIDRunning passes only while running and is linked to StopCommand. PIDNotRunning
            // mirrors it and is linked to StartCommand.
            RegisterProperty("PIDRunning", ValidatePIDRunning, new List<ViewModelCommand>() { StopCommand });
            RegisterProperty("PIDNotRunning", ValidatePIDNotRunning, new List<ViewModelCommand>() { StartCommand });

            // These are set through the setters after registration. PIDRunning = false also sets
            // PIDNotRunning to true through its setter.
            PIDRunning = false;
            SensorCO2ValidData = false;
            SensorO2ValidData = false;
            GasValveBlockValidData = false;
        }

        public GasSettings GasSettings { get; private set; }

        public ViewModelCommand StartCommand { get; }

        public ViewModelCommand StopCommand { get; }


        #region Set CO2 and O2 concentration

        private string setCO2;
        public string SetCO2
        {
            get { return setCO2; }
            set
            {
                // The raw text goes to SetProperty whether or not it is valid. GasSettings.SetCO2
                // changes only when ValidateSetCO2 returns null, so "9" (above 8) or "5.25" (too
                // precise) leaves the previous set point in place.
                SetProperty(nameof(SetCO2), ref setCO2, value);

                if (ValidateSetCO2() == null)
                {
                    // double.Parse uses the same current culture as the double.TryParse in
                    // NumericValue.Validate, so it cannot fail once validation has passed.
                    GasSettings.SetCO2 = double.Parse(setCO2);
                }
            }
        }

        private string setO2;
        public string SetO2
        {
            get { return setO2; }
            set
            {
                SetProperty(nameof(SetO2), ref setO2, value);

                if (ValidateSetO2() == null)
                {
                    GasSettings.SetO2 = double.Parse(setO2);
                }
            }
        }
        #endregion

        #region Control switches for CO2 and O2
        bool controlCO2;
        public bool ControlCO2
        {
            get { return controlCO2; }
            set
            {
                SetProperty(nameof(ControlCO2), ref controlCO2, value);
                // ValidateControlGas never reports an error, so the switch value is copied to
                // GasSettings immediately, unlike the set points.
                GasSettings.ControlCO2 = controlCO2;
            }
        }

        bool controlO2;
        public bool ControlO2
        {
            get { return controlO2; }
            set
            {
                SetProperty(nameof(ControlO2), ref controlO2, value);
                GasSettings.ControlO2 = controlO2;
            }
        }

        bool sensorCO2ValidData;
        public bool SensorCO2ValidData
        {
            get { return sensorCO2ValidData; }
            set
            {
                SetProperty(nameof(SensorCO2ValidData), ref sensorCO2ValidData, value);
            }
        }

        bool sensorO2ValidData;
        public bool SensorO2ValidData
        {
            get { return sensorO2ValidData; }
            set
            {
                SetProperty(nameof(SensorO2ValidData), ref sensorO2ValidData, value);
            }
        }

        bool gasValveBlockValidData;
        public bool GasValveBlockValidData
        {
            get { return gasValveBlockValidData; }
            set
            {
                SetProperty(nameof(GasValveBlockValidData), ref gasValveBlockValidData, value);
            }
        }
        #endregion

        #region PID corrector

        bool pidRunning;
        public bool PIDRunning
        {
            get { return pidRunning; }
            set
            {
                SetProperty(nameof(PIDRunning), ref pidRunning, value);
                PIDNotRunning = !value;
            }
        }

        bool pidNotRunning;
        public bool PIDNotRunning
        {
            get { return pidNotRunning; }
            set
            {
                SetProperty(nameof(PIDNotRunning), ref pidNotRunning, value);
            }
        }
        #endregion

        #region Validation functions

        private string ValidateSetCO2()
        {
            // Accepts 2 to 8 % with at most one decimal. For example, "4.5" passes, "4.55" fails
            // the precision check and "1.5" fails the range check.
            return NumericValue.Validate(SetCO2, "%", 1, 2, 8);
        }

        private string ValidateSetO2()
        {
            // Same check for O2, with a range of 5 to 15 %.
            return NumericValue.Validate(SetO2, "%", 1, 5, 15);
        }


        /// <summary>
        /// Always returns null, so the control switches themselves never report an error.
        /// </summary>
        private string ValidateControlGas()
        {
            return null;
        }

        private string ValidateSensorCO2Connected()
        {
            // Fails only when CO2 control is on and the sensor has no valid data. With CO2 control
            // off, a missing sensor is not reported.
            if (!sensorCO2ValidData && controlCO2)
            {
                return "CO2 sensor is not connected.";
            }
            return null;
        }

        private string ValidateSensorO2Connected()
        {
            if (!sensorO2ValidData && controlO2)
            {
                return "O2 sensor is not connected.";
            }
            return null;
        }

        private string ValidateGasValveBlockConnected()
        {
            // Unlike the sensor checks, this does not depend on either control switch. It fails
            // whenever the valve block has no valid data.
            if (!gasValveBlockValidData)
            {
                return "Gas valve block is not connected.";
            }
            return null;
        }

        private string ValidatePIDRunning()
        {
            // Reports an error while stopped, so the check linked to StopCommand passes only while
            // the PID runs.
            if (PIDRunning)
            {
                return null;
            }
            return "Not running";
        }

        private string ValidatePIDNotRunning()
        {
            if (PIDNotRunning)
            {
                return null;
            }
            return "Running";
        }
        #endregion
    }
}
