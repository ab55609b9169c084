/*
 * View model for one run or plate. It holds plate and manifest links, lot IDs and barcodes, review
 * and QC state, samples, panel, QC control, LOD values, chip run, replicate names, QC criteria,
 * error and warning text, and signal results.
 */
using PrilaLix;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Pelmemex.Blackberry.ViewModels
{
    public class RunVM
    {
        public Guid Guid { get; set; }
        public Guid PlateManifestGuid { get; set; }
        public string PlateManifestName { get; set; }
        public Guid PlateLayoutGuid { get; set; }
        public string PanelLotID { get; set; }
        public string SamplePlateLotID { get; set; }
        public string SamplePlateBarcode { get; set; }
        public string ReagentPlateBarcode { get; set; }
        public string ReagentPlateName { get; set; }
        public string Name { get; set; }
        public string RerunOfName { get; set; }
        /// <summary>
        /// Reviewed is nullable, unlike every other date-free field here.
        /// </summary>
        public DateTime? Reviewed { get; set; }
        public string ReviewComments { get; set; }
        public bool QcFailed { get; set; }
        public string QcFailedReason { get; set; }
        public string ChipBarcode { get; set; }
        public string PanelName { get; set; }
        public string PlateType { get; set; }
        /// <summary>
        /// AssayIFCChambers stays null until assigned, because it has no initializer.
        /// </summary>
        public int[] AssayIFCChambers { get; set; }
        public List<SampleVM> Samples { get; set; } = new List<SampleVM>();
        /// <summary>
        /// Panel and QCControl are set to null explicitly; ChipRun, QcControlRows and Signal also
        /// default to null. Samples, Lod, the replicate lists and QCCriterias start empty.
        /// </summary>
        public PanelVM Panel { get; set; } = null;
        public QCControlVM QCControl { get; set; } = null;
        /// <summary>
        /// Lod maps a string key to a double value and starts as an empty dictionary.
        /// </summary>
        public Dictionary<string, double> Lod { get; set; } = new Dictionary<string, double>();
        public ChipRunVM ChipRun { get; set; }
        public List<string> SamplePlateReplicates { get; set; } = new List<string>();
        public List<string> CrossPlateReplicates { get; set; } = new List<string>();
        public List<QCCriteriaVM> QCCriterias { get; set; } = new List<QCCriteriaVM>();
        public bool QcReviewComplete { get; set; }
        public string QcReviewCompletedBy { get; set; }
        public string NormalizationMethod { get; set; }
        public string SampleFootprint { get; set; }
        public bool HasAmplificationData { get; set; }
        public bool StoreChipRunData { get; set; }
        public string PlateError { get; set; }
        public bool PlateErrored { get; set; }
        public List<QCControlRow> QcControlRows { get; set; }
        public string PlateWarning { get; set; }
        public SignalVM Signal { get; set; }
    }
}
