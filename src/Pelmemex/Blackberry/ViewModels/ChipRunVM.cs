using System;

namespace Pelmemex.Blackberry.ViewModels
{
    public class ChipRunVM
    {
        public string ChipRunFile { get; set; }
        public string RunName { get; set; }
        public string Barcode { get; set; }
        public string[] Runs { get; set; }

        public string IFC { get; set; }
        public string Panel { get; set; }
        public int PanelVersion { get; set; }

        /// <summary>
        /// Null means no run date was recorded.
        /// </summary>
        private DateTime? _runDate;

        // The value assigned by Pelmemex Access for the RunDate tag has been found to be 1/1/1600 when the RunEndTime
        // tag value is nil. This has the effect of all CSV "LogTime" values being zeroed (0).  This code guards
        // against this possibility.
        public DateTime? RunDate
        {
            get { return _runDate; }
            // DateTime.MinValue and the 1/1/1600 value named above are stored as null.
            set { _runDate = (value == DateTime.MinValue || (value.HasValue && value.Value.Date == new DateTime(1600, 1, 1))) ? null : value; }
        }

        public double RunTime { get; set; }
        public string ApplicationVersion { get; set; }
        public string ApplicationBuild { get; set; }
        public string Instrument { get; set; }

        public string BaselineCorrectionMethod { get; set; }
        public double QualityThreshold { get; set; }
        public string ProbeType { get; set; }
        public string ReferenceDye { get; set; }

        public string ReagentPlateBarcode { get; set; }
        public string SamplePlateBarcode { get; set; }
    }
}
