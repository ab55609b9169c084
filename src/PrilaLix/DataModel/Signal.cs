/*
 * Sums up a list of per-assay signals into counts of expected and correctly detected positive and
 * negative signals, and flags whether every expected positive and every expected negative was
 * matched.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrilaLix.DataModel
{
    public class Signal
    {
        public int ExpectedSignals { get; set; }

        public int CorrectDetectedSignals { get; set; }

        public int ExpectedNegSignals { get; set; }

        public int CorrectDetectedNegSignals { get; set; }

        public List<AssaySignal> AssaySignals { get; set; } = new List<AssaySignal>();

        public bool CorrectSignals { get; set; } = true;

        public bool CorrectNegSignals { get; set; } = true;

        public Signal(List<AssaySignal> assaySignals)
        {
            AssaySignals.Clear();
            AssaySignals = assaySignals;
            ExpectedSignals = assaySignals.Count(s => s.ExpectedSignal);
            ExpectedNegSignals = assaySignals.Count(s => !s.ExpectedSignal);
            // An assay counts only when detection matches expectation; for pairs (expected,
            // detected) of (true,true), (true,false) and (false,false), ExpectedSignals is 2 and
            // CorrectDetectedSignals is 1.
            CorrectDetectedSignals = assaySignals.Where(s => s.DetectedSignal == s.ExpectedSignal).Count(s => s.DetectedSignal);
            CorrectDetectedNegSignals = assaySignals.Where(s => s.DetectedSignal == s.ExpectedSignal).Count(s => !s.DetectedSignal);

            // Both flags start true, so an empty list leaves them true; in the example above only
            // CorrectSignals turns false.
            if (ExpectedSignals != CorrectDetectedSignals)
            {
                CorrectSignals = false;
            }

            if (ExpectedNegSignals != CorrectDetectedNegSignals)
            {
                CorrectNegSignals = false;
            }
        }


    }
}
