/*
 * Keeps a fixed-size, lock-protected window of the most recent samples and turns it into OxyPlot
 * points whose x values run up to zero, with the newest sample at x = 0.
 */
using OxyPlot;
using System.Collections.Generic;

namespace EnvironmentControl
{
    public class DataQueue
    {
        private Queue<double> data;
        private int capacity;
        private object objectLock = new object();

        public DataQueue(int capacity)
        {
            this.capacity = capacity;
            this.data = new Queue<double>(capacity);
        }

        public void Add(double value)
        {
            lock (this.objectLock)
            {
                // A full queue drops its oldest sample before the new one is queued.
                if (this.data.Count == this.capacity)
                {
                    this.data.Dequeue();
                }
                this.data.Enqueue(value);
            }
        }

        public List<DataPoint> GetDataPoints(int interval)
        {
            lock (this.objectLock)
            {
                List<DataPoint> dataPoints = new List<DataPoint>();

                // Starting at -Count*interval and stepping by interval puts the last point at 0,
                // and dividing by 60 scales x. For example, 3 samples at interval 10 give x =
                // -0.33, -0.17 and 0.
                double time = -1 * this.data.Count * interval;
                foreach (double value in this.data)
                {
                    time = time + interval;
                    dataPoints.Add(new DataPoint(time / 60, value));
                }
                return dataPoints;
            }

        }

    }
}
