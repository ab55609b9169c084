/*
 * Holds export choices as a mutable settings bag whose initializers are the defaults. Samples,
 * sample controls and assays start on, while plate controls, control assays, QC data and CV start
 * off.
 */
namespace Pelmemex.Blackberry.Data {
	public class ExportDataSettings {
		public string ExportDataRadio { get; set; } = "All";
		public int ExportFormatRadio { get; set; } = 1;
		public string ExportFileType { get; set; } = "1";
		public bool ExportSamples { get; set; } = true;
		public bool ExportSampleControls { get; set; } = true;
		public bool ExportAssays { get; set; } = true;
		public string DataDisplayType { get; set; } = "NPXValue";
		public bool ExportPlateControls { get; set; } = false;
		public bool ExportControlAssays { get; set; } = false;
		public bool ExportQCData { get; set; } = false;
		public bool ExportCV { get; set; } = false;
		public string? ExportDecimal { get; set; } = ".";
		public string? ExportSeperator { get; set; } = ";";
		/// <summary>
		/// The custom separator and decimal start equal to the export ones, ";" and ".".
		/// </summary>
		public string? CustomSeperator { get; set; } = ";";
		public string? CustomDecimal { get; set; } = ".";
	}
}
