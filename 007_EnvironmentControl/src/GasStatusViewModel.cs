/*
 * Turns the latest CO2 and O2 readings, the CO2 and N2 flows and the lid state into display
 * strings. Each string starts as "N/A" and falls back to it whenever the input is null. The
 * setters are private, so only the Update methods change these values.
 */
using System;

namespace EnvironmentControl
{
    public class GasStatusViewModel : ViewModelBase
    {
        private string currentCO2 = "N/A";

        public string CurrentCO2
        {
            get { return currentCO2; }
            private set { SetProperty(nameof(CurrentCO2), ref currentCO2, value); }
        }

        private string currentO2 = "N/A";

        public string CurrentO2
        {
            get { return currentO2; }
            private set { SetProperty(nameof(CurrentO2), ref currentO2, value); }
        }

        private string flowCO2 = "N/A";

        public string FlowCO2
        {
            get { return flowCO2; }
            private set { SetProperty(nameof(FlowCO2), ref flowCO2, value); }
        }

        private string flowN2 = "N/A";

        public string FlowN2
        {
            get { return flowN2; }
            private set { SetProperty(nameof(FlowN2), ref flowN2, value); }
        }

        private string lidStatus = "N/A";

        public string LidStatus
        {
            get { return lidStatus; }
            private set { SetProperty(nameof(LidStatus), ref lidStatus, value); }
        }
        public void UpdateCO2Concentration(double? concentrationCO2)
        {
            if (concentrationCO2 != null)
            {
                // Rounds to two decimals and formats with F2. For example, 5.126 becomes "5.13 %".
                CurrentCO2 = Math.Round((double)concentrationCO2, 2).ToString("F2") + " %";
            }
            else
            {
                CurrentCO2 = "N/A";
            }
        }

        public void UpdateO2Concentration(double? concentrationO2)
        {
            if (concentrationO2 != null)
            {
                CurrentO2 = Math.Round((double)concentrationO2, 2).ToString("F2") + " %";
            }
            else
            {
                CurrentO2 = "N/A";
            }
        }

        public void UpdateCO2Flow(double? flowCO2, PIDController pidController)
        {
            if (flowCO2 != null)
            {
                // pidController is read only when a flow value is present. The raw flow is divided
                // by 10000 and scaled by FlowFull: 5000 with FlowFull 200 gives 5000 / 10000 * 200
                // = 100, shown as "100.00 ml/min".
                FlowCO2 = Math.Round((double)flowCO2 / 10000 * pidController.FlowFull, 2).ToString("F2") + " ml/min";
            }
            else
            {
                FlowCO2 = "N/A";
            }
        }

        public void UpdateN2Flow(double? flowN2, PIDController pidController)
        {
            if (flowN2 != null)
            {
                FlowN2 = Math.Round((double)flowN2 / 10000 * pidController.FlowFull, 2).ToString("F2") + " ml/min";
            }
            else
            {
                FlowN2 = "N/A";
            }
        }

        public void UpdateLidStatus(bool? lidStatus)
        {
            if (lidStatus != null)
            {
                // true is shown as "Closed" and false as "Opened". The driver sets true when the
                // device reports LID 1.
                LidStatus = (bool)lidStatus ? "Closed" : "Opened";
            }
            else
            {
                LidStatus = "N/A";
            }
        }
     }
}
