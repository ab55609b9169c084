/*
 * Builds a table of plate, well and sample IDs with one extra column per custom annotation key,
 * and writes it to a "Manifest" worksheet in the Excel workbook at the given path through EPPlus.
 * The panel overload picks the project's plates by panel GUID and hands them to the plate
 * overload. That overload walks the samples actually on each plate and joins annotations from the
 * plate's linked manifest by well position. ExportSamplePlateManifests instead reads the project's
 * stored manifests directly, optionally narrowed to the given plate names.
 */
using OfficeOpenXml;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace PrilaLix.Export
{
    public static class ExportManifestData
    {
        /// <summary>
        /// Select manifest for a given panel plates
        /// </summary>
        /// <param name="project"></param>
        /// <param name="path"></param>
        /// <param name="selectedPanel"></param>
        /// <param name="selectSamples"></param>
        public static void ExportSampleManifest(this Project project, string path, Panel selectedPanel, IEnumerable<Sample> selectSamples)
        {
            // Plates are matched on the panel's GUID rather than by reference, and the DataTable
            // returned by the called overload is discarded here.
            project.ExportSampleManifest(path, project.Plates.Where(x => x.Panel.GUID == selectedPanel.GUID), selectSamples);
        }
        
        /// <summary>
        /// Exports a manifest of the associated sample well and id of a project
        /// </summary>
        /// <param name="project"></param>
        /// <param name="path"></param>
        /// <param name="selectedPlates"></param>
        /// <param name="selectSamples"></param>
        public static DataTable ExportSampleManifest(this Project project, string path, IEnumerable<Plate> selectedPlates, IEnumerable<Sample> selectSamples)
        {
            DataTable dt = new DataTable("Manifest");
            dt.Columns.Add(new DataColumn("PlateID"));
            dt.Columns.Add(new DataColumn("WellID"));
            dt.Columns.Add(new DataColumn("SampleID"));

            // Only manifests linked to the chosen plates contribute annotation columns; plates
            // whose link is Guid.Empty are skipped.
            IEnumerable<Guid> plateManifestGuids = selectedPlates.Where(x => x.SamplePlateManifestGUID != Guid.Empty).Select(x => (Guid)x.SamplePlateManifestGUID!).Distinct();

            // Distinct is needed because DataTable rejects a second column with the same name,
            // which would happen when several manifests share a key; sorting puts the extra
            // columns in alphabetical order after the three fixed ones.
            foreach(string c in project.SamplePlateManifests.Where(x => plateManifestGuids.Contains(x.GUID)).SelectMany(x => x.CustomAnnotations).Distinct().OrderBy(x => x))
            {
                dt.Columns.Add(new DataColumn(c));
            }

            foreach(Plate plate in selectedPlates)
            {
                IEnumerable<Sample> samples = plate.Samples.Select(x => x.Value);
                // A null or empty selection keeps every sample on the plate.
                if(selectSamples != null && selectSamples.Any())
                {
                    samples = samples.Where(x => selectSamples.Contains(x));
                }
                // A plate without a matching manifest still gets rows, but only the three fixed
                // columns are filled and its annotation cells stay empty.
                SamplePlateManifest? plateManifest = project.SamplePlateManifests.FirstOrDefault(x => x.GUID == plate.SamplePlateManifestGUID);
                if(plateManifest != null)
                {
                    foreach(Sample sample in samples)
                    {
                        DataRow r = dt.NewRow();
                        r["PlateID"] = plate.Name;
                        r["WellID"] = sample.PlatePosition.WellId;
                        r["SampleID"] = sample.Name;

                        // The annotation is found by the sample's row and column on the plate, not
                        // by sample name; a well with no definition keeps blank annotation cells.
                        SampleManifestAnnotation? annotation = plateManifest.SampleDefinitions.FirstOrDefault(x => x.WellColumn == sample.PlatePosition.Column && x.WellRow == sample.PlatePosition.Row);
                        if(annotation != null)
                        {
                            foreach(KeyValuePair<string, string> pair in annotation.CustomAnnotations)
                            {
                                r[pair.Key] = pair.Value;
                            }
                        }

                        dt.Rows.Add(r);
                    }
                }
                else
                {
                    foreach (Sample sample in samples)
                    {
                        DataRow r = dt.NewRow();
                        r["PlateID"] = plate.Name;
                        r["WellID"] = sample.PlatePosition.WellId;
                        r["SampleID"] = sample.Name;

                        dt.Rows.Add(r);
                    }
                }
            }

            // Adding a worksheet named "Manifest" to a workbook that already has one throws in
            // EPPlus, so the sheet of an earlier export to this path is removed first.
            using (ExcelPackage Ep = new ExcelPackage(new FileInfo(path)))
            {
                if (Ep.Workbook.Worksheets["Manifest"] != null) Ep.Workbook.Worksheets.Delete("Manifest");
                // LoadFromDataTable writes a header row and then the data rows from the sheet's
                // first cell, formatted as a table with the Light8 style.
                _ = Ep.Workbook.Worksheets.Add("Manifest").Cells.LoadFromDataTable(dt, PrintHeaders: true, OfficeOpenXml.Table.TableStyles.Light8);
                // Saving writes the workbook back to the same path.
                Ep.Save();
            }

            return dt;
        }


        public static void ExportSamplePlateManifests(this Project project, string path, List<string> plateNames)
        {
            DataTable dt = new DataTable("Manifest");
            dt.Columns.Add(new DataColumn("PlateID"));
            dt.Columns.Add(new DataColumn("WellID"));
            dt.Columns.Add(new DataColumn("SampleID"));

            IEnumerable<SamplePlateManifest> plateManifests = project.SamplePlateManifests;
            // A null or empty name list exports every manifest in the project.
            if (plateNames != null && plateNames.Count > 0) { 
                plateManifests = project.SamplePlateManifests.Where(x => plateNames.Contains(x.PlateID));
            }

            foreach (string c in plateManifests.SelectMany(x => x.CustomAnnotations).Distinct().OrderBy(x => x).ToList())
            {
                dt.Columns.Add(new DataColumn(c));
            }

            foreach (SamplePlateManifest plateManifest in plateManifests)
            {
                // Rows come from the manifest's own definitions, so a well listed in the manifest
                // is exported even if no sample on a plate sits there, unlike
                // ExportSampleManifest.
                foreach (SampleManifestAnnotation sample in plateManifest.SampleDefinitions)
                {
                    DataRow r = dt.NewRow();
                    r["PlateID"] = plateManifest.PlateID;
                    r["WellID"] = sample.Well;
                    r["SampleID"] = sample.SampleID;

                    foreach (KeyValuePair<string, string> pair in sample.CustomAnnotations)
                    {
                        r[pair.Key] = pair.Value;
                    }

                    dt.Rows.Add(r);
                }
            }

            using (ExcelPackage Ep = new ExcelPackage(new FileInfo(path)))
            {
                // The existing Manifest sheet is replaced in the same way as in
                // ExportSampleManifest, so other sheets in the file are left as they were.
                if (Ep.Workbook.Worksheets["Manifest"] != null) Ep.Workbook.Worksheets.Delete("Manifest");
                _ = Ep.Workbook.Worksheets.Add("Manifest").Cells.LoadFromDataTable(dt, PrintHeaders: true, OfficeOpenXml.Table.TableStyles.Light8);
                Ep.Save();
            }
        }
    }
}
