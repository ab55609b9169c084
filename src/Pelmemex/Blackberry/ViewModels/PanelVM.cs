/*
 * View model for an assay panel: identity, type, category, detection, control assay names, its
 * assays and flags.
 */
using PrilaLix;
using System;
using System.Collections.Generic;

namespace Pelmemex.Blackberry.ViewModels
{
    public class PanelVM
    {
        
        public Guid Guid { get; set; }
        public int HashCode { get; set; }
        public string Name { get; set; }
        public PanelType PanelType { get; set; }
        public string ShortName { get; set; }
        public int Version { get; set; }
        public string Category { get; set; }
        public string Detection { get; set; }
        public string DetCtrlAssay { get; set; }
        public string IncCtrlAssay { get; set; }
        public string ExtCtrlAssay { get; set; }
        /// <summary>
        /// Assays starts as an empty list, while AssayNames stays null until it is assigned.
        /// </summary>
        public List<AssayVM> Assays { get; set; } = new List<AssayVM>();
        public bool SystemPanel { get; set; }
        public string SourceFile { get; set; }
        public List<string> AssayNames { get; set; }
        public bool CompletedQC { get; set; }
        public bool IsFocusAbsQuant { get; set; }

    }
}
