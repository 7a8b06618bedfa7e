/*
 * Keeps one measurement queue per gas and, on each AddGasConcentration call, hands both queues to
 * the CO2 and O2 series of the GasPlotModel, then redraws the plot.
 */
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace EnvironmentControl
{
    public class GasPlotViewModel
    {
        public GasPlotModel GasPlotModel { get; private set; } = new GasPlotModel();

        private DataQueue mesurementsO2;

        private DataQueue mesurementsCO2;

        public GasPlotViewModel()
        {
            mesurementsCO2 = new DataQueue(60 * 60);
            mesurementsO2 = new DataQueue(60 * 60);
        }

        public void AddGasConcentration(double? concentrationCO2, double? concentrationO2)
        {
            if (concentrationCO2 != null)
            {
                mesurementsCO2.Add((double)concentrationCO2);
            } else
            {
                // A missing reading is stored as NaN rather than skipped, so every call adds
                // exactly one entry to each queue and the two queues stay in step.
                mesurementsCO2.Add(double.NaN);
            }
            if (concentrationO2 != null)
            {
                mesurementsO2.Add((double)concentrationO2);
            }
            else
            {
                mesurementsO2.Add(double.NaN);
            }


            GasPlotModel.DataSeriesCO2.ItemsSource =  mesurementsCO2.GetDataPoints(1);
            GasPlotModel.DataSeriesO2.ItemsSource = mesurementsO2.GetDataPoints(1);

            // Passing true makes OxyPlot re-read the ItemsSource data before redrawing, so the
            // points added above are picked up.
            GasPlotModel.InvalidatePlot(true);

        }
    }
}
