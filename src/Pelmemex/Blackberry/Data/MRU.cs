/*
 * Describes one recently opened study: its name, path, open time and counts, all mutable, with the
 * counts starting at zero.
 */
using System;

namespace Pelmemex.Blackberry.Data {
	public class MRU {
		public string? StudyName { get; set; }
		public string? FilePath { get; set; }
		public bool IsPart11 { get; set; }
		public DateTime? Opened { get; set; }
		public int panelCount { get; set; } = 0;
		public int plateCount { get; set; } = 0;
		public int runCount { get; set; } = 0;
		public int progress { get; set; } = 50; //initial %completed progress is set @50%
	}
}
