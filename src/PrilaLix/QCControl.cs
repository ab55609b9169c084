/*
 * Holds a QC control definition: the names of the control and its panel, version numbers, file
 * paths, validation state, and maps from sample type to ControlSampleQC entries keyed by string.
 * Each new instance gets its own GUID.
 */
using Newtonsoft.Json;
using PrilaLix.Interface;
using System;
using System.Collections.Generic;

namespace PrilaLix
{
    public class QCControl : IQCControl
    {
        /// <summary>
        /// Makes a deep copy through a JSON round trip, so the copy shares no serialized objects
        /// with the original. The GUID is then set explicitly so the copy keeps the original's
        /// identity.
        /// </summary>
        public QCControl Clone()
        {
            var cloned = JsonConvert.DeserializeObject<QCControl>(JsonConvert.SerializeObject(this));
            cloned.GUID = GUID;

            return cloned;
        }
        public string Name { get; set; }
        public bool StandardQC { get; set; }
        public string PanelName { get; set; }
        public string PanelShortName { get; set; }
        public double ControlSampleDatafileVersion { get; set; }
        public Guid GUID { get; set; } = Guid.NewGuid();
        public string Comment { get; set; }
        public string SupportsPanelType { get; set; }
        public string FileName { get; set; }
        public string PanelFileName { get; set; }
        public int DatafileVersion { get; set; }
        public Dictionary<ISampleType, Dictionary<string, ControlSampleQC>> ControlSampleQCs { get; set; }
        public bool IsValid { get; set; }
        public bool IsValidated { get; set; }
        public string ValidationText { get; set; }
        public string QCFilePath { get; set; }
    }
}
