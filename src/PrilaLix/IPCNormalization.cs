/*
 * Turns each plate's Ct values into NPX in three ordered passes that hand results on through
 * DataPoint fields: Ct minus the sample's Ext Ctrl Ct into ExtNorm, ExtNorm minus a per-assay
 * offset into IPCNormalized, and the assay's CorrectionFactor minus that into NpxValue. The offset
 * is normally a median over IPC samples, or over reference controls when no IPC sample is usable;
 * assays flagged for calibrator use take a mean of calibrator values instead. With no such supply
 * samples, every assay takes a calibrator mean. LOD limits are reset first, and the intensity
 * variants run Normalize as their first step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PrilaLix
{
    public class IPCNormalization : Normalization
    {
        public virtual string NormalizationDescription { get { return "IPC Normalized"; } }

        /// <summary>
        /// Expects a non-empty list whose first plate has a panel; returns true whenever it
        /// finishes without throwing.
        /// </summary>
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
                CalculateIPCNormalized(plate);
                CalculateNPX(plate);
            }
            return true;
        }

        /// <summary>
        /// Sets ExtNorm like the calibrator variant, except that a positive cap is checked first
        /// and clamps the Ct of failed points too.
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
                        // Cap 30, Ct 33 and Ext Ctrl Ct 20 give ExtNorm 10 rather than 13. Failed
                        // points within the cap, or without one, keep their earlier ExtNorm.
                        if (dp.Assay.BackgroundCap > 0 && dp.CtValue > dp.Assay.BackgroundCap)
                        {
                            dp.ExtNorm = dp.Assay.BackgroundCap - extDp.CtValue;
                        }
                        else if (!dp.Failed)
                        {
                            dp.ExtNorm = dp.CtValue - extDp.CtValue;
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

        private void CalculateIPCNormalized(Plate plate)
        {
            List<List<double>> ipc = null;
            double[] medians = null;
            // Both queries are lazy and are re-evaluated by every Count(), Any() and foreach,
            // including the call inside the parallel median loop.
            var sampleSupply = plate.Samples.Values.Where((Sample smpl) => (smpl.Type == SampleType.IPC) && !smpl.Failed);
            var calSamples = plate.Samples.Values.Where((Sample smpl) => (smpl.Type == SampleType.CalibratorC || smpl.Type == SampleType.CalibratorB || smpl.Type == SampleType.CalibratorA || smpl.Type == SampleType.Calibrator) && !smpl.Failed);
            // hasCal is fixed before the supply fallback and decides whether calibrator-flagged
            // assays leave out supply values.
            bool hasCal = calSamples.Any();
            if (plate.Panel?.Assays == null || plate.Panel.Assays.Count == 0)
            {
                throw new LorlemexException("No panel selected for plate " + plate.Name, LorlemexExceptionType.PanelMissingError);
            }
            if (sampleSupply.Count() == 0)
            {
                // no IPC samples found => use reference control samples as supply samples
                sampleSupply = plate.Samples.Values.Where((Sample smpl) => (smpl.Type == SampleType.ReferenceControl) && !smpl.Failed);
            }
            if (sampleSupply.Count() > 0)
            {
                ipc = new List<List<double>>();
                for (var i = 0; i < plate.Panel.Assays.Count; i++)
                {
                    ipc.Add(new List<double>());
                }
                foreach (Sample sample in sampleSupply)
                {
                    // The loop index sidx serves as the assay position, so each supply sample's
                    // data points must follow panel assay order and not outnumber the panel. Each
                    // index writes its own list and samples are handled one after another, so no
                    // list gets two writers at once.
                    Parallel.ForEach(sample.Datapoints.Values, (datapoint, state, sidx) =>
                    {
                        bool skip = hasCal && (datapoint.Assay.UseCalLow || datapoint.Assay.UseCalMedium || datapoint.Assay.UseCalHigh);
                        if (!skip)
                        {
                            // Failed points contribute only when their assay has a positive
                            // background cap.
                            if (!datapoint.Failed || datapoint.Assay.BackgroundCap > 0)
                            {
                                ipc[(int)sidx].Add(datapoint.ExtNorm);
                            }
                        }
                    });
                }

                foreach (Sample sample in calSamples)
                {
                    Parallel.ForEach(sample.Datapoints.Values, (datapoint, state, dpIdx) =>
                    {
                        // Calibrator values go to every assay with any calibrator flag, whatever
                        // the sample's calibrator type; the per-type low, medium and high choice
                        // is not applied here.
                        bool skip = !(datapoint.Assay.UseCalLow || datapoint.Assay.UseCalMedium || datapoint.Assay.UseCalHigh);
                        if (!skip)
                        {
                            if (!datapoint.Failed || datapoint.Assay.BackgroundCap > 0)
                            {
                                ipc[(int)dpIdx].Add(datapoint.ExtNorm);
                            }
                        }
                    });
                }


                medians = new double[ipc.Count()];
                Parallel.ForEach(ipc, (assayIPC, state, assayIdx) =>
                {
                    if (calSamples.Count() > 0)
                    {
                        if (plate.Panel.Assays[(int)assayIdx].UseCalLow || plate.Panel.Assays[(int)assayIdx].UseCalMedium || plate.Panel.Assays[(int)assayIdx].UseCalHigh)
                        {
                            // Calibrator-flagged assays take the mean, or 0 with no values. Values
                            // 1.0, 2.0 and 6.0 give 3.0 here, where the median branch would give
                            // 2.0.
                            medians[assayIdx] = assayIPC.Count > 0 ? assayIPC.Average() : 0;
                        }
                        else
                        {
                            medians[assayIdx] = assayIPC.Median();
                        }
                    }
                    else
                    {
                        medians[assayIdx] = assayIPC.Median();
                    }
                });
            }
            else if (calSamples.Count() > 0)
            {
                // no IPC samples, but cal => median=avg for each set of data
                ipc = new List<List<double>>();
                for (var i = 0; i < plate.Panel.Assays.Count; i++)
                {
                    ipc.Add(new List<double>());
                }
                foreach (Sample sample in calSamples)
                {
                    Parallel.ForEach(sample.Datapoints.Values, (datapoint, state, dpIdx) =>
                    {
                        var assay = datapoint.Assay;
                        bool use_it = true;
                        // CalibratorC, B and A select the low, medium and high flags, and plain
                        // Calibrator samples count for every assay. Failed points are always left
                        // out, unlike in the supply branch.
                        if (sample.Type == SampleType.CalibratorC)
                        {
                            use_it = assay.UseCalLow;
                        }
                        if (sample.Type == SampleType.CalibratorB)
                        {
                            use_it = assay.UseCalMedium;
                        }
                        if (sample.Type == SampleType.CalibratorA)
                        {
                            use_it = assay.UseCalHigh;
                        }
                        if (use_it)
                        {
                            if (!datapoint.Failed)
                            {
                                ipc[(int)dpIdx].Add(datapoint.ExtNorm);
                            }
                        }
                    });
                }
                medians = new double[ipc.Count()];
                Parallel.ForEach(ipc, (assayIPC, state, assayIdx) =>
                {
                    if (assayIPC.Count > 0)
                    {
                        medians[assayIdx] = assayIPC.Average();
                    }
                    else
                    {
                        // An offset of 0 leaves ExtNorm unchanged, while IPCCorrectionFactor is
                        // still chosen below.
                        medians[assayIdx] = 0;
                    }
                });
            }

            // Apply normalization
            Parallel.ForEach(plate.Samples.Values.Where((Sample smpl) => smpl.Type != SampleType.NotUsed), (sample) =>
            {
                var idx = 0;
                foreach (DataPoint dp in sample.Datapoints.Values)
                {
                    // Failed datapoints without a background cap keep their earlier IPCNormalized.
                    // idx still advances so that it stays aligned with the assay positions.
                    if (!dp.Failed || dp.Assay.BackgroundCap > 0)
                    {
                        // medians stays null only when neither supply nor calibrator samples are
                        // usable; then ExtNorm passes through and NoIPCCorrectionFactor applies.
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

        private void CalculateNPX(Plate plate)
        {
            Parallel.ForEach(plate.Samples.Values.Where((Sample smpl) => smpl.Type != SampleType.NotUsed), (sample) =>
            {
                // Uses the same failed-or-capped filter as the normalization pass, so exactly the
                // points given a new IPCNormalized get a new NpxValue.
                foreach (DataPoint dp in sample.Datapoints.Values.Where((DataPoint dp) => !dp.Failed || dp.Assay.BackgroundCap > 0))
                {
                    dp.NpxValue = dp.Assay.CorrectionFactor - dp.IPCNormalized;
                }
            });
        }
    }
}
