/*
 * Declares three option classes for user, interface and study settings. None of them has behavior,
 * and their defaults come only from the property initializers.
 */
namespace Pelmemex.Blackberry.Data {
	public class UserOptions {
		public int UserLevel { get; set; }
		public bool AdvancedFeaturesEnabled { get; set; }
		public bool DiagnosticFeaturesEnabled { get; set; }
		public string[]? AcceptedLegalAgreements { get; set; }
	}
}

namespace Pelmemex.Blackberry.Data {
	public class InterfaceOptions {
		/// <summary>
		/// Charts default to white, while the theme starts null.
		/// </summary>
		public bool WhiteCharts { get; set; } = true;
		public string? InterfaceTheme { get; set; }
	}
}

namespace Pelmemex.Blackberry.Data {
	public class StudyOptions {
		public string? DefaultNormalizationMethod { get; set; } = "IPCNormalised";
		public bool DefaultSortSamplesByRow { get; set; } = false;
		public bool SamplesRandomized { get; set; } = false;
		public bool SuppressQC { get; set; } = false;
		public string? DataDisplayNPX { get; set; } = "ActualValue";
		/// <summary>
		/// The lab name and email start null until something sets them.
		/// </summary>
		public string? AnalysisLabName { get; set; } = null;
		public string? AnalysisLabEmail { get; set; } = null;
	}
}
