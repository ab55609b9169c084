/*
 * Declares application data: QC controls, plate sample templates, sample and assay plate mappings
 * and panels as settable sequences, plus a settable flag and a getter-only Func<bool>.
 */
using PrilaLix.Import;
using System;
using System.Collections.Generic;

namespace PrilaLix.Interface
{
    public interface IAppData
    {
        IEnumerable<IQCControl> qCControls { get; set; }

        IEnumerable<PlateSampleTemplate> allPlateSampleTemplates { get; set; }

        IEnumerable<IFCMapping> samplePlateIFCMappings { get; set; }
        IEnumerable<IFCMapping> assayPlateIFCMappings { get; set; }
        IEnumerable<Panel> panels { get; set; }

        bool RnDEnalbed { get; set; }

        Func<bool> IsP11User { get; }
    }
}
