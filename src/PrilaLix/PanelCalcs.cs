/*
 * For each assay of a panel, finds the lowest and highest LOD reported by the given plates that
 * belong to that panel. The results are stored as MinLOD and MaxLOD on the assay, and assays that
 * no plate reports stay NaN.
 */
using System.Collections.Generic;
using System.Linq;

namespace PrilaLix
{
    public static class PanelCalcs
    {
        public static void CalculateMinMaxLOD(this Panel panel, IEnumerable<Plate> plates)
        {
            SetMinMaxLODToNaN(panel);

            foreach (var plate in plates.Where(plt => plt.Panel == panel))
            {
                if (plate.LOD != null)
                {
                    foreach (var kvp in plate.LOD)
                    {
                        UpdateMinMaxLodForEachKvp(plate, kvp);
                    }
                }
            }
        }

        private static void SetMinMaxLODToNaN(Panel panel)
        {
            foreach (var assay in panel.Assays)
            {
                assay.MaxLOD = double.NaN;
                assay.MinLOD = double.NaN;
            }
        }

        private static void UpdateMinMaxLodForEachKvp(Plate plate, KeyValuePair<string, double> kvp) 
        {
            var lod = kvp.Value;
            var assayName = kvp.Key;
            var assay = plate.Panel.Assays.First(ass => ass.ShortName == assayName);

            // The NaN test takes the first value seen, because any comparison with NaN is false.
            // For example, LODs 1.2, 0.8 and 1.5 give MinLOD 0.8 and MaxLOD 1.5.
            if (lod < assay.MinLOD || double.IsNaN(assay.MinLOD))
            {
                assay.MinLOD = lod;
            }

            if (lod > assay.MaxLOD || double.IsNaN(assay.MaxLOD))
            {
                assay.MaxLOD = lod;
            }
        }
    }
}
