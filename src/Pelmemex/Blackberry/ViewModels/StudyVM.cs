/*
 * View model for a whole study or project. It holds file and save state, study and contact
 * details, QC performer and reviewer, comments, timestamps, users, chip runs, events, sample
 * handling flags, normalization settings, progress and counts, manifests, the sample dataset and
 * warnings.
 */
using PrilaLix;
using Pelmemex.Blackberry.ViewModels;
using System;
using System.Collections.Generic;

namespace Pelmemex.Blackberry.ViewModels
{
    public class StudyVM
    {
        #region Project Properties
        public Guid Guid { get; set; }
        public bool IsSaved { get; set; }
        public string FilePath { get; set; }
        public bool IsPart11 { get; set; }
        public string StudyName { get; set; }
        public string SampleType { get; set; }
        public PanelType PanelType { get; set; }
        public string CustomerName { get; set; }
        public string CustomerEmail { get; set; }
        public string AnalysisLabName { get; set; }
        public string AnalysisLabEmail { get; set; }
        public string BizDevManagerName { get; set; }
        public string BizDevManagerEmail { get; set; }
        public string ReviewerQC { get; set; }
        public string PerformerQC { get; set; }
        public string Comments { get; set; }
        public string ReportComments { get; set; }
        /// <summary>
        /// All three timestamps are nullable.
        /// </summary>
        public DateTime? CreationTime { get; set; }
        public DateTime? ModificationTime { get; set; }
        public DateTime? ReportGenerationTime { get; set; }
        public List<string> Users { get; set; }
        public bool IsModified { get; set; }
        /// <summary>
        /// ChipRuns is an IEnumerable; GetChipRunVMFromOlink returns a List that can fill it.
        /// </summary>
        public IEnumerable<ChipRunVM> ChipRuns { get; set; }
        public IEnumerable<EventLogVM> Events { get; set; }
        public bool SamplesRandomized { get; set; }
        public bool SampleIDsAnonymized { get; set; }
        public bool SuppressQC { get; set; }
        public string DataDisplayNPX { get; set; }
        public string DefaultNormalizationMethod { get; set; }
        public List<string> ValidNormalizationMethods { get; set; }
        public int StudyProgress { get; set; }
        public int RunCount { get; set; }
        public int PlateCount { get; set; }
        public int PanelCount { get; set; }
        /// <summary>
        /// Manifests are held as PrilaLix objects, the same type AutoAssignPlateManifest scores
        /// through the project.
        /// </summary>
        public List<PrilaLix.SamplePlateManifest> SamplePlateManifests { get; set; }
        /// <summary>
        /// SampleDataset holds only sample Guids, not SampleDatasetVM rows.
        /// </summary>
        public List<Guid> SampleDataset { get; set; }
        public bool StoreChipRunData { get; set; }
        public bool SortSamplesByRow { get; set; }
        /// <summary>
        /// NotifyNormalization defaults to true, while every other bool here starts false.
        /// </summary>
        public bool NotifyNormalization { get; set; } = true;
        public string ProjectWarnings { get; set; }
        #endregion
    }
}
