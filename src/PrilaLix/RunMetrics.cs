/*
 * Collects per-run quality figures: plate and sample counts, flagged samples, ANOVA results by
 * column, row and plate, protein detection results, and intra- and inter-run CVs. The two status
 * properties grade the CVs against fixed limits. NormalizationTime is stamped at construction and
 * can be set only within the assembly.
 */
using PrilaLix.DataModel;

namespace PrilaLix
{
    public class RunMetrics
    {
        public int NumberOfPlates { get; set; }
        public int NumberOfSamples { get; set; }
        public int NumberOfFlaggedSamples { get; set; }
        public bool FlaggedWarning { get; set; }
        public AnovaResult ColumnANOVA { get; set; }
        public AnovaResult RowANOVA { get; set; }
        public AnovaResult PlateANOVA { get; set; }
        public AnovaResult ProteinsDetected { get; set; }
        public AnovaResult ProteinsWithinLOQ { get; set; }
        public double IntraCV { get; set; }
        public double InterCV { get; set; }
        public string NormalizationMethod { get; set; } 
        public System.DateTime NormalizationTime { get; internal set; }
        public Signal Signal { get; set; }

        /// <summary>
        /// Above 15 gives Error, above 12 up to 15 gives Warning, otherwise Pass; for example 15
        /// exactly gives Warning and 12 gives Pass.
        /// </summary>
        public CVStatus IntraCVStatus
        {
            get
            {
                if (IntraCV > 15)
                    return CVStatus.Error;
                if (IntraCV > 12)
                    return CVStatus.Warning;
                return CVStatus.Pass;
            }
        }

        /// <summary>
        /// Uses the same grading with wider limits: above 25 gives Error and above 20 gives
        /// Warning; for example 22.5 gives Warning.
        /// </summary>
        public CVStatus InterCVStatus
        {
            get
            {
                if (InterCV > 25)
                    return CVStatus.Error;
                if (InterCV > 20)
                    return CVStatus.Warning;
                return CVStatus.Pass;
            }
        }

        public RunMetrics()
        {
            NormalizationTime= System.DateTime.Now;
        }

        /// <summary>
        /// ColumnANOVA, RowANOVA, PlateANOVA and ProteinsDetected get new AnovaResult objects
        /// rather than null, so code that reads their members after a reset does not meet a null.
        /// </summary>
        public void Clear()
        {
            NumberOfPlates = 0;
            NumberOfFlaggedSamples = 0;
            FlaggedWarning = false;
            ColumnANOVA = new AnovaResult();
            RowANOVA = new AnovaResult();
            PlateANOVA = new AnovaResult();
            ProteinsDetected = new AnovaResult();
            NormalizationMethod = "";
            IntraCV = 0;
            InterCV = 0;
        }
    }
}
