using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace PrilaLix.DataModel
{
    public class AssaySignal
    {

        public string AssayIndexName { get; set; }

        public bool DetectedSignal { get; set; } = false;

        public bool ExpectedSignal { get; set; } = false;

        public double MeanCtValue { get; set; } = Double.NaN;

        private List<double> _ctValues { get; set; } = new List<double>();

        /// <summary>
        /// Builds the signal summary for one assay from the calibrator and control samples that are
        /// not failed, flagged or user-failed.
        /// </summary>
        public AssaySignal(Assay assay, Dictionary<string, Sample> samples)
        {
            // Index of the assay
            AssayIndexName = (assay.Index + 1) + ". " + assay.ShortName;

            // Loop through all calibrators and control samples to get there CT values
            foreach (var s in samples.Values.Where(smpl => (smpl.Type == SampleType.Calibrator | smpl.Type == SampleType.Control) & !smpl.Failed & !smpl.Flagged & !smpl.UserFailed).ToList())
            {
                // The cast assumes every qualifying sample returns a DataPoint for this assay; any
                // other type throws InvalidCastException.
                var dp = (DataPoint)s.DataPointForAssay(assay);

                if (!dp.Failed && !dp.Flagged)
                {
                    // Only unfailed, unflagged points count, so the mean can come from fewer
                    // samples than passed the sample filter.
                    _ctValues.Add(dp.CtValue);
                }

            }

            // Calculate the mean CT value
            MeanCtValue = Math.Round(Statistics.Mean(_ctValues.ToArray()), 4);

            // If the mean CT value is less than 23 then we have a detected signal, otherwise we have no detected signal

            if (MeanCtValue < 23)
            {
                DetectedSignal = true;
            }
            else
            {
                DetectedSignal = false;
            }

            // If we have a shortname then we have an expected signal, otherwise we will have an empty well 

            if (string.IsNullOrWhiteSpace(assay.ShortName))
            {
                ExpectedSignal = false;
            }
            else
            {
                ExpectedSignal = true;
            }

        }

    }
}
