/*
 * Wraps a PIDController and turns its values into display strings for data binding, with null
 * shown as "N/A". The constructor formats the gains, full flow, interval and integration delay
 * once, so those strings keep their construction-time values. It then calls UpdatePIDController
 * for the live values. The owner must call UpdatePIDController again after each controller step,
 * because that is where PropertyChanged is raised.
 */
using System;


namespace EnvironmentControl
{
    public class PIDControllerViewModel : ViewModelBase
    {
        PIDController pidController;
        public PIDControllerViewModel(PIDController pidController)
        {
            this.pidController = pidController;
            Kp = NumberToString(pidController.Kp);
            Ki = NumberToString(pidController.Ki);
            Kd = NumberToString(pidController.Kd);
            FullFlow = NumberToString(pidController.FlowFull, 2, "ml");
            Interval = NumberToString(pidController.Interval, "s");
            IntegDelay = NumberToString(pidController.IntegDelaySettings, "s");

            // Fills the live properties so bindings do not read null before the first external
            // update.
            UpdatePIDController();
        }

        // PIDController Data Properties
        public string CurrentValue { get; private set; }
        public string SetValue { get; private set; }
        public string ControlValue { get; private set; }
        public string Interval { get; private set; }
        public string IntegDelay { get; private set; }
        public string IntegDelayRemaining { get; private set; }
        public string Kp { get; private set; }
        public string E { get; private set; }
        public string P { get; private set; }
        public string Ki { get; private set; }
        public string EIntegral { get; private set; }
        public string I { get; private set; }
        public string Kd { get; private set; }
        public string EDerivative { get; private set; }
        public string D { get; private set; }
        public string FullFlow { get; private set; }
        public string SetFlowAbsolute { get; private set; }
        public string SetFlowRelative { get; private set; }

        /// <summary>
        /// Every assignment is paired with OnPropertyChanged using the property name as a literal
        /// string, so renaming a property requires updating its string too, or the bound view will
        /// stop refreshing.
        /// </summary>
        public void UpdatePIDController()
        {
            CurrentValue = NumberToString(pidController.CurrentValue, 3, "%");
            SetValue = NumberToString(pidController.SetValue, 3, "%");
            ControlValue = NumberToString(pidController.ControlValue, 2, "ml");
            OnPropertyChanged("CurrentValue");  // Indicate value change for automatically update binding value
            OnPropertyChanged("SetValue");
            OnPropertyChanged("ControlValue");

            IntegDelayRemaining = NumberToString(pidController.IntegDelayRemaining, "s");
            OnPropertyChanged("IntegDelayRemaining");

            E = NumberToString(pidController.E, 3, "%");
            P = NumberToString(pidController.P, 2);
            OnPropertyChanged("E");
            OnPropertyChanged("P");
            EIntegral = NumberToString(pidController.EIntegral, 1, "%s");
            I = NumberToString(pidController.I, 2);
            OnPropertyChanged("EIntegral");
            OnPropertyChanged("I");
            EDerivative = NumberToString(pidController.EDerivative, 4, "%s⁻¹");
            D = NumberToString(pidController.D, 2);
            OnPropertyChanged("EDerivative");
            OnPropertyChanged("D");

            SetFlowAbsolute = NumberToString(pidController.FlowAbsolute, 2, "ml");
            SetFlowRelative = NumberToString(pidController.FlowRelative, 2, "%");
            OnPropertyChanged("SetFlowAbsolute");
            OnPropertyChanged("SetFlowRelative");
        }

        /// <summary>
        /// Without a digit count, the default double formatting for the current culture is used,
        /// with no rounding or padding.
        /// </summary>
        private string NumberToString(double? value)
        {
            if (value == null)
                return "N/A";
            return value.ToString();
        }

        private string NumberToString(double? value, int digits)
        {
            if (value == null)
                return "N/A";
            // Rounds first, then formats with a fixed-point format that pads zeros, e.g. 12.3456
            // with digits 2 gives "12.35", and 5 with digits 3 gives "5.000".
            return Math.Round((double)value, digits).ToString("F" + digits);
        }

        private string NumberToString(double? value, string unit)
        {
            if (value == null)
                return "N/A";
            // The unit is added after a space, e.g. an interval of 0.5 with "s" gives "0.5 s". A
            // null value returns "N/A" with no unit.
            return NumberToString(value) + " " + unit;
        }

        private string NumberToString(double? value, int digits, string unit)
        {
            if (value == null)
                return "N/A";
            // Combines rounding with a unit, e.g. a current value of 21.05 with 3 digits and "%"
            // gives "21.050 %".
            return NumberToString(value, digits) + " " + unit;
        }
    }
}
