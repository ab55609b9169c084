/*
 * Turns each plate's Ct values into NPX in three passes: Ct minus the sample's extension control
 * Ct into ExtNorm, ExtNorm minus a per-assay calibrator offset into IPCNormalized, then the
 * assay's CorrectionFactor minus that into NpxValue. The passes hand results on only through those
 * DataPoint fields and the shared Assay's CorrectionFactor, so they must run in that order for
 * each plate. LOD limits of the first plate's assays are reset to NaN first. A missing extension
 * control or panel throws a LorlemexException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PrilaLix
{
    public class CalibratorNormalization : Normalization
    {
        public virtual string NormalizationDescription { get { return "Calibrator Normalized"; } }

        public virtual bool Normalize(List<Plate> plates)
        {
            foreach (Assay assay in plates[0].Panel.Assays)
            {
                assay.MinLOD = Double.NaN;
                assay.MaxLOD = Double.NaN;
            }
            foreach (var plate in plates)
            {
                CalculateExtensionNormalized(plate);
                CalculateCalibratorNormalized(plate);
                CalculateNPX(plate);
            }
            return true;
        }

        /// <summary>
        /// Clears Flagged and RemovedFlagged on every sample, NotUsed ones included. It then sets
        /// ExtNorm on each data point of the used samples, and marks a sample failed when its Ext
        /// Ctrl point failed.
        /// </summary>
        private void CalculateExtensionNormalized(Plate plate)
        {
            foreach (Sample sample in plate.Samples.Values)
            {
                sample.Flagged = false;
                sample.RemovedFlagged = false;
            }
            Parallel.ForEach(plate.Samples.Values.Where((Sample smpl) => smpl.Type != SampleType.NotUsed), (sample) =>
            {
                // The match is on the lower-cased short name. The Ext Ctrl point is also visited
                // by the loop below, so it gets ExtNorm 0 when it has not failed and its Ct is
                // within any cap.
                DataPoint extDp = sample.Datapoints.Values.FirstOrDefault((DataPoint dp) => dp.Assay.ShortName.ToLower().Equals("ext ctrl"));
                if (extDp != null)
                {
                    if (extDp.Failed)
                    {
                        if (extDp.UserFailed && !sample.Failed)
                        {
                            sample.UserFailed = extDp.UserFailed;
                        }
                        sample.Failed = true;
                        sample.FailedReason = "Extension Control failed";
                    }
                    foreach (DataPoint dp in sample.Datapoints.Values)
                    {
                        // The else branch runs only when the assay has a positive cap, the Ct
                        // exceeds it, and the point is not a failed point of a non-NegCtrl sample.
                        // It clamps Ct to the cap, so cap 30, Ct 33 and Ext Ctrl Ct 20 give
                        // ExtNorm 10 rather than 13. Failed points reaching the first branch keep
                        // their earlier ExtNorm.
                        if (
                            ((sample.Type != SampleType.NegCtrl) && dp.Failed) ||
                            (dp.Assay.BackgroundCap <= 0 || dp.CtValue <= dp.Assay.BackgroundCap)
                            )
                        {
                            if (!dp.Failed)
                            {
                                dp.ExtNorm = dp.CtValue - extDp.CtValue;
                            }
                        }
                        else
                        {
                            dp.ExtNorm = dp.Assay.BackgroundCap - extDp.CtValue;
                        }
                    }
                }
                else
                {
                    // Parallel.ForEach delivers this to the caller wrapped in an
                    // AggregateException.
                    throw new LorlemexException("Could not find Ext Ctrl assay.", LorlemexExceptionType.ExtCtrlMissingError);
                }
            });
        }

        /// <summary>
        /// Builds one offset per assay position from calibrator samples that have not failed, then
        /// subtracts it from each used data point's ExtNorm. With no usable calibrator sample the
        /// offset is skipped and NoIPCCorrectionFactor is chosen instead.
        /// </summary>
        private void CalculateCalibratorNormalized(Plate plate)
        {
            var cal_vals = new List<List<List<double>>>();
            double[] medians = null;

            var cal_samples = plate.Samples.Values.Where((Sample smpl) => (smpl.Type == SampleType.Calibrator || smpl.Type == SampleType.CalibratorA || smpl.Type == SampleType.CalibratorB || smpl.Type == SampleType.CalibratorC) && !smpl.Failed);
            var cal_types = new List<ISampleType> { SampleType.Calibrator, SampleType.CalibratorA, SampleType.CalibratorB, SampleType.CalibratorC };
            if (plate.Panel?.Assays == null || plate.Panel.Assays.Count == 0)
            {
                throw new LorlemexException("No panel selected for plate " + plate.Name, LorlemexExceptionType.PanelMissingError);
            }
            var nbrAssaysList = plate.Panel.Assays.Count;
            if (cal_samples.Count() > 0)
            {
                cal_vals = new List<List<List<double>>>();
                for (var assayIdx = 0; assayIdx < nbrAssaysList; assayIdx++)
                {
                    var assay_cal_vals = new List<List<double>>();
                    for (var i = 0; i < cal_types.Count; i++)
                    {
                        var l = new List<double>();
                        assay_cal_vals.Add(l);
                    }
                    cal_vals.Add(assay_cal_vals);
                }

                var idx = 0;
                foreach (ISampleType calType in cal_types)
                {
                    foreach (Sample sample in cal_samples.Where((cal) => cal.Type == calType))
                    {
                        for (var assayIdx = 0; assayIdx < nbrAssaysList; assayIdx++)
                        {
                            // Data points are matched to assays by enumeration position. Each
                            // calibrator sample therefore needs its data points in panel assay
                            // order and at least as many as the panel has, or the index throws.
                            var dp = sample.Datapoints.Values.ToList()[assayIdx];
                            var assay = dp.Assay;
                            var usethis = true;
                            // CalibratorC, B and A select the assay's low, medium and high flags;
                            // plain Calibrator also uses the high flag.
                            if (sample.Type == SampleType.CalibratorC)
                            {
                                usethis = assay.UseCalLow;
                            }
                            if (sample.Type == SampleType.CalibratorB)
                            {
                                usethis = assay.UseCalMedium;
                            }
                            if (sample.Type == SampleType.CalibratorA)
                            {
                                usethis = assay.UseCalHigh;
                            }
                            if (sample.Type == SampleType.Calibrator)
                            {
                                usethis = assay.UseCalHigh;
                            }
                            if (usethis)
                            {
                                if (!dp.Failed || sample.Type == SampleType.NegCtrl)
                                {
                                    cal_vals[assayIdx][idx].Add(dp.ExtNorm);
                                }
                            }
                        }
                    }
                    idx++;
                }
                medians = new double[nbrAssaysList];
                // Each assay's offset is the mean of its per-type medians: a Calibrator A median
                // of 2.0 and a Calibrator C median of 3.0, with no B values, give 2.5. An assay
                // with no values of any type gets NaN, which carries into its IPCNormalized and
                // NPX.
                for (var assayIdx = 0; assayIdx < nbrAssaysList; assayIdx++)
                {
                    var assay_cal_vals = new List<double>();
                    for (var i = 0; i < cal_types.Count; i++)
                    {
                        if (cal_vals[assayIdx][i].Count > 0)
                        {
                            assay_cal_vals.Add(cal_vals[assayIdx][i].Median());
                        }
                    }

                    if (assay_cal_vals.Count > 0)
                    {
                        medians[assayIdx] = assay_cal_vals.Average();
                    }
                    else
                    {
                        medians[assayIdx] = Double.NaN;
                    }
                }
            }

            // Apply normalization
            Parallel.ForEach(plate.Samples.Values.Where((Sample smpl) => smpl.Type != SampleType.NotUsed), (sample) =>
            {
                // idx advances for every data point, failed or not, so it stays the assay position
                // used to index medians.
                var idx = 0;
                foreach (DataPoint dp in sample.Datapoints.Values)
                {
                    if (!dp.Failed || sample.Type == SampleType.NegCtrl)
                    {
                        if (medians != null && idx < medians.Length)
                        {
                            dp.IPCNormalized = dp.ExtNorm - medians[idx];
                            dp.Assay.CorrectionFactor = dp.Assay.IPCCorrectionFactor;
                        }
                        else
                        {
                            dp.IPCNormalized = dp.ExtNorm;
                            dp.Assay.CorrectionFactor = dp.Assay.NoIPCCorrectionFactor;
                        }
                    }
                    idx++;
                }
            });
        }

        /// <summary>
        /// NPX is CorrectionFactor minus IPCNormalized, so factor 15 and IPCNormalized 3.2 give
        /// 11.8. Failed points keep their previous NpxValue unless the sample is a NegCtrl.
        /// </summary>
        private void CalculateNPX(Plate plate)
        {
            Parallel.ForEach(plate.Samples.Values.Where((Sample smpl) => smpl.Type != SampleType.NotUsed), (sample) =>
            {
                foreach (DataPoint dp in sample.Datapoints.Values.Where((DataPoint dp) => !dp.Failed || sample.Type == SampleType.NegCtrl))
                {
                    dp.NpxValue = dp.Assay.CorrectionFactor - dp.IPCNormalized;
                }
            });
        }
    }
}
