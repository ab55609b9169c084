namespace Pelmemex.Blackberry.ViewModels
{
    public class AssaySignalVM
    {
        /// <summary>
        /// The name of the assay. Note that it maps to the IndexName 
        /// defined in the AssayVM, not the Name.
        /// </summary>
        public string AssayIndexName { get; set; }
        /// <summary>
        /// Kept as a string, not a number.
        /// </summary>
        public string MeanCtValue { get; set; }
        public bool DetectedSignal { get; set; }
        public bool ExpectedSignal { get; set; }
    }
}
