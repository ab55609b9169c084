namespace PrilaLix
{
    /*
     *
     * ControlSampleQC.cs contains class ControlSampleQC which contains the QC values of control samples 
     *
     */
    public class ControlSampleQC
    {
        /// <summary>
        /// Fixed after construction: the setters are private and only this constructor assigns
        /// them. The thresholds are stored as given, with no range check.
        /// </summary>
        public ControlSampleQC(double mean, double accuracy, double precision)
        {
            this.Mean = mean;
            this.AccuracyThreshold = accuracy;
            this.PrecisionThreshold = precision;
        }

        /// <summary>
        /// The mean QC value of the control samples
        /// </summary>
        public double Mean { get; private set; }

        /// <summary>
        /// The accuracy threshold of the control samples
        /// </summary>
        public double AccuracyThreshold { get; private set; }

        /// <summary>
        /// The precision threshold of the control samples
        /// </summary>
        public double PrecisionThreshold { get; private set; }
    }

}
