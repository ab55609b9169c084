using OfficeOpenXml;
using System.Collections.Generic;

namespace PrilaLix.Export
{
    /// <summary>
    /// Options for a measurement data export; the collections start empty so they are never null
    /// unless set to null.
    /// </summary>
    public class ExportDataConfig
    {
        public string? Version { get; set; }
        public string? UserName { get; set; }
        public IEnumerable<Panel> Panels {get;set;} = new List<Panel>();
        public IEnumerable<Plate> Plates {get;set;} = new List<Plate>();
        
        ///// <summary>
        ///// samples are found based on the samples in the plates, unless selected samples is set
        ///// </summary>
        public IEnumerable<Sample> Samples {get;set;} = new List<Sample>();
        /// <summary>
        /// Values are exported as NPX values unless another display type is chosen.
        /// </summary>
        public DisplayType DisplayType {get;set;} = DisplayType.NPXValue;
        public bool ExportPercentages {get;set;} = true;
        public bool WriteBOM { get; set; } = true;
    }
}
