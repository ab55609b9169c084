/*
 * View model for the metrics of one normalization. It holds counts of plates and samples,
 * ANOVA-style assay counts, intra- and inter-plate CV values with their status, and an Active flag
 * that starts false.
 */
using PrilaLix;
using PrilaLix.Calculations;
using System;

namespace Pelmemex.Blackberry.ViewModels
{
    public class RunMetricsVM
    {
        public string MetricID { get; set; }
        public string NormalizationID { get; set; }
        public string DisplayType { get; set; }
        public int NumberOfPlates { get; set; }
        public int NumberOfSamples { get;  set; }
        public int NumberOfFlaggedSamples { get; set; }
        public bool FlaggedWarning { get; set; }
        public AnovaResultVM ColumnANOVA { get; set; }
        public AnovaResultVM RowANOVA { get; set; }
        public AnovaResultVM PlateANOVA { get; set; }
        /// <summary>
        /// ProteinsDetected and ProteinsWithinLOQ reuse the ANOVA result type as plain assay
        /// counts.
        /// </summary>
        public AnovaResultVM ProteinsDetected { get; set; }
        public AnovaResultVM ProteinsWithinLOQ { get; set; }
        /// <summary>
        /// Both CV values are nullable and have a separate status in IntraCVStatus and
        /// InterCVStatus.
        /// </summary>
        public double? IntraCV { get; set; }
        public double? InterCV { get; set; }
        public CVStatus IntraCVStatus { get; set; }
        public CVStatus InterCVStatus { get; set; }
        public string NormalizationMethod { get; set; }
        public DateTime NormalizationTime { get; set; }
        public bool Active { get; set; } = false;

        /// <summary>
        /// Pairs a count with its total, such as 40 assays out of 48.
        /// </summary>
        public class AnovaResultVM
        {
            public int AssayCount { get; set; }
            public int TotalAssays { get; set; }
        }
    }
}
