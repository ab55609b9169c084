/*
 * Holds export settings as plain mutable properties: output format and layout, which sample,
 * control and assay groups to include, field and decimal separators, and flags for QC deviation,
 * CV and column enforcement.
 */
namespace PrilaLix
{
    public class ExportOptions
    {
        public ExportFormat ExportFormat { get; set; }
        public ExportLayout ExportLayout { get; set; }
        public bool ExportSamples { get; set; }
        public bool ExportControlSamples { get; set; }
        public bool ExportControlAssays { get; set; }
        public bool ExportAssays { get; set; }
        public bool ExportControlsCalibrators { get; set; }
        public string Separator { get; set; }
        public string DecimalSeparator { get; set; }
        public bool ExportQCDeviation { get; set; }
        public bool ExportCV { get; set; }
        public bool EnforceInsightsColumns { get; set; }
    }
}
