/*
 * Describes a plate layout template: identity, name, comment, panel type, well plate number and a
 * system flag, plus its wells, each placed by row and column with a sample type and a
 * quality-control index.
 */
using System;
using System.Collections.Generic;

namespace PrilaLix
{
    public class PlateSampleTemplate
    {
        public Guid Guid { get; set; }
        public string Name { get; set; }
        public string Comment { get; set; }
        public PanelType PanelType { get; set; }
        public int WellPlate { get; set; }
        public bool SystemTemplate { get; set; }
        /// <summary>
        /// Starts as an empty list, so a new template can take wells without a null check.
        /// </summary>
        public List<SampleWellTemplate> SampleWells { get; set; } = new List<SampleWellTemplate>();

        public class SampleWellTemplate
        {
            public int Row { get; set; }
            public int Column { get; set; }
            public string SampleType { get; set; }
            public int QualityControlIndex { get; set; }
        }
    }
}
