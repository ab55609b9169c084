/*
 * Maps each sample type to a fill colour, built from named system colours, explicit values and
 * ColorExtension.Blend, and declares a struct holding two counts.
 */
using System;

namespace PrilaLix
{
    public struct AnovaResult
    {
        public int AssayCount { get; set; }

        public int TotalAssays { get; set; }
    }

    public static class SampleExtension
    {
        /// <summary>
        /// Tests the type one case at a time and returns on the first match, with White for any
        /// type not listed. Control and Control1 get full Khaki, since amount 1 keeps all of it;
        /// Control2 to Control4 mix in more White at each step, so they get lighter.
        /// </summary>
        public static System.Drawing.Color SampleTypeColor(this Sample sample)
        {
            if (sample.Type == SampleType.Control)
                return System.Drawing.Color.Khaki.Blend(System.Drawing.Color.White, 1);

            if (sample.Type == SampleType.Control1)
                return System.Drawing.Color.Khaki.Blend(System.Drawing.Color.White, 1);

            if (sample.Type == SampleType.Control2)
                return System.Drawing.Color.Khaki.Blend(System.Drawing.Color.White, 0.7999999999999999);

            if (sample.Type == SampleType.Control3)
                return System.Drawing.Color.Khaki.Blend(System.Drawing.Color.White, 0.5999999999999999);

            if (sample.Type == SampleType.Control4)
                return System.Drawing.Color.Khaki.Blend(System.Drawing.Color.White, 0.3999999999999999);

            if (sample.Type == SampleType.QC)
                return System.Drawing.Color.FromArgb(255, System.Drawing.Color.DarkKhaki);

            if (sample.Type == SampleType.NegCtrl)
                return System.Drawing.Color.RosyBrown;

            if (sample.Type == SampleType.IPC)
                return System.Drawing.Color.Turquoise;

            if (sample.Type == SampleType.ReferenceControl)
                return System.Drawing.Color.FromArgb(0, 172, 172);

            if (sample.Type == SampleType.CalibratorA)
                return System.Drawing.Color.FromArgb(135, 191, 62);

            // CalibratorB and CalibratorC reuse CalibratorA's RGB with alpha 175 and 100, so they
            // draw more transparent.
            if (sample.Type == SampleType.CalibratorB)
                return System.Drawing.Color.FromArgb(175, 135, 191, 62);

            if (sample.Type == SampleType.CalibratorC)
                return System.Drawing.Color.FromArgb(100, 135, 191, 62);

            if (sample.Type == SampleType.NotUsed)
                return System.Drawing.Color.LightGray;

            return System.Drawing.Color.White;

        }
    }
}
