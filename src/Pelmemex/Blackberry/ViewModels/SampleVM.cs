/*
 * View model for one sample. It holds its names and ID, type, plate row, column and well, chip
 * chamber and IFC inlet, data points, annotations, and flag and failure states.
 */
using System;
using System.Collections.Generic;

namespace Pelmemex.Blackberry.ViewModels
{
    public class SampleVM
    {
        public Guid Guid { get; set; }
        public string Name { get; set; }
        public string OriginalName { get; set; }
        public string Id { get; set; }
        public string SampleType { get; set; }
        public int PlateRow { get; set; }
        public int PlateColumn { get; set; }
        public int ChipChamber { get; set; }
        public int IFCInlet { get; set; }
        public string PlateWell { get; set; }
        /// <summary>
        /// DataPoints and Annotations start empty, while FailedReason is null until set.
        /// </summary>
        public List<DataPointVM> DataPoints { get; set; } = new List<DataPointVM>();
        public Dictionary<string, string> Annotations { get; set; } = new Dictionary<string, string>();
        public bool Flagged { get; set; }
        public bool RemovedFlagged { get; set; }
        public bool Failed { get; set; }
        public string FailedReason { get; set; }
        public bool UserFailed { get; set; }
    }
}
