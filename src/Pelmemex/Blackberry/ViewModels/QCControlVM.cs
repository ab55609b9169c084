/*
 * View model for a QC control definition, with its panel references, file versions, comment and
 * validation state.
 */
using System;

namespace Pelmemex.Blackberry.ViewModels
{
    public class QCControlVM
    {
        public Guid Guid { get; set; }
        public string Name { get; set; }
        public string? SupportsPanelType { get; set; }
        public double ControlSampleDataFileVersion { get; set; }
        public bool StandardQC { get; set; }
        public string? FileName { get; set; }
        public string? PanelFileName { get; set; }
        public int DatafileVersion { get; set; }
        public string? PanelShortName { get; set; }
        public string? PanelName { get; set; }
        public string? Comment { get; set; }
        /// <summary>
        /// ControlSampleQCs is typed as object, so readers must cast it to whatever type was
        /// stored.
        /// </summary>
        public object ControlSampleQCs { get; set; }
        /// <summary>
        /// IsValid and IsValidated both start false, and ValidationText is null until set.
        /// </summary>
        public bool IsValid { get; set; } = false;
        public bool IsValidated { get; set; } = false;
        public string? ValidationText { get; set; }
    }
}
