/*
 * Declares a QC control contract with file, panel and version details, validation state, and
 * per-sample-type ControlSampleQC tables, together with a small contract for panel short name and
 * versions.
 */
using System.Collections.Generic;

namespace PrilaLix.Interface
{
    public interface IQCControl
    {
        string SupportsPanelType { get; set; }
        string FileName { get; }
        string PanelFileName { get; set; }
        bool StandardQC { get; set; }
        int DatafileVersion { get; set; }
        string Name { get; }
        System.Guid GUID { get; }
        string PanelName { get; }
        string PanelShortName { get; }
        double ControlSampleDatafileVersion { get; }
        string Comment { get; }
        /// <summary>
        /// Keyed first by sample type and then by a string, giving one ControlSampleQC per entry.
        /// </summary>
        Dictionary<ISampleType, Dictionary<string, ControlSampleQC>> ControlSampleQCs { get; }
        bool IsValid { get; set; }
        bool IsValidated { get; set; }
        string ValidationText { get; set; }
        string QCFilePath { get; set; }
        /// <summary>
        /// Returns the concrete QCControl type, not the interface.
        /// </summary>
        QCControl Clone();
    }

    public interface IQCControlPanelInfo
    {
        string PanelShortName { get; set; }
        int PanelVersion { get; set; }
        double ControlSamplePanelVersion { get; set; }
    }
}
