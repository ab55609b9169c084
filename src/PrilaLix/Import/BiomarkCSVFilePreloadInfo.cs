/*
 * Groups descriptive values for a run file, its panel, plates, samples, assays and analysis
 * settings as plain auto-properties, with no logic, validation or cross-checks between them.
 */
namespace PrilaLix.Import
{
    public class BiomarkCSVFilePreloadInfo
    {
        /// <summary>
        /// Strings default to null when unset, and nothing here checks that the path or names are
        /// non-empty.
        /// </summary>
        public string FilePath { get; set; }
        public string InputRunName { get; set; }
        public string RunName { get; set; }
        public string RunName2 { get; set; }
        public int PlateCount { get; set; }
        public string RunNotes { get; set; }
        /// <summary>
        /// Typed as Guid, unlike the string mapping identifiers below, so it defaults to Guid.Empty
        /// rather than null.
        /// </summary>
        public System.Guid PanelGUID { get; set; }
        public string PanelShortName { get; set; }
        public string PanelName { get; set; }
        public int PanelVersion { get; set; }
        public bool VersionLocked { get; set; }
        public string SamplePlate1Name { get; set; }
        public string SamplePlate2Name { get; set; }
        public int SampleCount { get; set; }
        public int AssayCount { get; set; }
        public string IFCBarcode { get; set; }
        public string IFCType { get; set; }
        public int LorlemexPanelType { get; set; }
        public bool SamplesAnnotated { get; set; }
        public double QualityThreshold { get; set; }
        public string BaselineCorrectionMethod { get; set; }
        public string CtThresholdMethod { get; set; }
        public bool FileDataIntegrityVerified { get; set; }
        public bool RunSplitedIn2 { get; set; }
        /// <summary>
        /// Held as strings and neither parsed nor checked as GUIDs here.
        /// </summary>
        public string SampleTemplateGuidForPlate { get; set; }
        public string AssayIFCMappingGuid { get; set; }
        public string SampleIFCMappingGuid { get; set; }
        public string PlateWarnings { get; set; }
    }
}
