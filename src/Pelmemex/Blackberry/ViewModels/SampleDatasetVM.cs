/*
 * Flat view model linking one sample to its run, plate and panel by name and Guid, with its well,
 * type, flag and annotations.
 */
using System;
using System.Collections.Generic;

namespace Pelmemex.Blackberry.ViewModels
{
    public class SampleDatasetVM
    {
        public Guid SampleGuid { get; set; }
        public string SampleName { get; set; }
        public string SampleType { get; set; }
        public bool SampleFlagged { get; set; }
        public string RunName { get; set; }
        public Guid RunGuid { get; set; }
        public string PlateName { get; set; }
        public Guid PlateGuid { get; set; }
        public string PanelName { get; set; }
        public int PanelVersion { get; set; }
        public Guid PanelGuid { get; set; }
        public string PlateWell { get; set; }
        /// <summary>
        /// Annotations starts as an empty dictionary, so it can be filled without a null check.
        /// </summary>
        public Dictionary<string, string> Annotations { get; set; } = new Dictionary<string, string>();
    }
}
