/*
 * Runs IPC normalization, then adds to NPX values a per-assay median pooled across all plates from
 * Plate.SampleIntensityNormalize, skipping failed points and assays marked
 * NoIntensityNormalization. Unlike IntensityNormalization, it computes no LOD or QC and does not
 * set the plate's NormalisationMethod.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrilaLix
{
    public class SampleIntensityNormalization : IPCNormalization
    {
        public override string NormalizationDescription { get { return "Intensity Normalized (v.2)"; } }

        public override bool Normalize(List<Plate> plates)
        {
            List<List<Double>> normalization = new List<List<double>>();
            double[] medians = new Double[plates[0].Panel.Assays.Count];
            int i = 0;
            base.Normalize(plates);
            foreach (Assay assay in plates[0].Panel.Assays)
            {
                normalization.Add(new List<Double>());
                assay.MinLOD = Double.NaN;
                assay.MaxLOD = Double.NaN;
            }
            // Lists are pooled by position, so the i-th returned list must belong to the i-th
            // panel assay.
            foreach (Plate plate in plates)
            {
                List<List<Double>> data = plate.SampleIntensityNormalize();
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
                    foreach (KeyValuePair<int, DataPoint> d in sample.Datapoints.Where((KeyValuePair<int, DataPoint> dp) => !dp.Value.Failed && !dp.Value.Assay.NoIntensityNormalization))
                    {
                        // medians is indexed by the Datapoints key, so keys must be 0-based panel
                        // assay positions; a pooled median of -0.8 turns NPX 6.0 into 5.2.
                        d.Value.NpxValue += medians[d.Key];
                    }
                }
            }
            return true;
        }
    }
}
