/*
 * Runs IPC normalization, computes each plate's LOD and QC in parallel after it, then adds a
 * per-assay median to NPX values and marks plates as intensity normalised. The median is pooled
 * from every plate's intensity-normalization lists, matched to assays by position, so one shift
 * applies to an assay on all plates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PrilaLix
{
    public class IntensityNormalization : IPCNormalization
    {
        public override string NormalizationDescription { get { return "Intensity Normalized"; } }

        public override bool Normalize(List<Plate> plates)
        {
            List<List<Double>> normalization = new List<List<double>>();
            double[] medians = new Double[plates[0].Panel.Assays.Count];
            int i = 0;
            base.Normalize(plates);
            Parallel.ForEach(plates, plate =>
            {
                try
                {
                    plate.CalculateLOD();
                    plate.CalculateQC();
                }
                catch (Exception e)
                {
                    // Parallel.ForEach hands this wrapped exception to the caller inside an
                    // AggregateException.
                    throw new Exception("An unknown error occured:\n" + e.Message, e);
                }
            });
            foreach (Assay assay in plates[0].Panel.Assays)
            {
                normalization.Add(new List<Double>());
                assay.MinLOD = Double.NaN;
                assay.MaxLOD = Double.NaN;
            }
            foreach (Plate plate in plates)
            {
                List<List<Double>> data = plate.IntensityNormalize();
                i = 0;
                foreach (List<double> d in data)
                {
                    normalization[i].AddRange(d);
                    i++;
                }
            }

            for (int j = 0; j < plates[0].Panel.Assays.Count; j++)
            {
                Double median = normalization[j].Median();
                medians[j] = median;
            }

            foreach (Plate plate in plates)
            {
                foreach (Sample sample in plate.Samples.Values.Where((Sample smpl) => smpl.Type != SampleType.NotUsed))
                {
                    foreach (KeyValuePair<int, DataPoint> d in sample.Datapoints)
                    {
                        if (!d.Value.Failed && !d.Value.Assay.NoIntensityNormalization)
                        {
                            // medians is indexed by the Datapoints key, so keys must be 0-based
                            // assay positions; a median of 1.5 moves NPX 10.0 to 11.5. Failed
                            // points and assays marked NoIntensityNormalization are left as they
                            // are.
                            d.Value.NpxValue += medians[d.Key];
                        }
                    }
                }
                plate.NormalisationMethod = NormalisationMethod.IntensityNormalised;
            }
            return true;
        }

    }
}
