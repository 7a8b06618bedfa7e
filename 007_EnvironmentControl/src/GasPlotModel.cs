/*
 * Builds a fixed chart of CO2 and O2 against time. Two y axes and one x axis are registered under
 * string keys, and each line series finds its axes through matching YAxisKey and XAxisKey values.
 * The series are also exposed as properties so other code can fill their points.
 */
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace EnvironmentControl
{
    public class GasPlotModel : PlotModel
    {
        public GasPlotModel()
        {
            this.IsLegendVisible = false;

            // CO2 is drawn against the right axis and O2 against the left axis, and each range
            // starts slightly below zero.
            var yAxisCO2 = new LinearAxis
            {
                Position = AxisPosition.Right,
                Key = "CO2",
                Minimum = -0.25,
                Maximum = 10.25,
                MajorStep = 2.0,
                MinorStep = 0.5,
            };

            var yAxisO2 = new LinearAxis
            {
                Position = AxisPosition.Left,
                Key = "O2",
                Minimum = -0.652,
                Maximum = 25.625,
                MajorStep = 5.0,
                MinorStep = 1.0,
            };

            // The x axis spans -60 to 0, which matches point lists whose newest x value is 0.
            var xAxis = new LinearAxis
            {
                Position = AxisPosition.Bottom,
                Key = "Time",
                Minimum = -60.0,
                Maximum = 0.0,
                MajorStep = 10,
                MinorStep = 1,
            };
            
            // Clearing first leaves exactly these three axes in the model.
            this.Axes.Clear();

            this.Axes.Add(yAxisCO2);
            this.Axes.Add(yAxisO2);
            this.Axes.Add(xAxis);

            // CO2 is drawn in red and O2 in blue. The key strings must match the axis Key values
            // exactly, or the series has no axis to draw on.
            var lineSeriesCO2 = new LineSeries()
            {
                Color = OxyColor.FromRgb(255, 0, 0),
                YAxisKey = "CO2",
                XAxisKey="Time",
            };
            this.DataSeriesCO2 = lineSeriesCO2;
            this.Series.Add(lineSeriesCO2);

            var lineSeriesO2 = new LineSeries()
            {
                Color = OxyColor.FromRgb(0, 0, 255),
                YAxisKey = "O2",
                XAxisKey = "Time",
            };
            this.DataSeriesO2 = lineSeriesO2;
            this.Series.Add(lineSeriesO2);


        }

        public DataPointSeries DataSeriesCO2 { get; private set; }

        public DataPointSeries DataSeriesO2 { get; private set; }


    }
}
