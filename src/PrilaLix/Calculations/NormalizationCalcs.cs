using System;
using System.Collections.Generic;
using System.Linq;

namespace PrilaLix.Calculations
{
    /// <summary>
    /// Class representing Normalization Calculations.
    /// </summary>
    public static class NormalizationCalcs
    {
        /// <summary>
        /// Unknown methods fall back to intensity normalization rather than failing.
        /// </summary>
        public static Normalization GetNormalizationMethod(NormalisationMethod method)
        {
            Normalization n = null;
            switch (method)
            {
                case NormalisationMethod.IPCNormalised:
                    n = new IPCNormalization();
                    break;
                case NormalisationMethod.IntensityNormalised:
                    n = new IntensityNormalization();
                    break;
                case NormalisationMethod.SampleIntensityNormalized:
                    n = new SampleIntensityNormalization();
                    break;
                case NormalisationMethod.CalibratorNormalized:
                    n = new CalibratorNormalization();
                    break;
                default:
                    n = new IntensityNormalization();
                    break;
            }
            return n;
        }

        public static void RedoAllNormalization(this Project project)
        {
            // Each distinct panel is normalized on its own so its plates share one normalization
            // and run metrics.
            foreach (var p in project.Plates.Select(x => x.Panel).Distinct())
            {
                project.RedoAllNormalization(p);
            }
        }

        public static void RedoAllNormalization(this Project project, Panel panel)
        {
            var platesThisPanel = project.Plates.Where(x => x.Panel == panel).ToList();
            NormalizationCalcs.NormalizePlates(project, platesThisPanel);
            RunMetricsCalcs.UpdateRunMetrics(project, platesThisPanel);
            // Run metrics are updated after normalization because they use the new normalized
            // values.
            project.NotifyNormalization = true;
        }

        public static void NormalizationCheck(this Plate plate)
        {
            // Always false here, so every "!isRD" condition holds and the related checks always
            // throw.
            bool isRD = false;

            // Check for sample type "NegCtrl"
            if (!plate.Samples.Values.Any(smpl => smpl.Type == SampleType.NegCtrl))
            {
                throw new LorlemexException("No Negative controls found on plate " + plate.Name, LorlemexExceptionType.SampleNotFoundError);
            }

            // Check for IPC on Danio plates
            if (plate.Panel.PanelType == PanelType.Target96)
            {
                // Target96 plates need at least one unfailed IPC sample.
                if (!plate.Samples.Values.Any(smpl => smpl.Type == SampleType.IPC && !smpl.Failed) && !isRD)
                {
                    throw new LorlemexException("No IPC found on plate " + plate.Name, LorlemexExceptionType.SampleNotFoundError);
                }
            }

            // Check for at least two sample type "control"
            if (plate.Samples.Values.Count(smpl => smpl.Type == SampleType.Control && !smpl.Failed) < 2)
            {
                // Cardiometabolic wrongfully has 3 control samples, temp fix until both LIMS and RD discontinue its use.
                // HP Flex Front and HP Flex Rear which requires prior normalization for this issue earlier than 2020-2.
                if (plate.Panel.PanelType == PanelType.Target48 ||
                    plate.Panel.PanelType == PanelType.Flex ||
                    plate.Panel.PanelType == PanelType.FlexFootprint)
                {
                    if (!isRD)
                    {
                        throw new LorlemexException("Missing Control Sample on plate " + plate.Name, LorlemexExceptionType.SampleNotFoundError);
                    }
                }
            }

            // Check for sample type containing "Calibrator", ignore for Danio plates
            if (plate.Panel.PanelType != PanelType.Target96)
            {
                // Calibrator and CalibratorA both count as the high calibrator; it is only
                // required when some assay uses it.
                if (!plate.Samples.Values.Any(smpl => smpl.Type == SampleType.CalibratorA && !smpl.Failed || smpl.Type == SampleType.Calibrator && !smpl.Failed))
                {
                    if (plate.Panel.Assays.Any(ass => ass.UseCalHigh) && !isRD)
                    {
                        // Only Focus panels name the letter A in the message.
                        var letter = plate.Panel.PanelType == PanelType.Focus ? "A" : "";
                        throw new LorlemexException("Missing Calibrator " + letter + " on plate " + plate.Name, LorlemexExceptionType.SampleNotFoundError);
                    }
                }
            }


            // Check for sample type "CalibratorB", ignore for Danio plates
            if (plate.Panel.PanelType != PanelType.Target96)
            {
                if (!plate.Samples.Values.Any(smpl => smpl.Type == SampleType.CalibratorB && !smpl.Failed))
                {
                    if (plate.Panel.Assays.Any(ass => ass.UseCalMedium) && !isRD)
                    {
                        throw new LorlemexException("Missing Calibrator B on plate " + plate.Name, LorlemexExceptionType.SampleNotFoundError);
                    }
                }
            }

            // Check for sample type "CalibratorC", ignore for Danio plates
            if (plate.Panel.PanelType != PanelType.Target96)
            {
                if (!plate.Samples.Values.Any(smpl => smpl.Type == SampleType.CalibratorC && !smpl.Failed))
                {
                    if (plate.Panel.Assays.Any(ass => ass.UseCalLow) && !isRD)
                    {
                        throw new LorlemexException("Missing Calibrator C on plate " + plate.Name, LorlemexExceptionType.SampleNotFoundError);
                    }
                }
            }
        }

