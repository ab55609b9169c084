/*
 * Extension methods map a RunMetrics result into RunMetricsVM. The caller supplies the metric id,
 * the display type and the active flag, and each nested result is converted through its own
 * FromOlink extension.
 */
using Pelmemex.Blackberry.ViewModels;
using PrilaLix;

namespace Pelmemex.Blackberry.Translation
{
    public static class RunMetricsTranslation
    {
        public static RunMetricsVM FromOlink(this RunMetrics rm,
            string displayType, string metricID, bool activeMetric)
        {
            // NormalizationTime is converted with ToLocalTime, which treats a time of unspecified
            // kind as UTC.
            RunMetricsVM runMetricsVM = new RunMetricsVM()
            {
                MetricID = metricID,
                DisplayType = displayType,
                NumberOfPlates = rm.NumberOfPlates,
                NumberOfSamples = rm.NumberOfSamples,
                NumberOfFlaggedSamples = rm.NumberOfFlaggedSamples,
                FlaggedWarning = rm.FlaggedWarning,
                ColumnANOVA = rm.ColumnANOVA.FromOlink(),
                RowANOVA = rm.RowANOVA.FromOlink(),
                PlateANOVA = rm.PlateANOVA.FromOlink(),
                ProteinsDetected = rm.ProteinsDetected.FromOlink(),
                ProteinsWithinLOQ = rm.ProteinsWithinLOQ.FromOlink(),

                IntraCVStatus = rm.IntraCVStatus,
                InterCVStatus = rm.InterCVStatus,

                NormalizationMethod = rm.NormalizationMethod,
                NormalizationTime = rm.NormalizationTime.ToLocalTime(),
                Active = activeMetric
            };

            // Only these three exact, case-sensitive method strings get a NormalizationID, and any
            // other method leaves it unassigned.
            if (rm.NormalizationMethod == "IPC Normalized")
            {
                runMetricsVM.NormalizationID = "IPCNormalised";
            }
            else if (rm.NormalizationMethod == "Calibrator Normalized")
            {
                runMetricsVM.NormalizationID = "CalibratorNormalized";
            }
            else if (rm.NormalizationMethod == "Intensity Normalized (v.2)")
            {
                runMetricsVM.NormalizationID = "SampleIntensityNormalized";
            }

            // A NaN CV means no value was computed, so the property is left unassigned rather than
            // set to NaN.
            if (!double.IsNaN(rm.IntraCV))
            {
                runMetricsVM.IntraCV = rm.IntraCV;
            }

            if (!double.IsNaN(rm.InterCV))
            {
                runMetricsVM.InterCV = rm.InterCV;
            }
            return runMetricsVM;
        }

        /// <summary>
        /// Only the assay counts of an ANOVA result are carried over.
        /// </summary>
        public static RunMetricsVM.AnovaResultVM FromOlink(this AnovaResult ar)
        {
            RunMetricsVM.AnovaResultVM AnovaResultVM = new RunMetricsVM.AnovaResultVM()
            {
                AssayCount = ar.AssayCount,
                TotalAssays = ar.TotalAssays
            };

            return AnovaResultVM;
        }
    }
}
