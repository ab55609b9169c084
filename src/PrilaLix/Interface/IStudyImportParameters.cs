/*
 * Declares the settable inputs for a study import: run info, selected panel, and assay and sample
 * plate mappings.
 */
using PrilaLix.Import;
using PrilaLix.NPXSig.Data;

namespace PrilaLix.Interface
{
    public interface IStudyImportParameters
    {
        RunInfo RunInfo { get; set; }
        Panel SelectedPanel { get; set; }
        IFCMapping AssayPlateMapping { get; set; }
        IFCMapping SamplePlateMapping { get; set; }
    }
}
