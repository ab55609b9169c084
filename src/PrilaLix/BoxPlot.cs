/*
 * Computes box-plot statistics for a list of values: median, mean, standard deviation, quartiles,
 * whiskers by the 1.5 × IQR rule clamped to the data range, and the values beyond those whiskers.
 * The dictionary constructor also keeps the samples, in the same order as their values.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace PrilaLix
{
    public class BoxPlot
    {

        /// <summary>
        /// The chained list constructor runs first. Keys and Values of one Dictionary enumerate in
        /// matching order, so Samples[i] owns Values[i]. For an empty dictionary, Samples is an
        /// empty list.
        /// </summary>
        public BoxPlot(Dictionary<Sample, double> plotValues) : this(plotValues.Values.ToList())
        {
            this.Samples = plotValues.Keys.ToList();
        }

        public override string ToString()
        {
            return $"BoxPlot\n\tMedian: {this.Median}\n\tMean: {this.Mean}\n\tQ1: {this.FirstQuartile}\n\tQ3: {this.ThirdQuartile}\n\tLW: {this.LowerWhisker}\n\tUW: {this.UpperWhisker}";
        }

        public BoxPlot(List<double> plotValues)
        {
            double[] plotValueArray = plotValues.ToArray();

            // On empty input every other property keeps its default: Values and both outlier lists
            // stay null and the statistics stay 0.
            if (plotValueArray.Length == 0)
            {
                return;
            }

            this.Values = plotValues;

            this.Median = plotValueArray.Median();
            this.Mean = plotValueArray.Average();
            this.StdDev = plotValueArray.StdDev();

            Array.Sort(plotValueArray);

            this.FirstQuartile = plotValueArray.Quartile(1);
            this.ThirdQuartile = plotValueArray.Quartile(3);
            this.IQR = this.ThirdQuartile - this.FirstQuartile;
            // Example: the values 1 to 8 plus 50 give Q1 2.5, Q3 7.5 and IQR 5. LowerWhisker is
            // max(-5, 1) = 1 and UpperWhisker is min(15, 50) = 15, so 50 is the only upper
            // outlier.
            this.LowerWhisker = this.FirstQuartile - 1.5 * this.IQR;
            this.LowerWhisker = Math.Max(this.LowerWhisker, plotValueArray.Min());
            this.UpperWhisker = this.ThirdQuartile + 1.5 * this.IQR;
            this.UpperWhisker = Math.Min(this.UpperWhisker, plotValueArray.Max());

            List<double> lo = new List<double>();
            List<double> uo = new List<double>();

            foreach (double value in plotValueArray)
            {
                if (value < this.LowerWhisker)
                {
                    lo.Add(value);
                }
                else if (value > this.UpperWhisker)
                {
                    uo.Add(value);
                }
            }

            this.LowerOutliers = lo;
            this.UpperOutliers = uo;
        }

        public List<double> Values { get; private set; }
        public List<Sample> Samples { get; private set; }
        public double IQR { get; private set; }
        public double Median { get; private set; }
        public double Mean { get; private set; }
        public double FirstQuartile { get; private set; }
        public double ThirdQuartile { get; private set; }
        public double LowerWhisker { get; private set; }
        public double UpperWhisker { get; private set; }
        public double StdDev { get; private set; }
        public List<double> LowerOutliers { get; private set; }
        public List<double> UpperOutliers { get; private set; }
    }
}
