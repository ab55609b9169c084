/*
 * Carries one data point's raw values, status flags, amplification curve and display strings.
 * Every member is set from outside, and nothing here computes one value from another.
 */
using PrilaLix;
using System;
using System.Collections.Generic;

namespace Pelmemex.Blackberry.ViewModels
{
    public class DataPointVM
    {
        public Guid Guid { get; set; }
        /// <summary>
        /// AssayIndex is nullable, so a point need not be tied to an assay.
        /// </summary>
        public int? AssayIndex { get; set; }

        public double CtValue { get; set; }       // Ct
        public double NpxValue { get; set; }      // NPX
        public double LinearNpxValue { get; set; }      // LinearNPX
        public double QuantifiedValue { get; set; }      // Quantified
        public double MedianCorrectedNPX { get; set; }


        public bool AssayFailed { get; set; }     // Status
        public bool AssayFlagged { get; set; }
        public bool Flagged { get; set; }    // User
        public bool Failed { get; set; }    // User
        public string FailedReason { get; set; }    // User
        public bool UserFailed { get; set; }    // User
        /// <summary>
        /// LODStatus is a public field rather than a property, unlike every other member. Code that
        /// reads properties only, such as System.Text.Json by default, skips it.
        /// </summary>
        public LODStatus LODStatus;

        public List<double> AmplificationCurve { get; set; }
        /// <summary>
        /// The intensity values are nullable, so a missing reading stays null instead of 0.
        /// </summary>
        public int? IntensityValue1 { get; set; }
        public int? IntensityValue2 { get; set; }
        public string NpxDisplayValue { get; set; }
        public string QuantifiedDisplayValue { get; set; }
        public string NpxLinearDisplayValue { get; set; }
        public string CtDisplayValue { get; set; }
    }
}
