/*
 * Holds assay signals and counts of expected versus correctly detected positive and negative
 * signals, with a pass flag for each.
 */
using System.Collections.Generic;

namespace Pelmemex.Blackberry.ViewModels
{
    public class SignalVM
    {
        /// <summary>
        /// AssaySignals has no initializer and stays null until assigned.
        /// </summary>
        public List<AssaySignalVM> AssaySignals { get; set; }
        public int ExpectedSignals { get; set; }
        public int CorrectDetectedSignals { get; set; }
        public int ExpectedNegSignals { get; set; }
        public int CorrectDetectedNegSignals { get; set; }
        public bool CorrectSignals { get; set; }
        public bool CorrectNegSignals { get; set; }
    }
}
