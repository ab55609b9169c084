/*
 * Holds the inputs for importing one run file: path, notes, IFC barcode, panel, and sample and
 * assay IFC mappings. It also holds two sets of run name, sample plate layout and manifest,
 * alongside the runSplitedIn2 flag. Every Guid except PanelGUID is nullable.
 */
using System;

namespace Pelmemex.Blackberry.ViewModels
{
    public class ImportRunFileData
    {
        public string FilePath { get; set; }
        public string? IFCBarcode { get; set; }
        public string RunNotes { get; set; }
        public Guid PanelGUID { get; set; }
        public Guid? SamplePlateIFCMappingGuid { get; set; }
        public Guid? AssayPlateIFCMappingGuid { get; set; }
        public string? Run1Name { get; set; }
        public Guid? SamplePlate1LayoutGuid { get; set; }
        public Guid? SamplePlate1ManifestGuid { get; set; }
        public string? Run2Name { get; set; }
        public Guid? SamplePlate2LayoutGuid { get; set; }
        public Guid? SamplePlate2ManifestGuid { get; set; }
        public bool runSplitedIn2 { get; set; }
    }
}
