/*
 * Exports a project's finished (Done) plates as a delimited text file or an Excel workbook, chosen
 * by whether the file name ends in ".csv" or ".xlsx". ExportSelectedFormat hands quantified data
 * and the long layout to sibling methods and writes the wide layout itself: one row per sample or
 * control, and one column per assay, grouped by panel. It first sorts the chosen samples into
 * three dictionaries that share one row key. It then writes six header rows, the sample rows and,
 * when assay columns exist, summary rows for assay warnings, detection limits, missing data and
 * normalisation. Each cell is written through a pair of branches, one for a StreamWriter and one
 * for an EPPlus worksheet; only one of them is created per call, and rowIndex and columnIndex keep
 * the worksheet cells in step with the separators written to the text file.
 */
#nullable disable
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using PrilaLix.DataModel;
using OfficeOpenXml;
using OfficeOpenXml.Style;

namespace PrilaLix.Export
{
    public static partial class ExportXLSData
    {
        /// <summary>
        /// Extension method on Project. It throws ArgumentException when no Done plate is left to
        /// export. Exceptions from the three delegated export methods reach the caller unchanged,
        /// because those calls sit outside the try block below. For the wide layout the target file
        /// is created or replaced.
        /// </summary>
        public static void ExportSelectedFormat(this Project project, ExportDataConfig data, string filename, ExportOptions exportOptions)
        {
            //loads plates
            // Only plates in the Done state are exported. A non-empty plate selection in the
            // config replaces the project's plates, and the same Done filter is applied to it.
            IEnumerable<Plate> plates = project.Plates.Where(q => q.State == PlateStateType.Done);
            if (data.Plates.Any())
            {
                plates = data.Plates?.Where(q => q.State == PlateStateType.Done);
            }
            // plates is a lazy LINQ query, so this Count() and every later enumeration re-run the
            // Done filter over the source collection rather than reading a stored list.
            if (plates.Count() < 1)
            {
                throw new ArgumentException("No data to export");
            }

            // Quantified data is checked before the layout, so it never reaches the wide writer
            // below. For every other display type the Long layout goes to ExportLongFormat. Each
            // branch returns, so everything after this point handles only non-quantified data in a
            // layout other than Long.
            if (data.DisplayType == DisplayType.Quantified && exportOptions.ExportLayout == ExportLayout.Long)
            {
                ExportLongFormatQuantified(project, data, filename, exportOptions, plates);
                return;
            }

            if (data.DisplayType == DisplayType.Quantified)
            {
                ExportShortFormatQuantified(project, data, filename, exportOptions, plates);
                return;
            }

            if (exportOptions.ExportLayout == ExportLayout.Long)
            {
                ExportLongFormat(project, data, filename, exportOptions, plates);
                return;
            }


            // From here on displayType is never Quantified, since that case returned above. It
            // decides the sheet name, the type label in row 2, and whether the QC columns and
            // summary rows are written (they are skipped for CtValue).
            var displayType = data.DisplayType;
            // panels fixes the column order: one block of assays per panel, in first-seen order,
            // deduplicated by GUID. samples keeps the first Sample seen for each row key and
            // supplies the row label. sampleDict maps row key to panel ShortName to the Sample
            // that gives that panel's values. plateDict maps row key to Panel to the plate that
            // supplied the row, and feeds the Plate ID and QC columns.
            var panels = new List<Panel>();
            var samples = new Dictionary<string, Sample>();
            var sampleDict = new Dictionary<string, Dictionary<string, Sample>>();
            var plateDict = new Dictionary<string, Dictionary<Panel, Plate>>();

            // Either sWriter is set (for ".csv") or worksheet is set (for ".xlsx"), never both.
            // Every write tests for null, so a file name with neither ending runs the whole method
            // without producing output. The EndsWith tests are case-sensitive, so ".CSV" does not
            // match.
            StreamWriter sWriter = null;
            FileInfo existingFile = null;
            ExcelPackage package = null;
            ExcelWorksheet worksheet = null;


            // Both colours affect only the Excel output. Cells below the LOD get underLODColor as
            // a solid fill, and cells whose value is NoData get failedDataBackgroundColor.
            Color underLODColor = ColorExtension.UnderLODColor;
            Color failedDataBackgroundColor = ColorExtension.FailedDataBackgroundColor;

            // A new NumberFormatInfo starts from culture-independent defaults, and only its
            // decimal separators are replaced. Every explicit "0.00000" format below therefore
            // prints five decimals with the configured separator; for example, 1.234567 with ","
            // as separator gives "1,23457". The same object goes into DisplaySettings for the
            // datapoint values.
            NumberFormatInfo numberFormatInfo = new NumberFormatInfo();
            numberFormatInfo.NumberDecimalDigits = 5;
            numberFormatInfo.NumberDecimalSeparator = exportOptions.DecimalSeparator;
            numberFormatInfo.CurrencyDecimalSeparator = exportOptions.DecimalSeparator;
            numberFormatInfo.PercentDecimalSeparator = exportOptions.DecimalSeparator;


            // With a panel or plate selection in the config, the panels come from data.Panels when
            // that is given, otherwise from the exported plates. A selected panel that has no
            // exported plate still gets its header columns, which stay empty in every data row.
            // Without any selection, the else branch builds the same dictionaries from the plates
            // alone.
            if (data.Panels.Any() || data.Plates.Any())
            {
                IEnumerable<Panel> panelsInput = data.Panels;
                if (!data.Panels.Any())
                {
                    panelsInput = plates.Select(q => q.Panel).Distinct();
                }

                foreach (var p in panelsInput)
                {
                    if (!panels.Any(q => q.GUID == p.GUID))
                    {
                        panels.Add(p);
                    }
                    // The counter is created once per panel, so numbering runs across all of that
                    // panel's plates and restarts for the next panel. For example, two "CTRL"
                    // wells on each of two plates of panel A become CTRL 1 to CTRL 4. Panel B's
                    // first plate then gives CTRL 1 and CTRL 2 again, and those join A's first two
                    // rows.
                    var controlCounter = new Dictionary<string, int>();
                    // Plates are matched to the panel by GUID, so a Panel object taken from the
                    // config still finds plates that carry a different instance of the same panel.
                    foreach (var pl in plates.Where(q => q.Panel.GUID == p.GUID))
                    {
                        if (data.Plates.Any())
                        {
                            if (!data.Plates.Any(q => q.GUID == pl.GUID))
                            {
                                continue;
                            }
                        }
                        // Samples are gathered by type group: controls, calibrators and negative
                        // controls first, then QC, then real samples, each group in the plate's
                        // sorted order. This order decides which Sample is seen first for each row
                        // key and the order in which keys are added.
                        var selectedSamples = new List<Sample>();
                        if (exportOptions.ExportControlsCalibrators)
                        {
                            selectedSamples.AddRange(pl.GetSortedSamples(project.SortSamplesByRow).Where(q => q.Type == SampleType.Control || q.Type == SampleType.Calibrator || q.Type == SampleType.NegCtrl));
                        }
                        if (exportOptions.ExportControlSamples)
                        {
                            selectedSamples.AddRange(pl.GetSortedSamples(project.SortSamplesByRow).Where(q => q.Type == SampleType.QC));
                        }
                        if (exportOptions.ExportSamples)
                        {
                            selectedSamples.AddRange(pl.GetSortedSamples(project.SortSamplesByRow).Where(q => q.Type == SampleType.Sample));
                        }
                        foreach (var s in selectedSamples)
                        {
                            // Real samples keep their plain name as row key, so a name that occurs
                            // on several plates of a panel shares one row. Only the first plate's
                            // sample is kept, because later ones fail the ContainsKey checks.
                            // Other types get the panel's running number appended; the third
                            // "CTRL" seen in a panel becomes "CTRL 3".
                            var plateName = s.Name;
                            if (s.Type != SampleType.Sample)
                            {
                                if (controlCounter.ContainsKey(s.Name))
                                {
                                    controlCounter[s.Name] += 1;
                                }
                                else
                                {
                                    controlCounter.Add(s.Name, 1);
                                }
                                plateName = $"{s.Name} {controlCounter[s.Name]:d}";
                            }
                            // Only the first Sample for a key is kept. Its name labels the row and
                            // is later used to look the sample up on each panel's plate for the QC
                            // columns.
                            if (!samples.ContainsKey(plateName))
                            {
                                samples.Add(plateName, s);
                            }
                            Dictionary<Panel, Plate> plateDictEntry;
                            if (!plateDict.ContainsKey(plateName))
                            {
                                plateDictEntry = new Dictionary<Panel, Plate>();
                                plateDict.Add(plateName, plateDictEntry);
                            }
                            else
                            {
                                plateDictEntry = plateDict[plateName];
                            }
                            // For a given key, the first plate of a panel wins. Later plates of
                            // the same panel with that key are ignored here, and sampleDict below
                            // follows the same rule.
                            if (!plateDictEntry.ContainsKey(pl.Panel))
                            {
                                plateDictEntry.Add(pl.Panel, pl);
                            }

                            Dictionary<string, Sample> panelDictEntry;
                            if (!sampleDict.ContainsKey(plateName))
                            {
                                panelDictEntry = new Dictionary<string, Sample>();
                                sampleDict.Add(plateName, panelDictEntry);
                            }
                            else
                            {
                                panelDictEntry = sampleDict[plateName];
                            }
                            // This level is keyed by the panel's ShortName, while plateDict uses
                            // the Panel itself. The data loop later looks values up by ShortName
                            // and plates by Panel.
                            if (!panelDictEntry.ContainsKey(pl.Panel.ShortName))
                            {
                                panelDictEntry.Add(pl.Panel.ShortName, s);
                            }

                        }
                    }
                }
            }
            else
            {
                // Same grouping as the branch above, for an export with no panel or plate
                // selection: every panel of the exported plates and all of its plates.
                foreach (var p in plates.Select(q => q.Panel).Distinct())
                {
                    if (!panels.Any(q => q.GUID == p.GUID))
                    {
                        panels.Add(p);
                    }
                    var controlCounter = new Dictionary<string, int>();
                    foreach (var pl in plates.Where(q => q.Panel.GUID == p.GUID))
                    {
                        var selectedSamples = new List<Sample>();
                        if (exportOptions.ExportControlsCalibrators)
                        {
                            selectedSamples.AddRange(pl.GetSortedSamples(project.SortSamplesByRow).Where(q => q.Type == SampleType.Control || q.Type == SampleType.Calibrator || q.Type == SampleType.NegCtrl));
                        }
                        if (exportOptions.ExportControlSamples)
                        {
                            selectedSamples.AddRange(pl.GetSortedSamples(project.SortSamplesByRow).Where(q => q.Type == SampleType.QC));
                        }
                        if (exportOptions.ExportSamples)
                        {
                            selectedSamples.AddRange(pl.GetSortedSamples(project.SortSamplesByRow).Where(q => q.Type == SampleType.Sample));
                        }
                        foreach (var s in selectedSamples)
                        {
                            var plateName = s.Name;
                            if (s.Type != SampleType.Sample)
                            {
                                if (controlCounter.ContainsKey(s.Name))
                                {
                                    controlCounter[s.Name] += 1;
                                }
                                else
                                {
                                    controlCounter.Add(s.Name, 1);
                                }
                                plateName = $"{s.Name} {controlCounter[s.Name]:d}";
                            }
                            if (!samples.ContainsKey(plateName))
                            {
                                samples.Add(plateName, s);
                            }
                            Dictionary<Panel, Plate> plateDictEntry;
                            if (!plateDict.ContainsKey(plateName))
                            {
                                plateDictEntry = new Dictionary<Panel, Plate>();
                                plateDict.Add(plateName, plateDictEntry);
                            }
                            else
                            {
                                plateDictEntry = plateDict[plateName];
                            }
                            if (!plateDictEntry.ContainsKey(pl.Panel))
                            {
                                plateDictEntry.Add(pl.Panel, pl);
                            }

                            Dictionary<string, Sample> panelDictEntry;
                            if (!sampleDict.ContainsKey(plateName))
                            {
                                panelDictEntry = new Dictionary<string, Sample>();
                                sampleDict.Add(plateName, panelDictEntry);
                            }
                            else
                            {
                                panelDictEntry = sampleDict[plateName];
                            }
                            if (!panelDictEntry.ContainsKey(pl.Panel.ShortName))
                            {
                                panelDictEntry.Add(pl.Panel.ShortName, s);
                            }
                        }
                    }
                }
            }

            FileStream fileStream = null;
            try
            {
                // File.Create replaces any existing file of that name. A StreamWriter built on a
                // stream without an encoding writes UTF-8 with no byte order mark, which is why
                // the mark is written by hand below when requested.
                if (filename.EndsWith(".csv"))
                {
                    fileStream = File.Create(filename);
                    sWriter = new StreamWriter(fileStream);
                }
                // Both counters are 1-based, matching EPPlus cell addressing. columnIndex goes
                // back to 1 at the start of every row, and only the worksheet branches read the
                // counters.
                int rowIndex = 1;
                int columnIndex = 1;
                string separator = exportOptions.Separator;
                if (filename.EndsWith(".xlsx"))
                {
                    // EPPlus starts an empty package that is saved to this FileInfo; the file on
                    // disk is deleted just before saving (see below).
                    existingFile = new FileInfo(filename);
                    package = new ExcelPackage();
                    // The sheet is named "Ct Data" for Ct values and "Npx Data" for both NPX
                    // display types.
                    worksheet = package.Workbook.Worksheets.Add(displayType == DisplayType.CtValue ? "Ct Data" : "Npx Data");
                }
                if (data.WriteBOM && sWriter != null)
                {
                    // Written through the UTF-8 writer, U+FEFF becomes the UTF-8 byte order mark
                    // at the start of the file. It applies to CSV output only.
                    sWriter.Write("\uFEFF");
                }
                // Row 1 holds the project name in column 1, left empty when the name is null, and
                // the program signature with the config's version in column 2. The CSV separator
                // is written even without a name, so the signature always stays in the second
                // field.
                if (project.Name != null)
                {
                    if (worksheet != null)
                    {
                        worksheet.Cells[rowIndex, columnIndex].Value = project.Name;
                        worksheet.Cells[rowIndex, columnIndex].Style.Numberformat.Format = "@";
                    }
                    else if (sWriter != null)
                    {
                        sWriter.Write(QS(separator, project.Name));
                    }
                }

                columnIndex++;
                if (worksheet != null)
                {
                    worksheet.Cells[rowIndex, columnIndex].Value = "Lorlemex NPX Signature " + data.Version;
                    worksheet.Cells[rowIndex, columnIndex].Style.Numberformat.Format = "@";
                }
                if (sWriter != null)
                {
                    sWriter.Write(separator);
                }
                if (sWriter != null)
                {
                    sWriter.Write("Lorlemex NPX Signature " + data.Version);
                }

                columnIndex = 1;
                rowIndex++;
                if (sWriter != null)
                {
                    sWriter.WriteLine();
                }

                // Row 2 names the kind of values in the sheet, one label per display type.
                switch (displayType)
                {
                    case DisplayType.NPXValue:
                        if (worksheet != null)
                        {
                            worksheet.Cells[rowIndex, columnIndex].Value = "NPX data";
                            worksheet.Cells[rowIndex, columnIndex].Style.Numberformat.Format = "@";
                        }

                        if (sWriter != null)
                        {
                            sWriter.WriteLine(displayType == DisplayType.NPXValue ? "NPX data" : "Quantified data");
                        }

                        break;

                    case DisplayType.NPXLinear:
                        if (worksheet != null)
                        {
                            worksheet.Cells[rowIndex, columnIndex].Value = "Linear NPX data";
                            worksheet.Cells[rowIndex, columnIndex].Style.Numberformat.Format = "@";
                        }
                        if (sWriter != null)
                        {
                            sWriter.WriteLine("Linear NPX data");
                        }

                        break;

                    case DisplayType.CtValue:
                        if (worksheet != null)
                        {
                            worksheet.Cells[rowIndex, columnIndex].Value = "Ct data";
                            worksheet.Cells[rowIndex, columnIndex].Style.Numberformat.Format = "@";
                        }
                        if (sWriter != null)
                        {
                            sWriter.WriteLine("Ct data");
                        }

                        break;
                }
                // Row 3 repeats each panel's name and version above every column that belongs to
                // that panel, so the column groups can be told apart. It gives one cell per assay
                // column, then one per panel for Plate ID, one per panel for QC Warning and two
                // per panel for QC deviation. The last two groups appear only for non-Ct data.
                rowIndex++;
                columnIndex = 1;
                if (worksheet != null)
                {
                    worksheet.Cells[rowIndex, columnIndex].Value = "Panel";
                    worksheet.Cells[rowIndex, columnIndex].Style.Numberformat.Format = "@";
                }
                if (sWriter != null)
                {
                    sWriter.Write("Panel");
                }

                if (sWriter != null)
                {
                    sWriter.Write(separator);
                }

                columnIndex++;
                if (exportOptions.ExportAssays || exportOptions.ExportControlAssays)
                {
                    foreach (var panel in panels)
                    {
                        // This count uses the InternalControl flag, while the Assay, Uniprot ID
                        // and LorlemexID rows list ApplyFilter(panel.Assays, exportOptions). Both
                        // must give the same number per panel, or the panel names drift against
                        // the assay columns. For example, 90 regular and 2 control assays with
                        // only ExportAssays set give 90 columns; with both options set they give
                        // 92.
                        int assayCount = 0;
                        if (exportOptions.ExportAssays)
                        {
                            assayCount = panel.Assays.Count(q => q.InternalControl == false);
                        }
                        if (exportOptions.ExportControlAssays)
                        {
                            assayCount += panel.Assays.Count(q => q.InternalControl);
                        }
                        for (int j = 0; j < assayCount; j++)
                        {
                            if (sWriter != null)
                            {
                                sWriter.Write($"{panel.Name}(v.{panel.Version})");
                            }

                            if (sWriter != null)
                            {
                                sWriter.Write(separator);
                            }

                            if (worksheet != null)
                            {
                                worksheet.Cells[rowIndex, columnIndex].Value = $"{panel.Name}(v.{panel.Version})";
                                worksheet.Cells[rowIndex, columnIndex].Style.Numberformat.Format = "@";
                            }

                            columnIndex++;
                        }
                    }
                }
                // One Plate ID column per panel, in panel order. The data rows fill these columns
                // from plateDict.
                foreach (var panel in panels)
                {
                    if (sWriter != null)
                    {
                        sWriter.Write($"{panel.Name}(v.{panel.Version})");
                    }
                    if (sWriter != null)
                    {
                        sWriter.Write(separator);
                    }
                    if (worksheet != null)
                    {
                        worksheet.Cells[rowIndex, columnIndex].Value = $"{panel.Name}(v.{panel.Version})";
                        worksheet.Cells[rowIndex, columnIndex].Style.Numberformat.Format = "@";
                    }
                    columnIndex++;
                }
                // The QC Warning and QC deviation groups exist only for non-Ct data. The Assay
                // row, the Uniprot row and the data rows use the same condition, so every row has
                // the same number of columns.
                if (displayType != DisplayType.CtValue)
                {
                    foreach (var panel in panels)
                    {
                        if (worksheet != null)
                        {
                            worksheet.Cells[rowIndex, columnIndex].Value = $"{panel.Name}(v.{panel.Version})";
                            worksheet.Cells[rowIndex, columnIndex].Style.Numberformat.Format = "@";
                        }
                        columnIndex++;

                        if (sWriter != null)
                        {
                            sWriter.Write($"{panel.Name}(v.{panel.Version})");
                        }
                        if (sWriter != null)
                        {
                            sWriter.Write(separator);
                        }
                    }
                    // Each panel gets two deviation columns. The Excel side advances one column
                    // inside the worksheet branch and one after it, while the CSV side writes two
                    // name-plus-separator pairs.
                    if (exportOptions.ExportQCDeviation)
                    {
                        foreach (var panel in panels)
                        {
                            if (worksheet != null)
                            {
                                worksheet.Cells[rowIndex, columnIndex].Value = $"{panel.Name}(v.{panel.Version})";
                                worksheet.Cells[rowIndex, columnIndex].Style.Numberformat.Format = "@";
                                columnIndex++;

                                worksheet.Cells[rowIndex, columnIndex].Value = $"{panel.Name}(v.{panel.Version})";
                                worksheet.Cells[rowIndex, columnIndex].Style.Numberformat.Format = "@";
                            }
                            columnIndex++;

                            if (sWriter != null)
                            {
                                sWriter.Write($"{panel.Name}(v.{panel.Version})");
                            }
                            if (sWriter != null)
                            {
                                sWriter.Write(separator);
                            }
                            if (sWriter != null)
                            {
                                sWriter.Write($"{panel.Name}(v.{panel.Version})");
                            }
                            if (sWriter != null)
                            {
                                sWriter.Write(separator);
                            }
                        }
                    }
                }
                // This extra separator adds an empty trailing field to the CSV panel row, on top
                // of the separator each cell already wrote.
                if (sWriter != null)
                {
                    sWriter.Write(separator);
                }

                if (sWriter != null)
                {
                    sWriter.WriteLine();
                }

                columnIndex = 1;
                rowIndex++;

                // Row 4 lists the assay ShortNames, then the headings for the per-panel Plate ID,
                // QC Warning and QC deviation columns. Every later row follows this column layout.
                if (sWriter != null)
                {
                    sWriter.Write("Assay");
                }
                if (sWriter != null)
                {
                    sWriter.Write(separator);
                }

                if (worksheet != null)
                {
                    worksheet.Cells[rowIndex, columnIndex].Value = "Assay";
                    worksheet.Cells[rowIndex, columnIndex].Style.Numberformat.Format = "@";
                }
                columnIndex++;

                // Assay headings come from ApplyFilter in panel order. The Uniprot ID, LorlemexID
                // and MaxLOD rows walk the same lists, so their cells line up under these names.
                if (exportOptions.ExportAssays || exportOptions.ExportControlAssays)
                {
                    foreach (Panel panel in panels)
                    {
                        foreach (var assay in ApplyFilter(panel.Assays, exportOptions))
                        {
                            if (sWriter != null)
                            {
                                sWriter.Write(assay.ShortName);
                            }
                            if (sWriter != null)
                            {
                                sWriter.Write(separator);
                            }
                            if (worksheet != null)
                            {
                                worksheet.Cells[rowIndex, columnIndex].Style.Numberformat.Format = "@";
                                worksheet.Cells[rowIndex, columnIndex].Value = assay.ShortName;
                            }
                            columnIndex++;
                        }
                    }
                }
                for (int j = 0; j < panels.Count; j++)
                {
                    if (sWriter != null)
                    {
                        sWriter.Write("Plate ID");
                    }

                    if (sWriter != null)
                    {
                        sWriter.Write(separator);
                    }

                    if (worksheet != null)
                    {
                        worksheet.Cells[rowIndex, columnIndex].Value = "Plate ID";
                        worksheet.Cells[rowIndex, columnIndex].Style.Numberformat.Format = "@";
                    }
                    columnIndex++;
                }

                if (displayType != DisplayType.CtValue)
                {
                    for (int j = 0; j < panels.Count; j++)
                    {
                        if (sWriter != null)
                        {
                            sWriter.Write("QC Warning");
                        }
                        if (sWriter != null)
                        {
                            sWriter.Write(separator);
                        }
                        if (worksheet != null)
                        {
                            worksheet.Cells[rowIndex, columnIndex].Value = "QC Warning";
                            worksheet.Cells[rowIndex, columnIndex].Style.Numberformat.Format = "@";
                        }
                        columnIndex++;
                    }

                    if (exportOptions.ExportQCDeviation)
                    {
                        for (int j = 0; j < panels.Count; j++)
                        {
                            if (sWriter != null)
                            {
                                sWriter.Write("QC Deviation from median");
                            }
                            if (sWriter != null)
                            {
                                sWriter.Write(separator);
                            }
                            if (sWriter != null)
                            {
                                sWriter.Write("QC Deviation from median");
                            }
                            if (sWriter != null)
                            {
                                sWriter.Write(separator);
                            }

                            if (worksheet != null)
                            {
                                worksheet.Cells[rowIndex, columnIndex].Value = "QC Deviation from median";
                                worksheet.Cells[rowIndex, columnIndex].Style.Numberformat.Format = "@";
                                columnIndex++;

                                worksheet.Cells[rowIndex, columnIndex].Value = "QC Deviation from median";
                                worksheet.Cells[rowIndex, columnIndex].Style.Numberformat.Format = "@";
                            }
                            columnIndex++;
                        }
                    }
                }
                columnIndex = 1;
                rowIndex++;
                if (sWriter != null)
                {
                    sWriter.WriteLine();
                }

                // Row 5 gives each assay's UniProt ID. The CSV text goes through StringToCSVCell
                // with the separator, and a null or empty ID is passed in as an empty string. The
                // Excel cell gets UniprotID as it is.
                if (sWriter != null)
                {
                    sWriter.Write("Uniprot ID");
                }
                if (sWriter != null)
                {
                    sWriter.Write(separator);
                }

                if (worksheet != null)
                {
                    worksheet.Cells[rowIndex, columnIndex].Value = "Uniprot ID";
                    worksheet.Cells[rowIndex, columnIndex].Style.Numberformat.Format = "@";
                }
                columnIndex++;

                if (exportOptions.ExportAssays || exportOptions.ExportControlAssays)
                {
                    foreach (Panel panel in panels)
                    {
                        foreach (var assay in ApplyFilter(panel.Assays, exportOptions))
                        {
                            string uniprot = StringToCSVCell(string.IsNullOrEmpty(assay.UniprotID) ? "" : assay.UniprotID, separator);
                            if (sWriter != null)
                            {
                                sWriter.Write(uniprot);
                            }
                            if (sWriter != null)
                            {
                                sWriter.Write(separator);
                            }
                            if (worksheet != null)
                            {
                                worksheet.Cells[rowIndex, columnIndex].Value = assay.UniprotID;
                                worksheet.Cells[rowIndex, columnIndex].Style.Numberformat.Format = "@";
                            }
                            columnIndex++;
                        }
                    }
                }

                // The Plate ID and QC Warning columns have no entry in this row: CSV writes only
                // separators, and Excel skips the cells by advancing columnIndex.
                for (int j = 0; j < panels.Count; j++)
                {
                    if (sWriter != null)
                    {
                        sWriter.Write(separator);
                    }

                    columnIndex++;
                }

                if (displayType != DisplayType.CtValue)
                {
                    for (int j = 0; j < panels.Count; j++)
                    {
                        if (sWriter != null)
                        {
                            sWriter.Write(separator);
                        }

                        columnIndex++;
                    }
                }
                // Above each panel's two QC deviation columns, this row names the control assays.
                // The first is the panel's PCRTargetIC assay, or its first OntargetIC assay when
                // it has none; the second is its first DetectionIC assay. A panel without any
                // DetectionIC assay aborts the export with a LorlemexException.
                if (displayType != DisplayType.CtValue && exportOptions.ExportQCDeviation)
                {

                    foreach (Panel panel in panels)
                    {
                        List<Assay> icAssays = panel.Assays.Where(q => q.OntargetIC).ToList();
                        Assay icAssay = null;
                        Assay dcAssay = null;
                        Assay sbcAssay = null;
                        if (icAssays.Any())
                        {
                            icAssay = icAssays.First();
                        }

                        icAssays = panel.Assays.Where(q => q.PCRTargetIC).ToList();
                        dcAssay = icAssays.Any() ? icAssays.First() : icAssay;

                        icAssays = panel.Assays.Where(q => q.DetectionIC).ToList();
                        if (icAssays.Any())
                        {
                            sbcAssay = icAssays.First();
                        }
                        else
                        {
                            throw new LorlemexException("Could not find Detection Control assay", LorlemexExceptionType.IdentifyAssayError);
                        }

                        string icString = StringToCSVCell(dcAssay.ShortName, separator);
                        if (sWriter != null)
                        {
                            sWriter.Write(icString);
                        }
                        if (sWriter != null)
                        {
                            sWriter.Write(separator);
                        }

                        icString = StringToCSVCell(sbcAssay.ShortName, separator);
                        if (sWriter != null)
                        {
                            sWriter.Write(icString);
                        }
                        if (sWriter != null)
                        {
                            sWriter.Write(separator);
                        }
                        if (worksheet != null)
                        {
                            worksheet.Cells[rowIndex, columnIndex].Value = dcAssay.ShortName;
                            worksheet.Cells[rowIndex, columnIndex].Style.Numberformat.Format = "@";
                            columnIndex++;
                            worksheet.Cells[rowIndex, columnIndex].Value = sbcAssay.ShortName;
                            worksheet.Cells[rowIndex, columnIndex].Style.Numberformat.Format = "@";
                        }
                        columnIndex++;
                    }
                }
                // Row 6, "LorlemexID", for the assay columns only. An empty row follows, so data
                // starts at row 8.
                columnIndex = 1;
                rowIndex++;

                if (sWriter != null)
                {
                    sWriter.WriteLine();
                }

                if (sWriter != null)
                {
                    sWriter.Write("LorlemexID");
                }
                if (sWriter != null)
                {
                    sWriter.Write(separator);
                }
                if (worksheet != null)
                {
                    worksheet.Cells[rowIndex, columnIndex].Value = "LorlemexID";
                    worksheet.Cells[rowIndex, columnIndex].Style.Numberformat.Format = "@";
                }
                columnIndex++;

                if (exportOptions.ExportAssays || exportOptions.ExportControlAssays)
                {
                    foreach (Panel panel in panels)
                    {
                        foreach (var assay in ApplyFilter(panel.Assays, exportOptions))
                        {
                            if (sWriter != null)
                            {
                                sWriter.Write(assay.LorlemexID);
                            }
                            if (sWriter != null)
                            {
                                sWriter.Write(separator);
                            }
                            if (worksheet != null)
                            {
                                worksheet.Cells[rowIndex, columnIndex].Value = assay.LorlemexID;
                                worksheet.Cells[rowIndex, columnIndex].Style.Numberformat.Format = "@";
                            }
                            columnIndex++;
                        }
                    }

                }

                columnIndex = 1;
                rowIndex++;
                if (sWriter != null)
                {
                    sWriter.WriteLine();
                }
                columnIndex = 1;
                rowIndex++;
                if (sWriter != null)
                {
                    sWriter.WriteLine();
                }

                // Writes one output row per row key. The label is the sample's OriginalName when
                // set, otherwise its Name. For controls this is the plain name rather than the
                // numbered key, so the rows for CTRL 1 and CTRL 2 both read "CTRL". The columns
                // then follow row 4: assay values per panel, Plate IDs, QC Warning and QC
                // deviation.
                foreach (var sampleName in samples.Keys)
                {
                    var sample = samples[sampleName];
                    // Every key in samples also has entries in sampleDict and plateDict, because
                    // all three are filled in the same loop. These indexers therefore always find
                    // their key.
                    var panelDictEntry = sampleDict[sampleName];

                    if (!string.IsNullOrEmpty(sample.OriginalName))
                    {
                        if (sWriter != null)
                        {
                            sWriter.Write(QS(separator, sample.OriginalName));
                        }

                        if (worksheet != null)
                        {
                            worksheet.Cells[rowIndex, columnIndex].Value = sample.OriginalName;
                            worksheet.Cells[rowIndex, columnIndex].Style.Numberformat.Format = "@";
                        }
                    }
                    else
                    {
                        if (sWriter != null)
                        {
                            sWriter.Write(QS(separator, sample.Name));
                        }

                        if (worksheet != null)
                        {
                            worksheet.Cells[rowIndex, columnIndex].Value = sample.Name;
                            worksheet.Cells[rowIndex, columnIndex].Style.Numberformat.Format = "@";
                        }
                    }
                    if (sWriter != null)
                    {
                        sWriter.Write(separator);
                    }

                    columnIndex++;


                    foreach (Panel panel in panels)
                    {
                        // panelAssays is the number of columns to leave empty when this row has no
                        // sample for the panel. It is counted the same way as the panel header
                        // row.
                        int panelAssays = 0;
                        if (exportOptions.ExportAssays)
                        {
                            panelAssays = panel.Assays.Count(q => q.InternalControl == false);
                        }
                        if (exportOptions.ExportControlAssays)
                        {
                            panelAssays += panel.Assays.Count(q => q.InternalControl == true);
                        }


                        if (panelDictEntry != null)
                        {
                            if (panelDictEntry.ContainsKey(panel.ShortName))
                            {
                                Sample sx = panelDictEntry[panel.ShortName];
                                IEnumerable<DataPoint> panelDatapoints;
                                // The two assay options pick the datapoints in the same way they
                                // pick the header columns; with neither set, nothing is written.
                                // Values are placed in Datapoints.Values order, so they sit under
                                // the right assay headings only when that order matches
                                // ApplyFilter's order for the panel.
                                if (exportOptions.ExportControlAssays && exportOptions.ExportAssays)
                                {
                                    panelDatapoints = sx.Datapoints.Values;
                                }
                                else if (exportOptions.ExportAssays)
                                {
                                    panelDatapoints = sx.Datapoints.Values.Where(assayData1 => assayData1.Assay.InternalControl == false);
                                }
                                else if (exportOptions.ExportControlAssays)
                                {
                                    panelDatapoints = sx.Datapoints.Values.Where(assayData2 => assayData2.Assay.InternalControl == true);
                                }
                                else
                                {
                                    panelDatapoints = new List<DataPoint>();
                                }
                                // One settings object per panel cell block. It carries five
                                // decimals, the project's NPX display option, the configured
                                // decimal separator and the Wide layout, and it is used both for
                                // DisplayValue and for the CSV text from GetValue.
                                DisplaySettings displaySettings = new DisplaySettings
                                {
                                    DisplayType = displayType,
                                    DecimalPrecision = 5,
                                    DataDisplayOption = project.NPXDataDisplayOption,
                                    NumberFormatInfo = numberFormatInfo,
                                    ExportLayout = ExportLayout.Wide
                                };

                                foreach (var assayData in panelDatapoints)
                                {
                                    // Excel styling depends on ValueMask. NoData cells get the
                                    // failed-data fill. Other cells turn red when the datapoint,
                                    // its sample or its assay is flagged, but not for Ct data.
                                    DatapointCalculatedValue calculatedValue = assayData.DisplayValue(displaySettings);
                                    if (worksheet != null)
                                    {
                                        if (calculatedValue.ValueMask != ValueMask.NoData)
                                        {
                                            if ((assayData.Flagged || sx.Flagged || assayData.AssayFlagged) && displayType != DisplayType.CtValue)
                                            {
                                                using (var range = worksheet.Cells[rowIndex, columnIndex])
                                                {
                                                    range.Style.Font.Color.SetColor(Color.Red);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            using (var range = worksheet.Cells[rowIndex, columnIndex])
                                            {
                                                range.Style.Fill.PatternType = ExcelFillStyle.Solid;
                                                range.Style.Fill.BackgroundColor.SetColor(failedDataBackgroundColor);
                                            }
                                        }
                                    }
                                    // Only one output is open per call. CSV takes its text from
                                    // GetValue, and the else-if writes the raw value to the
                                    // worksheet only for workbook output.
                                    if (sWriter != null)
                                    {
                                        sWriter.Write(calculatedValue.GetValue(displaySettings));
                                    }
                                    else if (worksheet != null)
                                    {
                                        worksheet.Cells[rowIndex, columnIndex].Value = calculatedValue.Value;
                                        using (var range = worksheet.Cells[rowIndex, columnIndex])
                                        {
                                            if (calculatedValue.ValueMask != ValueMask.NoData)
                                            {
                                                // Below-LOD shading follows the datapoint's
                                                // LODStatus flag and is skipped for Ct data. Because
                                                // the red font set above is kept, a flagged value
                                                // below the LOD shows red text on the below-LOD
                                                // fill. Real numbers get the five-decimal format;
                                                // other values get the text format "@".
                                                if (assayData.LODStatus().HasFlag(LODStatus.BelowLOD) && displayType != DisplayType.CtValue)
                                                {
                                                    range.Style.Fill.PatternType = ExcelFillStyle.Solid;
                                                    range.Style.Fill.BackgroundColor.SetColor(underLODColor);
                                                }
                                                range.Style.Numberformat.Format = calculatedValue.IsRealNumber() ? "0.00000" : "@";
                                            }
                                            else
                                            {
                                                range.Style.Fill.PatternType = ExcelFillStyle.Solid;
                                                range.Style.Fill.BackgroundColor.SetColor(failedDataBackgroundColor);
                                            }
                                        }
                                    }
                                    if (sWriter != null)
                                    {
                                        sWriter.Write(separator);
                                    }

                                    columnIndex++;
                                }
                            }
                            else
                            {
                                // This panel has no sample for the row: leave one empty column for
                                // each assay the header gave the panel.
                                for (int i2 = 0; i2 < panelAssays; i2++)
                                {
                                    if (sWriter != null)
                                    {
                                        sWriter.Write(separator);
                                    }

                                    columnIndex++;
                                }
                            }
                        }
                        else
                        {
                            for (int i2 = 0; i2 < panelAssays; i2++)
                            {
                                if (sWriter != null)
                                {
                                    sWriter.Write(separator);
                                }

                                columnIndex++;
                            }
                        }
                    }

                    // Plate ID columns hold, for each panel, the name of the plate that supplied
                    // this row, or a blank cell when the panel has no plate for the key.
                    var plateDictEntry = plateDict[sampleName];
                    foreach (Panel panel in panels)
                    {
                        if (plateDictEntry.ContainsKey(panel))
                        {
                            Plate plate = plateDictEntry[panel];
                            if (plate != null)
                            {
                                if (sWriter != null)
                                {
                                    sWriter.Write(QS(separator, plate.Name));
                                }
                                if (worksheet != null)
                                {
                                    worksheet.Cells[rowIndex, columnIndex].Value = plate.Name;
                                }
                            }
                        }
                        if (sWriter != null)
                        {
                            sWriter.Write(separator);
                        }

                        columnIndex++;
                    }

                    // QC Warning columns are written for non-Ct data only. The sample is looked up
                    // on the plate by its plain Name, which all plates of the key share. The
                    // project's IgnoreQc setting turns every cell into "N/A"; otherwise a flagged
                    // or failed sample gives "Warning" and any other gives "Pass".
                    if (displayType != DisplayType.CtValue)
                    {
                        foreach (Panel panel in panels)
                        {
                            if (plateDictEntry.ContainsKey(panel))
                            {
                                Plate plate = plateDictEntry[panel];
                                if (plate != null)
                                {
                                    var plateSample = plate.Samples[sample.Name];
                                    if (project.IgnoreQc)
                                    {
                                        if (sWriter != null)
                                        {
                                            sWriter.Write("N/A");
                                        }

                                        if (worksheet != null)
                                        {
                                            worksheet.Cells[rowIndex, columnIndex].Value = "N/A";
                                        }
                                    }
                                    else if (plateSample.Flagged || plateSample.Failed)
                                    {
                                        if (sWriter != null)
                                        {
                                            sWriter.Write("Warning");
                                        }
                                        if (worksheet != null)
                                        {
                                            worksheet.Cells[rowIndex, columnIndex].Value = "Warning";
                                        }
                                    }
                                    else
                                    {
                                        if (sWriter != null)
                                        {
                                            sWriter.Write("Pass");
                                        }
                                        if (worksheet != null)
                                        {
                                            worksheet.Cells[rowIndex, columnIndex].Value = "Pass";
                                        }
                                    }
                                }
                            }
                            if (sWriter != null)
                            {
                                sWriter.Write(separator);
                            }

                            columnIndex++;
                        }

                        // QC deviation columns. With ExportQCDeviation set, each panel fills two
                        // columns: "N/A" twice when the project ignores QC, otherwise the
                        // MedianCorrectedNPX of the sample's two control datapoints. A panel with
                        // no plate for the row gets two empty cells.
                        foreach (Panel panel in panels)
                        {
                            if (plateDictEntry.ContainsKey(panel))
                            {
                                Plate plate = plateDictEntry[panel];
                                if (plate != null)
                                {
                                    var plateSample = plate.Samples[sample.Name];
                                    if (project.IgnoreQc && exportOptions.ExportQCDeviation)
                                    {
                                        if (sWriter != null)
                                        {
                                            sWriter.Write("N/A");
                                        }
                                        if (sWriter != null)
                                        {
                                            sWriter.Write(separator);
                                        }

                                        if (sWriter != null)
                                        {
                                            sWriter.Write("N/A");
                                        }
                                        if (worksheet != null)
                                        {
                                            worksheet.Cells[rowIndex, columnIndex].Value = "N/A";
                                            columnIndex++;
                                            worksheet.Cells[rowIndex, columnIndex].Value = "N/A";
                                        }
                                    }
                                    else if (exportOptions.ExportQCDeviation)
                                    {
                                        // The first control datapoint is the first OntargetIC one,
                                        // with the first ExtensionControl one as fallback; the
                                        // second is the first DetectionIC one. A sample lacking
                                        // either kind stops the export with a LorlemexException.
                                        var icqc = plateSample.Datapoints.Values.Where(q => q.Assay.OntargetIC).ToList();
                                        DataPoint icdp = null;
                                        DataPoint dcdp = null;
                                        if (icqc.Any())
                                        {
                                            icdp = icqc.First();
                                        }
                                        else
                                        {
                                            icqc = plateSample.Datapoints.Values.Where(q => q.Assay.ExtensionControl).ToList();
                                            if (icqc.Any())
                                            {
                                                icdp = icqc.First();
                                            }
                                            else
                                            {
                                                throw new LorlemexException("Could not find Incubation Control assay", LorlemexExceptionType.IdentifyAssayError);
                                            }
                                        }

                                        icqc = plateSample.Datapoints.Values.Where(q => q.Assay.DetectionIC).ToList();
                                        if (icqc.Any())
                                        {
                                            dcdp = icqc.First();
                                        }
                                        else
                                        {
                                            throw new LorlemexException("Could not find Detection Control assay", LorlemexExceptionType.IdentifyAssayError);
                                        }

                                        // Values are left blank for a failed sample, but the Excel
                                        // cells still get the five-decimal format. For example, a
                                        // MedianCorrectedNPX of -0.1234567 with "," as separator
                                        // is written "-0,12346" in CSV.
                                        if (!plateSample.Failed)
                                        {
                                            if (sWriter != null)
                                            {
                                                sWriter.Write(icdp.MedianCorrectedNPX.ToString("0.00000", numberFormatInfo));
                                            }
                                        }

                                        if (sWriter != null)
                                        {
                                            sWriter.Write(separator);
                                        }

                                        if (!plateSample.Failed)
                                        {
                                            if (sWriter != null)
                                            {
                                                sWriter.Write(dcdp.MedianCorrectedNPX.ToString("0.00000", numberFormatInfo));
                                            }
                                        }
                                        if (worksheet != null)
                                        {
                                            if (!plateSample.Failed)
                                            {
                                                worksheet.Cells[rowIndex, columnIndex].Value = icdp.MedianCorrectedNPX;
                                            }

                                            using (var range = worksheet.Cells[rowIndex, columnIndex])
                                            {
                                                range.Style.Numberformat.Format = "0.00000";
                                            }

                                            columnIndex++;

                                            if (!plateSample.Failed)
                                            {
                                                worksheet.Cells[rowIndex, columnIndex].Value = dcdp.MedianCorrectedNPX;
                                            }
                                            using (var range = worksheet.Cells[rowIndex, columnIndex])
                                            {
                                                range.Style.Numberformat.Format = "0.00000";
                                            }
                                        }

                                    }
                                    if (sWriter != null)
                                    {
                                        sWriter.Write(separator);
                                    }

                                    columnIndex++;
                                }
                                else if (exportOptions.ExportQCDeviation)
                                {
                                    if (sWriter != null)
                                    {
                                        sWriter.Write(separator);
                                    }

                                    if (sWriter != null)
                                    {
                                        sWriter.Write(separator);
                                    }

                                    if (worksheet != null)
                                    {
                                        columnIndex++;
                                        columnIndex++;
                                    }
                                }
                            }
                            else if (exportOptions.ExportQCDeviation)
                            {
                                if (sWriter != null)
                                {
                                    sWriter.Write(separator);
                                }

                                if (sWriter != null)
                                {
                                    sWriter.Write(separator);
                                }

                                if (worksheet != null)
                                {
                                    columnIndex++;
                                    columnIndex++;
                                }
                            }
                        }
                    }
                    if (sWriter != null)
                    {
                        sWriter.WriteLine();
                    }

                    rowIndex++;
                    columnIndex = 1;
                }

                // A blank row separates the sample rows from the summary rows. In Excel the row is
                // simply skipped; CSV needs the explicit empty line.
                rowIndex++;
                if (sWriter != null)
                {
                    sWriter.WriteLine();
                }
                // Summary rows need assay columns, so none are written when both assay options are
                // off. The Assay warning, MaxLOD, PlateLOD, Missing Data and Normalization rows
                // are all written only for non-Ct data.
                if (exportOptions.ExportAssays || exportOptions.ExportControlAssays)
                {
                    if (displayType != DisplayType.CtValue)
                    {

                        foreach (var panel in panels)
                        {
                            // Assay warning rows exist only for Focus panels, one row per distinct
                            // plate of the panel. The panel's assay cells start in column 2, right
                            // after the label, and the plate name follows its last assay.
                            if (panel.PanelType == PanelType.Focus)
                            {
                                // Plates are gathered from plateDict rather than from plates, so
                                // only plates that supplied at least one exported row get a row.
                                foreach (var plate in plateDict.Values.SelectMany(q => q.Values.Where(pl => pl.Panel.GUID == panel.GUID)).Distinct().ToList())
                                {
                                    if (sWriter != null)
                                    {
                                        sWriter.Write($"Assay warning{separator}");
                                    }
                                    if (worksheet != null)
                                    {
                                        worksheet.Cells[rowIndex, columnIndex++].Value = "Assay warning";
                                    }
                                    foreach (var assay in ApplyFilter(panel.Assays, exportOptions))
                                    {
                                        // A cell is filled only for non-control assays that use at
                                        // least one calibrator level, on a plate with real
                                        // samples. It reads "Fail" if any sample's datapoint for
                                        // the assay failed, else "Warning" if any is flagged, else
                                        // "Pass". All other cells stay empty.
                                        if (assay.UseCalLow || assay.UseCalMedium || assay.UseCalHigh)
                                        {
                                            if (!assay.InternalControl)
                                            {
                                                if (plate.Samples.Values.Any(q => q.Type == SampleType.Sample))
                                                {
                                                    // Looking up by ShortName throws if a sample lacks a
                                                    // datapoint for this assay.
                                                    var dataPoints = plate.Samples.Values.Where(q => q.Type == SampleType.Sample).Select(q => q.Datapoints.Values.First(dp => dp.Assay.ShortName == assay.ShortName));
                                                    bool fail = dataPoints.Where(q => q.Failed).Any();
                                                    bool warning = dataPoints.Where(q => !q.Failed && q.Flagged).Any();
                                                    var cellstring = fail ? "Fail" : (warning ? "Warning" : "Pass");
                                                    if (sWriter != null)
                                                    {
                                                        sWriter.Write(cellstring);
                                                    }
                                                    if (worksheet != null)
                                                    {
                                                        worksheet.Cells[rowIndex, columnIndex].Value = cellstring;
                                                        using (var range = worksheet.Cells[rowIndex, columnIndex])
                                                        {
                                                            range.Style.Numberformat.Format = "@";
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        columnIndex++;
                                        if (sWriter != null)
                                        {
                                            sWriter.Write(separator);
                                        }
                                    }
                                    if (sWriter != null)
                                    {
                                        sWriter.Write(QS(separator, plate.Name));
                                    }
                                    if (worksheet != null)
                                    {
                                        worksheet.Cells[rowIndex, columnIndex++].Value = plate.Name;
                                    }
                                    if (sWriter != null)
                                    {
                                        sWriter.Write(separator);
                                    }

                                    if (sWriter != null)
                                    {
                                        sWriter.WriteLine();
                                    }
                                    columnIndex = 1;
                                    rowIndex++;
                                }
                            }
                        }

                        /* if targetPanel write maxLOD row */
                        if (panels.FirstOrDefault()?.PanelType == PanelType.Target96)
                        {
                            // Only the first panel's type is tested; when it is Target96, the row
                            // covers the assays of every panel with no plate name. NPXLinear shows
                            // 2 raised to MaxLOD, so a MaxLOD of 1.5 gives 2.82843. CSV leaves NaN
                            // and negative infinity empty. Excel leaves NaN and both infinities
                            // empty and stores the value rounded to five decimals.
                            if (displayType == DisplayType.NPXValue || displayType == DisplayType.NPXLinear)
                            {
                                if (sWriter != null)
                                {
                                    sWriter.Write($"MaxLOD");

                                }
                                if (sWriter != null)
                                {
                                    sWriter.Write(separator);

                                }
                            }
                            if (worksheet != null)
                            {
                                worksheet.Cells[rowIndex, columnIndex].Value = "MaxLOD";
                            }
                            columnIndex++;

                            foreach (var panel in panels)
                            {
                                foreach (var assay in ApplyFilter(panel.Assays, exportOptions))
                                {
                                    if (sWriter != null)
                                    {
                                        if (displayType == DisplayType.NPXValue)
                                        {
                                            if (double.IsNaN(assay.MaxLOD) || double.IsNegativeInfinity(assay.MaxLOD))
                                            {
                                                sWriter.Write("");
                                            }
                                            else
                                            {
                                                sWriter.Write(assay.MaxLOD.ToString("0.00000", numberFormatInfo));
                                            }
                                            sWriter.Write(separator);
                                        }
                                        else if (displayType == DisplayType.NPXLinear)
                                        {
                                            if (double.IsNaN(assay.MaxLOD) || double.IsNegativeInfinity(assay.MaxLOD))
                                            {
                                                sWriter.Write("");
                                            }
                                            else
                                            {
                                                sWriter.Write(Math.Pow(2, assay.MaxLOD).ToString("0.00000", numberFormatInfo));
                                            }
                                            sWriter.Write(separator);
                                        }
                                    }

                                    if (worksheet != null)
                                    {
                                        if (!double.IsNaN(assay.MaxLOD) && !double.IsInfinity(assay.MaxLOD))
                                        {
                                            if (displayType == DisplayType.NPXLinear)
                                            {
                                                worksheet.Cells[rowIndex, columnIndex].Value = Math.Round(Math.Pow(2, assay.MaxLOD), 5);
                                            }
                                            else
                                            {
                                                worksheet.Cells[rowIndex, columnIndex].Value = Math.Round(assay.MaxLOD, 5);
                                            }
                                            using (var range = worksheet.Cells[rowIndex, columnIndex])
                                            {
                                                range.Style.Numberformat.Format = "0.00000";
                                            }
                                        }
                                    }
                                    columnIndex++;
                                }
                            }
                            rowIndex++;
                            if (sWriter != null)
                            {
                                sWriter.WriteLine();
                            }
                        }

                        /* Get LastAssayIndex in panel list and plate list for index management later */
                        var lastAssayIndexInPanel = new Dictionary<Guid, int>();
                        var lastAssayIndexInPlate = new Dictionary<Guid, int>();
                        // For panel j, lastAssayIndexInPanel holds the assay columns of all
                        // earlier panels, and lastAssayIndexInPlate holds the assay columns of all
                        // later panels plus j. Example with panels A (3 assays) and B (2): A gets
                        // 0 and 2, B gets 3 and 1. A's PlateLOD row uses columns 2-4, skips 5-6
                        // and lands on 7, which is A's Plate ID column. B's row skips 2-4, uses
                        // 5-6 and skips 7 to reach 8, which is B's Plate ID column.
                        for (int j = 0; j < panels.Count; j++)
                        {
                            int nbAssayForSubsequentPanels = 0;
                            for (int j2 = j + 1; j2 < panels.Count; j2++)
                            {
                                nbAssayForSubsequentPanels += ApplyFilter(panels[j2].Assays, exportOptions).Count();
                            }
                            lastAssayIndexInPlate.Add(panels[j].GUID, nbAssayForSubsequentPanels + j);
                            int nbAssayForPreviousPanels = 0;
                            for (int j2 = 0; j2 < j; j2++)
                            {
                                nbAssayForPreviousPanels += ApplyFilter(panels[j2].Assays, exportOptions).Count();
                            }
                            lastAssayIndexInPanel.Add(panels[j].GUID, nbAssayForPreviousPanels);
                        }

                        foreach (var panel in panels)
                        {
                            columnIndex = 1;
                            IEnumerable<Assay> selectedAssays = ApplyFilter(panel.Assays, exportOptions);

                            // One PlateLOD row per distinct exported plate of the panel. Only that
                            // panel's assays are filled, and the plate name goes into the panel's
                            // own Plate ID column.
                            foreach (var plate in plateDict.Values.SelectMany(q => q.Values.Where(pl => pl.Panel.GUID == panel.GUID)).Distinct().ToList())
                            {
                                if (sWriter != null)
                                {
                                    sWriter.Write($"PlateLOD");

                                }
                                if (sWriter != null)
                                {
                                    sWriter.Write(separator);

                                }

                                if (worksheet != null)
                                {
                                    worksheet.Cells[rowIndex, columnIndex++].Value = "PlateLOD";
                                }
                                columnIndex += lastAssayIndexInPanel[panel.GUID];

                                // CSV writes the skipped columns as separators, one per column, so
                                // both outputs reach the same field.
                                for (int i6 = 0; i6 < lastAssayIndexInPanel[panel.GUID]; i6++)
                                {
                                    if (sWriter != null)
                                    {
                                        sWriter.Write(separator);
                                    }
                                }

                                foreach (var assay in selectedAssays)
                                {
                                    // The plate's LOD is looked up by assay ShortName. A missing
                                    // entry counts as NaN and is written as the text "NaN" in both
                                    // outputs; other values get five decimals, so 2.3456789
                                    // becomes 2.34568.
                                    var lod = plate.LOD.ContainsKey(assay.ShortName) ? plate.LOD[assay.ShortName] : double.NaN;
                                    if (double.IsNaN(lod))
                                    {
                                        if (sWriter != null)
                                        {
                                            sWriter.Write($"NaN{separator}");
                                        }
                                    }
                                    else
                                    {
                                        if (sWriter != null)
                                        {
                                            sWriter.Write(lod.ToString("0.00000", numberFormatInfo) + separator);
                                        }
                                    }

                                    if (worksheet != null)
                                    {
                                        if (!double.IsNaN(lod))
                                        {
                                            worksheet.Cells[rowIndex, columnIndex].Value = Math.Round(lod, 5);
                                            using (var range = worksheet.Cells[rowIndex, columnIndex])
                                            {
                                                range.Style.Numberformat.Format = "0.00000";
                                            }
                                        }
                                        else
                                        {
                                            worksheet.Cells[rowIndex, columnIndex].Value = "NaN";
                                        }
                                    }
                                    columnIndex++;
                                }

                                columnIndex += lastAssayIndexInPlate[panel.GUID];
                                for (int i8 = 0; i8 < lastAssayIndexInPlate[panel.GUID]; i8++)
                                {
                                    if (sWriter != null)
                                    {
                                        sWriter.Write(separator);
                                    }
                                }

                                if (sWriter != null)
                                {
                                    sWriter.Write(QS(separator, plate.Name));
                                }

                                if (worksheet != null)
                                {
                                    worksheet.Cells[rowIndex, columnIndex].Value = plate.Name;
                                }

                                columnIndex = 1;
                                rowIndex++;

                                if (sWriter != null)
                                {
                                    sWriter.WriteLine();
                                }

                            }
                        }

                        if (sWriter != null)
                        {
                            sWriter.Write("Missing Data freq." + separator);
                        }
                        columnIndex = 1;
                        if (worksheet != null)
                        {
                            worksheet.Cells[rowIndex, columnIndex].Value = "Missing Data freq.";
                        }
                        columnIndex++;
                        // The Missing Data row has one cell per assay, summed over every row key
                        // and panel. Only the Sample type and the types in AllControlTypes are
                        // counted. A datapoint counts as missing when it or its sample failed, or
                        // when its NpxValue is below the assay's MaxLOD. A NaN MaxLOD never marks
                        // a value as missing, since comparisons with NaN are false.
                        var missingData = new Dictionary<Assay, int>();
                        var panelSampleCount = new Dictionary<Assay, int>();
                        var failedSamples = new Dictionary<Assay, int>();
                        var sampleCount = new Dictionary<Assay, int>();


                        foreach (var sampleName in samples.Keys)
                        {
                            var panelDictEntry = sampleDict[sampleName];
                            foreach (Panel panel in panels)
                            {
                                if (panelDictEntry != null)
                                {
                                    if (panelDictEntry.ContainsKey(panel.ShortName))
                                    {
                                        Sample s = panelDictEntry[panel.ShortName];
                                        if (s.Type == SampleType.Sample || SampleType.AllControlTypes.Contains(s.Type))
                                        {
                                            foreach (var dp in s.Datapoints.Values)
                                            {
                                                // Counters start at zero the first time an assay is
                                                // seen, so the increments below never hit a missing
                                                // key.
                                                if (!missingData.ContainsKey(dp.Assay))
                                                {
                                                    missingData.Add(dp.Assay, 0);
                                                }

                                                if (!failedSamples.ContainsKey(dp.Assay))
                                                {
                                                    failedSamples.Add(dp.Assay, 0);
                                                }

                                                if (!panelSampleCount.ContainsKey(dp.Assay))
                                                {
                                                    panelSampleCount.Add(dp.Assay, 0);
                                                }

                                                if (!sampleCount.ContainsKey(dp.Assay))
                                                {
                                                    sampleCount.Add(dp.Assay, 0);
                                                }

                                                if (dp.Failed || s.Failed)
                                                {
                                                    missingData[dp.Assay]++;
                                                    failedSamples[dp.Assay]++;
                                                }
                                                else if (dp.NpxValue < dp.Assay.MaxLOD)
                                                {
                                                    missingData[dp.Assay]++;
                                                    failedSamples[dp.Assay]++;
                                                }
                                                else
                                                {
                                                    if ((dp.Assay.UseCalLow || dp.Assay.UseCalMedium || dp.Assay.UseCalHigh) && dp.NpxValue >= dp.Assay.ULOQ)
                                                    {
                                                        failedSamples[dp.Assay]++;
                                                    }
                                                    else if ((dp.Assay.UseCalLow || dp.Assay.UseCalMedium || dp.Assay.UseCalHigh) && dp.NpxValue < dp.Assay.LLOQ)
                                                    {
                                                        failedSamples[dp.Assay]++;
                                                    }
                                                }

                                                panelSampleCount[dp.Assay]++;
                                                sampleCount[dp.Assay]++;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        foreach (var panel in panels)
                        {
                            foreach (var assay in ApplyFilter(panel.Assays, exportOptions))
                            {

                                // The frequency is the missing count over the counted datapoints
                                // for the assay; an assay with no counted datapoint shows 0. For
                                // example, 1 missing out of 3 gives 33.33 and prints "33%" in CSV,
                                // while Excel stores 0.33333 under a "0%" format. The
                                // multiplication by 100 only reaches CSV, since a call never has
                                // both outputs.
                                double freq = 0;
                                if (missingData.ContainsKey(assay))
                                {
                                    freq = (double)missingData[assay] / (double)panelSampleCount[assay];
                                }

                                if (sWriter != null)
                                {
                                    freq *= 100;
                                    sWriter.Write(freq.ToString("0") + "%");
                                    sWriter.Write(separator);
                                }

                                if (worksheet != null)
                                {
                                    worksheet.Cells[rowIndex, columnIndex].Value = Math.Round(freq, 5);
                                    using (var range = worksheet.Cells[rowIndex, columnIndex])
                                    {
                                        range.Style.Numberformat.Format = "0%";
                                    }
                                }
                                columnIndex++;
                            }
                        }
                        if (sWriter != null)
                        {
                            sWriter.WriteLine();
                        }
                    }
                    // In Excel this moves below the Missing Data row, whose CSV line was already
                    // ended. For Ct data nothing follows.
                    rowIndex++;
                    columnIndex = 1;

                    // The Normalization row gives, per assay column, the display name of the
                    // normalisation method in use. Assays marked NoIntensityNormalization show the
                    // IPCNormalised name instead when the plate uses either of the two intensity
                    // methods; any other method is shown unchanged.
                    if (displayType != DisplayType.CtValue)
                    {
                        if (sWriter != null)
                        {
                            sWriter.Write("Normalization" + separator);
                        }

                        if (worksheet != null)
                        {
                            worksheet.Cells[rowIndex, columnIndex].Value = "Normalization";
                            columnIndex++;
                        }
                        foreach (var panel in panels)
                        {
                            // The method is taken from the first exported plate of each panel, so
                            // all plates of a panel are assumed to share it. A panel that no
                            // exported plate uses gets no normalization cells.
                            Plate selectedPlate = plates.FirstOrDefault(q => q.Panel.GUID == panel.GUID);
                            if (selectedPlate != null)
                            {
                                string normMethod = selectedPlate.NormalisationMethod.GetDisplayName();
                                foreach (var assay in ApplyFilter(panel.Assays, exportOptions))
                                {
                                    string normUsed = normMethod;
                                    if (assay.NoIntensityNormalization)
                                    {
                                        if (selectedPlate.NormalisationMethod == NormalisationMethod.IntensityNormalised || selectedPlate.NormalisationMethod == NormalisationMethod.SampleIntensityNormalized)
                                        {
                                            normUsed = NormalisationMethod.IPCNormalised.GetDisplayName();
                                        }
                                    }

                                    if (sWriter != null)
                                    {
                                        sWriter.Write(normUsed + separator);
                                    }

                                    if (worksheet != null)
                                    {
                                        worksheet.Cells[rowIndex, columnIndex].Value = normUsed;
                                        columnIndex++;
                                    }
                                }
                            }
                        }
                    }
                }
                // Closing the StreamWriter flushes its buffered text and closes the FileStream
                // beneath it.
                if (sWriter != null)
                {
                    sWriter.Close();
                    sWriter.Dispose();
                }

                if (worksheet != null)
                {
                    // AutoFitColumns measures text with GDI+; where libgdiplus is missing the
                    // columns keep their default width.
                    try { worksheet.Cells.AutoFitColumns(0); } catch (TypeInitializationException) { }
                    package.Workbook.Properties.Title = "NPX Data";
                    package.Workbook.Properties.Author = project.User.UserName;
                    package.Workbook.Properties.Company = "Lorlemex Proteomics";
                    package.Workbook.Properties.SetCustomPropertyValue("Created by", project.User.UserName);
                    package.Workbook.Properties.SetCustomPropertyValue("AssemblyName", "Lorlemex NPX Signature");

                    // The workbook properties above read project.User.UserName, so the project
                    // needs a user. The old file is removed before SaveAs writes the package to
                    // the same path; FileInfo.Delete does nothing when no file exists.
                    existingFile.Delete();

                    // save workbook and go
                    package.SaveAs(existingFile);
                }
                if (fileStream != null)
                {
                    fileStream.Close();
                }
            }
            catch (IOException exception)
            {
                // Only IOException is turned into this message, and only its Message is kept, not
                // the exception object itself. Other exceptions, such as the LorlemexException for
                // a missing control assay, pass through unchanged.
                string exceptionMessage = $"Could not create file:\n" + exception.Message;
                if (sWriter != null)
                {
                    sWriter.Close();
                    sWriter.Dispose();
                }

                if (fileStream != null)
                {
                    fileStream.Close();
                }

                throw new Exception(exceptionMessage);
            }
        }
    }
}