        public static void SetPlateErrors(List<Plate> plates)
        {
            foreach (var plate in plates)
            {
                try
                {
                    // Errors are reset first so a plate that now passes loses an error from an
                    // earlier run.
                    plate.PlateErrored = false;
                    plate.PlateError = null;
                    plate.NormalizationCheck();
                }
                catch (LorlemexException err)
                {
                    // A failing plate keeps no stale LOD, QC or calculated values from an earlier
                    // normalization.
                    NormalizationCalcs.ClearNormalization(plate);

                    plate.PlateErrored = true;
                    plate.PlateError = err.Message;
                }
            }
        }

        public static void ClearNormalization(Plate plate)
        {
            plate.LOD?.Clear();
            plate.QCCriterias?.Clear();
            foreach (var sample in plate.Samples.Values)
            {
                // ToList copies the entries so the loop does not run over the live dictionary
                // while values are cleared.
                sample.Datapoints.ToList().ForEach(dataPoint => DataPoint.ClearCalculatedValues(dataPoint.Value));
            }
        }

        /// <summary>
        /// Normalizes the samples in a set of plates relative to established controls. Calculates the limit of detection and assesses sample quality.
        /// </summary>
        /// <param name="plates"> A list of Plate (from Lorlemex.Common) records. </param>
        public static void NormalizePlates(this Project project, List<Plate> plates)
        {
            if (!plates.Any()) { return; }

            // Plate checks come first so errored plates are left out of normalization.
            SetPlateErrors(plates);

            // Passed plates have no errors and have not QCFailed
            var passedAndValidPlates = plates.Where(x => !x.PlateErrored && !x.QCFailed).ToList();
            if (!passedAndValidPlates.Any()) { return; }

            // Extract samples excluded due to flag check
            var flagExcludedGuids = plates.SelectMany(x => x.Samples.Values.Where(y => y.RemovedFlagged).Select(y => y.GUID)).ToList();

            //To normalize depending of choice
            var normalization = NormalizationCalcs.GetNormalizationMethod(passedAndValidPlates[0].NormalisationMethod);
            normalization.Normalize(passedAndValidPlates);

            //for each plate calculate LOD and QC
            foreach (var plate in passedAndValidPlates)
            {
                plate.CalculateLOD();


                if (!project.IgnoreQc)
                {
                    plate.CalculateQC();

                    // Split flagged and other samples, recalculate QC with the flagged excluded
                    var smpls = plate.Samples.Values.Where(x => x.Flagged && flagExcludedGuids.Contains(x.GUID));
                    // Repeats because each recalculation can flag more samples; each GUID is
                    // removed once, so the loop ends when none are left.
                    while (smpls.Any())
                    {
                        foreach (var s in smpls)
                        {
                            s.RemovedFlagged = true;
                            flagExcludedGuids.Remove(s.GUID);
                        }

                        plate.CalculateQC();
                        smpls = plate.Samples.Values.Where(x => x.Flagged && flagExcludedGuids.Contains(x.GUID));
                    }
                }
            }

            //Calculate run limit based on first plate.
            PanelCalcs.CalculateMinMaxLOD(plates[0].Panel, passedAndValidPlates);
        }
    }
}
