/*
 * Statistics helpers over lists of doubles and over sets of samples. Median and Quartile work on
 * sorted copies, so the caller's list keeps its order. Quartile leaves out the middle element for
 * odd lengths and hands each half to Median. StdDev and CV use -999 as a marker for excluded
 * points: CV writes it for failed datapoints or those below the assay's MaxLOD, and both skip it.
 */
using System.Linq;
using System.Collections.Generic;
using System;

namespace PrilaLix
{
    public static class ListExtension
    {
        /// <summary>
        /// Find the median value in a List
        /// </summary>
        public static double Median(this IList<double> list)
        {
            // Works on a copy, so the input order is untouched. An empty list gives 0. An even
            // count averages the two middle values, so {4, 1, 3, 2} gives (2 + 3) / 2 = 2.5.
            double[] sorted_array = list.ToArray();
            Array.Sort(sorted_array);
            int list_size = sorted_array.Length;

            if (list_size == 0)
            {
                return 0;
            }

            if (list_size % 2 == 0)
            {
                double val1 = sorted_array[(list_size / 2) - 1];
                double val2 = sorted_array[list_size / 2];
                return (val1 + val2) / 2;
            }
            else
            {
                return sorted_array[list_size / 2];
            }
        }

        /// <summary>
        /// Find the quartile value in a List
        /// </summary>
        public static double Quartile(this IList<double> list, int quartile)
        {
            // Quartile 2 and out-of-range quartiles are handled before the empty check. On an
            // empty list, quartile 0 or 4 therefore makes Min or Max throw instead of returning 0.
            if (quartile == 2)
            {
                return Median(list);
            }

            if (quartile <= 0)
            {
                return list.Min();
            }

            if (quartile >= 4)
            {
                return list.Max();
            }

            double[] sorted_array = list.ToArray();
            int list_size = sorted_array.Length;
            int idx = 0;
            Array.Sort(sorted_array);

            if (list_size == 0)
            {
                return 0;
            }

            // For 7 sorted values, idx is 3: Q1 is the median of the first 3 values and Q3 of the
            // last 3, leaving out the middle. For 8 values, each half has 4.
            if (quartile == 1)
            {
                if (list_size % 2 == 0)
                {
                    idx = list_size / 2;
                    return Median(sorted_array.Take(idx).ToArray());
                }

                idx = (list_size - 1) / 2;
                return Median(sorted_array.Take(idx).ToArray());
            }

            if (quartile == 3)
            {
                if (list_size % 2 == 0)
                {
                    idx = list_size / 2;
                    return Median(sorted_array.Skip(idx).Take(idx).ToArray());
                }

                idx = (list_size - 1) / 2;
                return Median(sorted_array.Skip(idx + 1).Take(idx).ToArray());
            }

            return 0;
        }

        /// <summary>
        /// Calculate the standard deviation of a number sequence in an IList, examples: a,b,c,d = { 4.7, 5.3, 5.3, 6.0 } ---> n=4, Mean=5.325, s=0.532
        /// </summary>
        public static double StdDev(this IList<double> list)
        {
            // -999 entries are dropped first. Fewer than two remaining values give NaN, and the n
            // - 1 divisor gives the sample standard deviation.
            var LNPX_excludeLOD = list.Where(val => val != -999);
            if (LNPX_excludeLOD.Count() < 2)
            {
                return double.NaN;
            }
            var avg = LNPX_excludeLOD.Average();
            var sum = LNPX_excludeLOD.Sum(val => Math.Pow(val - avg, 2));
            var count = LNPX_excludeLOD.Count();
            var result = Math.Sqrt(sum / (count - 1));
            return result;
        }

        /// <summary>
        /// Calculate the panel CV value
        /// </summary>
        public static double CV(this IEnumerable<Sample> samples)
        {
            if (!samples.Any())
            {
                return double.NaN;
            }

            // The assay count comes from the first sample's panel only. Each sample must yield
            // exactly that many non-control, non-obsolete datapoints, in matching order, because j
            // picks rows by position.
            var assayCount = samples.First().Panel.Assays.Count(assay => !assay.InternalControl && !assay.Obsolete);

            double[][] assayLNPXValues = new double[assayCount][];
            if (samples.Count() < 2)
            {
                return double.NaN;
            }

            for (int i = 0; i < assayCount; i++)
            {
                assayLNPXValues[i] = new double[samples.Count()];
            }

            for (int i = 0; i < samples.Count(); i++)
            {
                Sample currentSample = samples.ElementAt(i);
                int j = 0;
                foreach (var dp in currentSample.Datapoints.Values
                    .Where(dp => !dp.Assay.InternalControl && !dp.Assay.Obsolete))
                {
                    // When MaxLOD is NaN this comparison is false, so only Failed marks the point
                    // with -999.
                    if (dp.NpxValue < dp.Assay.MaxLOD || dp.Failed)
                    {
                        assayLNPXValues[j++][i] = -999;
                    }
                    else
                    {
                        assayLNPXValues[j++][i] = dp.LinearNPXValue;
                    }
                }
            }

            // vars
            double[] stdev, mean, CV_indiv;
            double CV_total = 0;
            int numberoflines = 0;
            stdev = new double[assayCount];
            mean = new double[assayCount];
            CV_indiv = new double[assayCount];

            for (int i = 0; i < assayCount; i++)
            {
                // An assay counts only if it has at least two non-marker values and a non-NaN
                // deviation. Example: deviation 2 and mean 10 give a CV of 20; with a second assay
                // at 10, the result is (20 + 10) / 2 = 15.
                if (assayLNPXValues[i].Count(val => val != -999) > 1)
                {
                    // Calculate the standard deviation of the sample population
                    var std = Statistics.StdDev(assayLNPXValues[i]);

                    if (!double.IsNaN(std))
                    {
                        stdev[i] = std;
                        mean[i] = assayLNPXValues[i].Where(val => val != -999).Average();
                        CV_indiv[i] = ((100 * stdev[i]) / mean[i]);
                        CV_total += CV_indiv[i];
                        numberoflines++;
                    }
                }
            }

            if (numberoflines == 0)
            {
                return double.NaN;
            }

            CV_total = CV_total / numberoflines;
            return CV_total;
        }
    }
}
