/*
 * Holds the reference data an IAppData consumer reads: panels, QC controls, plate sample
 * templates, the IFC mappings for sample and assay plates, and the RnDEnalbed flag. Every member
 * except IsP11User can be replaced after construction. IsP11User stores the caller's delegate
 * without running it, so each call runs the check again.
 */
using System;
using System.Collections.Generic;
using PrilaLix.Interface;
using PrilaLix.Import;

namespace PrilaLix
{
    public class AppData : IAppData
    {
        public IEnumerable<Panel> panels { get; set; }
        public IEnumerable<IQCControl> qCControls { get; set; }
        public IEnumerable<PlateSampleTemplate> allPlateSampleTemplates { get; set; }
        public IEnumerable<IFCMapping> samplePlateIFCMappings { get; set; }
        public IEnumerable<IFCMapping> assayPlateIFCMappings { get; set; }
        public bool RnDEnalbed { get; set; }

        public Func<bool> IsP11User { get; }

        public AppData(Func<bool> auditUserCheckCall, IEnumerable<Panel> panels, IEnumerable<IQCControl> qCControls, IEnumerable<PlateSampleTemplate> allPlateSampleTemplates, IEnumerable<IFCMapping> samplePlateIFCMappings, IEnumerable<IFCMapping> assayPlateIFCMappings, bool rndEnabled)
        {
            this.qCControls = qCControls;
            this.allPlateSampleTemplates = allPlateSampleTemplates;
            this.panels = panels;
            this.samplePlateIFCMappings = samplePlateIFCMappings;
            this.assayPlateIFCMappings = assayPlateIFCMappings;
            RnDEnalbed = rndEnabled;
            this.IsP11User = auditUserCheckCall;
        }


    }
}
