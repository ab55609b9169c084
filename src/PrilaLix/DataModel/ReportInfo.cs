using System;

namespace PrilaLix.DataModel
{
    /// <summary>
    /// A class to hold report file info, in order to have report id and report template rev when rebuilding report page in GUI
    /// </summary>
    public class ReportInfo
    {
        /// <summary>
        /// Identifiers default to empty rather than null so that a rebuilt report page can read
        /// them without null checks.
        /// </summary>
        public string ReportID { get; set; } = string.Empty;

        public string ReportTemplateVersion { get; set; } = string.Empty;

        /// <summary>
        /// Might be string.Empty when this project file created by remote RnD tools.
        /// Configure something like
        /// "System.Console.WriteLine(@"Missing or wrong config for ReportName <Text>(eg. A or B)</Text> - <OutputFolder>c:\temp</OutputFolder> in KeyPointConfig.xml");" 
        /// into observer,once reportName is string.Empty, means there is missing or wrong config file or report can't get active report name
        /// </summary>
        public string ReportName { get; set; } = string.Empty;
        /// <summary>
        /// Unlike the other path fields, ReportFileFolder has no initializer and may be null.
        /// </summary>
        public string ReportFilePath { get; set; } = string.Empty;

        /// <summary>
        /// Report file folder in network path
        /// </summary>
        public string ReportFileFolder { get; set; }

        /// <summary>
        /// Real file size in byte of the pdf file in network path
        /// </summary>
        public long ReportFileSizeInBytes { get; set; }

        /// <summary>
        /// Number of Study in one panel in the report in the exported proj file.
        /// Must not be "0", at least 1 study per panel
        /// </summary>
        public string StudyID { get; set; } = string.Empty;
    }
}
