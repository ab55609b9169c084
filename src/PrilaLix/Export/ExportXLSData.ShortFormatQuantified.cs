/*
 * Writes a wide, quantified export of a project's plates either to a CSV file or to an Excel
 * worksheet named "Quantified Data". The file name's extension, ".csv" or ".xlsx", picks the
 * target. A first pass walks the panels and their plates from validExportPlates and picks samples
 * by the export options. It groups those samples into one output row per row key and records, for
 * each row, which sample and which plate each panel contributed. The writing pass then emits a
 * fixed header block, one data row per key with each panel's values, plate ID, QC warning and
 * optional QC deviation, and, when assays are exported, per-plate and per-assay summary rows. Most
 * cells go through paired guarded writes, with lineCount as the sheet row and rowCount as the
 * sheet column, so both layouts advance in step.
 */
using OfficeOpenXml;
using PrilaLix.DataModel;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using DColor = System.Drawing.Color;

namespace PrilaLix.Export
{
    public static partial class ExportXLSData
    {
        /// <summary>
        /// Extension on Project. data supplies the display type, version text, BOM choice and the
        /// panel/plate selection; exportOptions supplies the separators and which sample and assay
        /// groups are included. validExportPlates is the only source of plates: the selection in
        /// data only decides which panels are walked. Output goes to filename; an IOException while
        /// writing is rethrown as a plain Exception carrying its message, and the missing-control
        /// checks can stop the export with a LorlemexException.
        /// </summary>
        public static void ExportShortFormatQuantified(this Project project, ExportDataConfig data, string filename, ExportOptions exportOptions, IEnumerable<Plate> validExportPlates)
        {
            // Only compared against DisplayType.Quantified when the panel header row and the CSV
            // unit row are written; the datapoint values themselves are always rendered with
            // DisplayType.Quantified through displaySettings further down.
            DisplayType npxDataDisplayOption = data.DisplayType;

            // Distinct panels in first-seen order, deduplicated by GUID. Their order fixes the
            // order of every per-panel block in the output: assay columns, Plate ID, QC Warning
            // and deviation columns, and the LLOQ, ULOQ, frequency and normalization rows.
            List<Panel> panels = new List<Panel>();
            // Row key to the first sample registered under that key. The key is the plain sample
            // name for SampleType.Sample and the name plus a per-panel running number for every
            // other type, so same-named samples on different panels share one output row.
            Dictionary<string, Sample> exportSamples = new Dictionary<string, Sample>();
            // Row key to a map from panel short name to the sample that panel contributes to the
            // row. The first sample seen for a panel wins; later samples with the same key on the
            // same panel are not stored.
            Dictionary<string, Dictionary<string, Sample>> PlateSampleDatapiont = new Dictionary<string, Dictionary<string, Sample>>();

            // Row key to a map from Panel to the plate that supplied that row's sample. As with
            // the map above, only the first plate per panel is kept for each key.
            Dictionary<string, Dictionary<Panel, Plate>> PlateSamplePlate = new Dictionary<string, Dictionary<Panel, Plate>>();

            // Created only when filename ends with ".csv". Every CSV write below checks it for
            // null, so with an .xlsx name all CSV calls are skipped.
            StreamWriter csvWriter = null;


            FileInfo excel = null;
            // Set only for an .xlsx name. A name can't end with both extensions, so at most one of
            // csvWriter and sheet is non-null. With any other extension both stay null, the whole
            // writing pass runs, and nothing is written.
            ExcelPackage excelPackage = null;
            ExcelWorksheet sheet = null;
            // Fill colours for data cells. belowLOD marks values under the LOD, under the
            // quantified LLOQ or above ULOQ. qcBackground marks failed datapoints, assays or
            // samples and takes precedence over belowLOD.
            DColor belowLOD = ColorExtension.UnderLODColor;
            DColor qcBackground = ColorExtension.FailedDataBackgroundColor;

            // Every plate walked in the first pass, in panel order and then plate order. The
            // per-plate summary rows near the end get one row for each entry.
            List<Plate> AssayExportPlates = new List<Plate>();

            // Number format used for all numeric CSV text and passed to the value rendering, so
            // doubles print with the chosen decimal separator regardless of the thread culture.
            // For example 1.5 prints as 1,5 when DecimalSeparator is ",".
            NumberFormatInfo NumberFormat = new NumberFormatInfo()
            {
                NumberDecimalSeparator = exportOptions.DecimalSeparator,
                CurrencyDecimalSeparator = exportOptions.DecimalSeparator,
                PercentDecimalSeparator = exportOptions.DecimalSeparator
            };

            // The two branches fill the same collections with the same steps and differ only in
            // which panels are walked. With a panel or plate selection the panels are data.Panels,
            // or every distinct panel of validExportPlates when data.Panels is empty. Without any
            // selection they are the distinct panels of validExportPlates.
            if (data.Panels.Any() || data.Plates.Any())
            {
                IEnumerable<Panel> PanelsToInclude = data.Panels;

                if (!data.Panels.Any())
                {
                    // Used when only plates were selected: the panels are taken from the valid
                    // plates rather than from the selection itself.
                    PanelsToInclude = validExportPlates.Select(x => x.Panel).Distinct();
                }

                foreach (Panel panel in PanelsToInclude)
                {
                    // Deduplicates by GUID, so a panel object listed more than once appears once
                    // in the header columns.
                    if (!panels.Any(x => x.GUID == panel.GUID))
                    {
                        panels.Add(panel);
                    }

                    // Plates are matched to the panel by GUID among validExportPlates. A selected
                    // panel with no valid plate still gets its header columns, but contributes no
                    // samples, so its data cells are padded empty.
                    IEnumerable<Plate> platesWithPanel = validExportPlates.Where(x => x.Panel.GUID == panel.GUID);

                    if (data.Plates.Any())
                    {
                        platesWithPanel = validExportPlates.Where(x => x.Panel.GUID == panel.GUID);
                    }

                    // Running count per non-Sample name, shared by all plates of this panel and
                    // reset for the next panel. Example: three IPC wells on plate 1 and three on
                    // plate 2 of panel A become keys "IPC 1" to "IPC 6". Panel B starts again at
                    // "IPC 1", so its first IPC joins the row of panel A's first IPC.
                    Dictionary<string, int> NameCount = new Dictionary<string, int>();

                    foreach (Plate plate in platesWithPanel)
                    {
                        List<Sample> samplesToInclude = new List<Sample>();

                        // Registered before sample selection, so a plate whose samples are all
                        // filtered out still gets its own assay warning, quantifiable level and
                        // plate LOD rows.
                        AssayExportPlates.Add(plate);

                        // The three filters append in a fixed order: calibrator types, IPC and
                        // negative controls first, then control, QC and reference samples, then
                        // regular samples. Within each group they follow the GetSortedSamples
                        // order, and this order decides which sample first claims a row key and
                        // how the numbering runs.
                        if (exportOptions.ExportControlsCalibrators)
                        {
                            samplesToInclude.AddRange(plate.GetSortedSamples(project.SortSamplesByRow).Where(smpl => smpl.Type == SampleType.IPC || smpl.Type == SampleType.Calibrator || smpl.Type == SampleType.CalibratorA || smpl.Type == SampleType.CalibratorB || smpl.Type == SampleType.CalibratorC || smpl.Type == SampleType.NegCtrl));
                        }

                        if (exportOptions.ExportControlSamples)
                        {
                            samplesToInclude.AddRange(plate.GetSortedSamples(project.SortSamplesByRow).Where(smpl => SampleType.AllControlTypes.Contains(smpl.Type) || smpl.Type == SampleType.QC || smpl.Type == SampleType.ReferenceControl));
                        }

                        if (exportOptions.ExportSamples)
                        {
                            samplesToInclude.AddRange(plate.GetSortedSamples(project.SortSamplesByRow).Where(smpl => smpl.Type == SampleType.Sample));
                        }

                        foreach (Sample sample in samplesToInclude)
                        {
                            // Row key for this sample. It is the plain name only for
                            // SampleType.Sample; every other type gets the per-panel number
                            // appended below.
                            string OriginalSampleName = sample.Name;

                            if (sample.Type != SampleType.Sample)
                            {
                                if (NameCount.ContainsKey(sample.Name))
                                {
                                    NameCount[sample.Name]++;
                                }
                                else
                                {
                                    NameCount.Add(sample.Name, 1);
                                }

                                // For example, the second sample named "NC" of a non-Sample type
                                // on this panel gets the key "NC 2". The suffix lives only in the
                                // key: the printed row name comes later from OriginalName or Name.
                                OriginalSampleName = sample.Name + " " + NameCount[sample.Name];
                            }

                            #region Populate Datapiont and plate count.
                            // The first sample per key wins. It supplies the row's printed name,
                            // the plate whose LOD drives cell colouring, and the Name used to find
                            // QC samples on every panel's plate.
                            if (!exportSamples.ContainsKey(OriginalSampleName))
                            {
                                exportSamples.Add(OriginalSampleName, sample);
                            }

                            #region Add Plates Dictionary.
                            // Gets or creates the panel-to-plate map for this key, so each key has
                            // an entry here whenever it has one in exportSamples.
                            Dictionary<Panel, Plate> platesList;
                            {
                                if (!PlateSamplePlate.ContainsKey(OriginalSampleName))
                                {
                                    platesList = new Dictionary<Panel, Plate>();
                                    PlateSamplePlate.Add(OriginalSampleName, platesList);
                                }
                                else
                                {
                                    platesList = PlateSamplePlate[OriginalSampleName];
                                }

                                // Keeps the first plate per panel for this key; a later plate of
                                // the same panel with the same key doesn't replace it.
                                if (!platesList.ContainsKey(plate.Panel))
                                {
                                    platesList.Add(plate.Panel, plate);
                                }
                            }
                            #endregion

                            #region Add Datapoints Dictionary.
                            // Gets or creates the panel-to-sample map for this key, filled in the
                            // same step as the two maps above so the writing pass can index all
                            // three by the same key.
                            Dictionary<string, Sample> datapoints;
                            {
                                if (!PlateSampleDatapiont.ContainsKey(OriginalSampleName))
                                {
                                    datapoints = new Dictionary<string, Sample>();

                                    PlateSampleDatapiont.Add(OriginalSampleName, datapoints);
                                }
                                else
                                {
                                    datapoints = PlateSampleDatapiont[OriginalSampleName];
                                }

                                // Keyed by panel ShortName, whereas PlateSamplePlate is keyed by
                                // the Panel object. The writing pass looks up both with the same
                                // panel, so two panels sharing a short name would share this slot.
                                if (!datapoints.ContainsKey(plate.Panel.ShortName))
                                {
                                    datapoints.Add(plate.Panel.ShortName, sample);
                                }
                            }
                            #endregion

                            #endregion
                        }
                    }
                }
            }
            else
            {
                // Same grouping as the branch above, walking every distinct panel of
                // validExportPlates. The calibrator filter lists the same sample types in a
                // different order, which doesn't change the result because a Where keeps plate
                // order.
                foreach (Panel panel in validExportPlates.Select(x => x.Panel).Distinct())
                {
                    if (!panels.Any(x => x.GUID == panel.GUID))
                    {
                        panels.Add(panel);
                    }

                    Dictionary<string, int> NameCount = new Dictionary<string, int>();

                    foreach (Plate plate in validExportPlates.Where(x => x.Panel.GUID == panel.GUID))
                    {
                        List<Sample> samplesToInclude = new List<Sample>();

                        AssayExportPlates.Add(plate);

                        if (exportOptions.ExportControlsCalibrators)
                        {
                            samplesToInclude.AddRange(plate.GetSortedSamples(project.SortSamplesByRow).Where(smpl => smpl.Type == SampleType.IPC || smpl.Type == SampleType.NegCtrl || smpl.Type == SampleType.Calibrator || smpl.Type == SampleType.CalibratorA || smpl.Type == SampleType.CalibratorB || smpl.Type == SampleType.CalibratorC));
                        }

                        if (exportOptions.ExportControlSamples)
                        {
                            samplesToInclude.AddRange(plate.GetSortedSamples(project.SortSamplesByRow).Where(smpl => SampleType.AllControlTypes.Contains(smpl.Type) || smpl.Type == SampleType.QC || smpl.Type == SampleType.ReferenceControl));
                        }

                        if (exportOptions.ExportSamples)
                        {
                            samplesToInclude.AddRange(plate.GetSortedSamples(project.SortSamplesByRow).Where(smpl => smpl.Type == SampleType.Sample));
                        }

                        foreach (Sample sample in samplesToInclude)
                        {
                            string OriginalSampleName = sample.Name;

                            if (sample.Type != SampleType.Sample)
                            {
                                if (NameCount.ContainsKey(sample.Name))
                                {
                                    NameCount[sample.Name]++;
                                }
                                else
                                {
                                    NameCount.Add(sample.Name, 1);
                                }

                                OriginalSampleName = sample.Name + " " + NameCount[sample.Name];
                            }

                            #region Populate Datapiont and plate count.
                            if (!exportSamples.ContainsKey(OriginalSampleName))
                            {
                                exportSamples.Add(OriginalSampleName, sample);
                            }

                            #region Add Plates Dictionary.
                            Dictionary<Panel, Plate> platesList;
                            {
                                if (!PlateSamplePlate.ContainsKey(OriginalSampleName))
                                {
                                    platesList = new Dictionary<Panel, Plate>();
                                    PlateSamplePlate.Add(OriginalSampleName, platesList);
                                }
                                else
                                {
                                    platesList = PlateSamplePlate[OriginalSampleName];
                                }

                                if (!platesList.ContainsKey(plate.Panel))
                                {
                                    platesList.Add(plate.Panel, plate);
                                }
                            }
                            #endregion

                            #region Add Datapoints Dictionary.
                            Dictionary<string, Sample> datapoints;
                            {
                                if (!PlateSampleDatapiont.ContainsKey(OriginalSampleName))
                                {
                                    datapoints = new Dictionary<string, Sample>();

                                    PlateSampleDatapiont.Add(OriginalSampleName, datapoints);
                                }
                                else
                                {
                                    datapoints = PlateSampleDatapiont[OriginalSampleName];
                                }

                                if (!datapoints.ContainsKey(plate.Panel.ShortName))
                                {
                                    datapoints.Add(plate.Panel.ShortName, sample);
                                }
                            }
                            #endregion

                            #endregion
                        }
                    }
                }
            }

            FileStream fileMode = null;


            try
            {
                // string.EndsWith(string) compares case-sensitively, so a name ending in ".CSV"
                // matches neither target.
                if (filename.EndsWith(".csv"))
                {
                    // File.Create truncates an existing file. The stream is closed at the end of
                    // the try block or in the IOException handler.
                    fileMode = File.Create(filename);
                    csvWriter = new StreamWriter(fileMode);
                }

                // Cursor for the sheet: despite the names, lineCount is the 1-based sheet row and
                // rowCount the 1-based sheet column. Each section resets rowCount to 1 and
                // advances lineCount, and every CSV field has a matching column step.
                int columnCount = 1;
                int lineCount = 1;
                int rowCount = 1;

                // CSV field separator, kept apart from the decimal separator held in NumberFormat.
                string separator = exportOptions.Separator;

                if (filename.EndsWith(".xlsx"))
                {
                    excel = new FileInfo(filename);
                    // If the .xlsx file already exists, EPPlus opens it. A "Quantified Data"
                    // sheet from an earlier export is removed before the new one is added.
                    excelPackage = new ExcelPackage(excel);
                    if (excelPackage.Workbook.Worksheets["Quantified Data"] != null)
                    {
                        excelPackage.Workbook.Worksheets.Delete("Quantified Data");
                    }
                    // Added fresh on every export, so the sheet starts empty and cells are
                    // addressed from row 1, column 1.
                    sheet = excelPackage.Workbook.Worksheets.Add("Quantified Data");
                }



                #region BOM

                // new StreamWriter(Stream) encodes UTF-8 without a preamble, so writing U+FEFF as
                // the first character is what puts the byte order mark into the file. It must come
                // before any other text.
                if (data.WriteBOM && csvWriter != null)
                {
                    csvWriter.Write('\ufeff');
                }
                #endregion

                #region File Info

                // Row 1: the project name in column A and the product name with version in column
                // B.
                if (project.Name != null)
                {
                    if (sheet != null)
                    {
                        sheet.Cells[lineCount, rowCount].Value = project.Name;
                        // The "@" format marks the cell as text in Excel, so names that look like
                        // numbers or dates stay as typed. Every label cell below does the same.
                        sheet.Cells[lineCount, rowCount].Style.Numberformat.Format = "@";
                    }
                    else if (csvWriter != null)
                    {
                        csvWriter.Write(QS(separator, project.Name));
                    }
                }

                rowCount++;

                if (sheet != null)
                {
                    sheet.Cells[lineCount, rowCount].Value = "Lorlemex NPX Signature " + data.Version;
                    sheet.Cells[lineCount, rowCount].Style.Numberformat.Format = "@";
                }
                if (csvWriter != null)
                {
                    // The CSV separator is written even when the project name is null, so the
                    // version text always lands in the second field.
                    csvWriter.Write(separator);
                }
                if (csvWriter != null)
                {
                    csvWriter.Write("Lorlemex NPX Signature " + data.Version);
                }

                // Moves to row 2. The CSV line for row 1 is ended only after the cursor moves, and
                // then row 2 is written with a single WriteLine.
                rowCount = 1;

                lineCount++;
                columnCount++;

                if (csvWriter != null)
                {
                    csvWriter.WriteLine();
                }

                if (sheet != null)
                {
                    sheet.Cells[lineCount, rowCount].Value = "Quantified data";
                    sheet.Cells[lineCount, rowCount].Style.Numberformat.Format = "@";
                }
                if (csvWriter != null)
                {
                    csvWriter.WriteLine("Quantified data");
                }
                #endregion

                #region Panel Header


                // Row 3, the panel header: one cell above each column of the data rows, holding
                // that column's panel name and version.
                lineCount++;
                columnCount++;
                rowCount = 1;


                if (sheet != null)
                {
                    sheet.Cells[lineCount, rowCount].Value = "Panel";
                    sheet.Cells[lineCount, rowCount].Style.Numberformat.Format = "@";
                }
                if (csvWriter != null)
                {
                    csvWriter.Write("Panel");
                }
                if (csvWriter != null)
                {
                    csvWriter.Write(separator);
                }

                rowCount++;

                #region Write Exported Assays headers.

                // Repeats the panel label once per exported assay of that panel. nrToExport counts
                // non-control assays when ExportAssays is set plus internal-control assays when
                // ExportControlAssays is set. For example, 92 regular and 4 control assays with
                // both options give 96 labelled columns.
                if (exportOptions.ExportAssays || exportOptions.ExportControlAssays)
                {
                    foreach (Panel panel in panels)
                    {
                        int nrToExport = 0;
                        if (exportOptions.ExportAssays)
                        {
                            nrToExport = panel.Assays.Count(ass => !ass.InternalControl);

                        }
                        if (exportOptions.ExportControlAssays)
                        {
                            nrToExport += panel.Assays.Count(ass => ass.InternalControl);
                        }

                        for (int i = 0; i < nrToExport; i++)
                        {
                            if (csvWriter != null)
                            {
                                csvWriter.Write(panel.Name + "(v." + panel.Version + ")");
                            }
                            if (csvWriter != null)
                            {
                                csvWriter.Write(separator);
                            }

                            if (sheet != null)
                            {
                                sheet.Cells[lineCount, rowCount].Value = panel.Name + "(v." + panel.Version + ")";
                                sheet.Cells[lineCount, rowCount].Style.Numberformat.Format = "@";
                            }

                            rowCount++;
                        }
                    }
                }

                #endregion

                #region Write the panel name.
                // One label per panel above its Plate ID column, written whatever the display
                // type.
                foreach (Panel panel in panels)
                {
                    if (csvWriter != null)
                    {
                        csvWriter.Write(panel.Name + "(v." + panel.Version + ")");
                    }
                    if (csvWriter != null)
                    {
                        csvWriter.Write(separator);
                    }

                    if (sheet != null)
                    {
                        sheet.Cells[lineCount, rowCount].Value = panel.Name + "(v." + panel.Version + ")";
                        sheet.Cells[lineCount, rowCount].Style.Numberformat.Format = "@";
                    }

                    rowCount++;
                }

                #endregion

                #region Write the panel qc name if long format.

                // Labels above the QC Warning columns, and with ExportQCDeviation two more per
                // panel above the deviation columns, appear only when the display type isn't
                // Quantified.
                if (npxDataDisplayOption != DisplayType.Quantified)
                {
                    foreach (Panel panel in panels)
                    {
                        if (sheet != null)
                        {
                            sheet.Cells[lineCount, rowCount].Value = panel.Name + "(v." + panel.Version + ")";
                            sheet.Cells[lineCount, rowCount].Style.Numberformat.Format = "@";
                        }

                        rowCount++;

                        if (csvWriter != null)
                        {
                            csvWriter.Write(panel.Name + "(v." + panel.Version + ")");
                        }
                        if (csvWriter != null)
                        {
                            csvWriter.Write(separator);
                        }
                    }

                    if (exportOptions.ExportQCDeviation)
                    {
                        foreach (Panel panel in panels)
                        {
                            if (sheet != null)
                            {
                                sheet.Cells[lineCount, rowCount].Value = panel.Name + "(v." + panel.Version + ")";
                                sheet.Cells[lineCount, rowCount].Style.Numberformat.Format = "@";

                                // The sheet column advances twice per panel here, once inside this
                                // block and once after it, matching the two CSV fields written
                                // below.
                                rowCount++;

                                sheet.Cells[lineCount, rowCount].Value = panel.Name + "(v." + panel.Version + ")";
                                sheet.Cells[lineCount, rowCount].Style.Numberformat.Format = "@";
                            }

                            rowCount++;

                            if (csvWriter != null)
                            {
                                csvWriter.Write(panel.Name + "(v." + panel.Version + ")");
                            }
                            if (csvWriter != null)
                            {
                                csvWriter.Write(separator);
                            }

                            if (csvWriter != null)
                            {
                                csvWriter.Write(panel.Name + "(v." + panel.Version + ")");
                            }
                            if (csvWriter != null)
                            {
                                csvWriter.Write(separator);
                            }
                        }
                    }
                }

                #endregion

                // A trailing separator and the line end close the CSV panel header row.
                if (csvWriter != null)
                {
                    csvWriter.Write(separator);
                }
                if (csvWriter != null)
                {
                    csvWriter.WriteLine();
                }

                #endregion

                #region Assay Header


                // Row 4, the assay header: assay short names in the same per-panel order as the
                // data columns, then the per-panel Plate ID, QC Warning and optional deviation
                // labels. The CSV line is left open here and ended when the Uniprot section
                // starts.
                rowCount = 1;

                lineCount++;
                columnCount++;

                if (csvWriter != null)
                {
                    csvWriter.Write("Assay");
                }
                if (csvWriter != null)
                {
                    csvWriter.Write(separator);
                }

                if (sheet != null)
                {
                    sheet.Cells[lineCount, rowCount].Value = "Assay";
                    sheet.Cells[lineCount, rowCount].Style.Numberformat.Format = "@";
                }

                rowCount++;

                #region Write Exported Assays row.

                if (exportOptions.ExportAssays || exportOptions.ExportControlAssays)
                {
                    foreach (Panel panel in panels)
                    {
                        // ApplyFilter decides which assays get a column. Every per-assay row below
                        // walks panels and ApplyFilter in this same order, which keeps their cells
                        // under these headers.
                        foreach (Assay assay in ApplyFilter(panel.Assays, exportOptions))
                        {
                            if (csvWriter != null)
                            {
                                csvWriter.Write(assay.ShortName);
                            }
                            if (csvWriter != null)
                            {
                                csvWriter.Write(separator);
                            }

                            if (sheet != null)
                            {
                                sheet.Cells[lineCount, rowCount].Style.Numberformat.Format = "@";
                                sheet.Cells[lineCount, rowCount].Value = assay.ShortName;
                            }

                            rowCount++;
                        }
                    }
                }

                #endregion

                #region Plate ID or *QC Warning*


                // All Plate ID labels come before all QC Warning labels. With panels A and B the
                // order is Plate ID, Plate ID, QC Warning, QC Warning, matching the data rows,
                // which write every panel's plate name before any QC status.
                for (int i = 0; i < panels.Count; i++)
                {
                    if (csvWriter != null)
                    {
                        csvWriter.Write("Plate ID");
                    }
                    if (csvWriter != null)
                    {
                        csvWriter.Write(separator);
                    }

                    if (sheet != null)
                    {
                        sheet.Cells[lineCount, rowCount].Value = "Plate ID";
                        sheet.Cells[lineCount, rowCount].Style.Numberformat.Format = "@";
                    }

                    rowCount++;
                }

                for (int i = 0; i < panels.Count; i++)
                {
                    if (csvWriter != null)
                    {
                        csvWriter.Write("QC Warning");
                    }

                    if (csvWriter != null)
                    {
                        csvWriter.Write(separator);
                    }

                    if (sheet != null)
                    {
                        sheet.Cells[lineCount, rowCount].Value = "QC Warning";
                        sheet.Cells[lineCount, rowCount].Style.Numberformat.Format = "@";
                    }

                    rowCount++;
                }

                // Two deviation columns per panel: the incubation control value and then the
                // detection control value, as named in the Uniprot row beneath.
                if (exportOptions.ExportQCDeviation)
                {
                    for (int i = 0; i < panels.Count; i++)
                    {
                        if (csvWriter != null)
                        {
                            csvWriter.Write("QC Deviation from median");
                        }

                        if (csvWriter != null)
                        {
                            csvWriter.Write(separator);
                        }

                        if (csvWriter != null)
                        {
                            csvWriter.Write("QC Deviation from median");
                        }

                        if (csvWriter != null)
                        {
                            csvWriter.Write(separator);
                        }

                        if (sheet != null)
                        {
                            sheet.Cells[lineCount, rowCount].Value = "QC Deviation from median";
                            sheet.Cells[lineCount, rowCount].Style.Numberformat.Format = "@";

                            rowCount++;

                            sheet.Cells[lineCount, rowCount].Value = "QC Deviation from median";
                            sheet.Cells[lineCount, rowCount].Style.Numberformat.Format = "@";
                        }

                        rowCount++;
                    }
                }

                #endregion

                #region Uniprot ID.


                // Row 5, Uniprot IDs. The leading WriteLine ends the CSV assay header line.
                rowCount = 1;

                lineCount++;
                columnCount++;


                if (csvWriter != null)
                {
                    csvWriter.WriteLine();
                }


                if (csvWriter != null)
                {
                    csvWriter.Write("Uniprot ID");
                }
                if (csvWriter != null)
                {
                    csvWriter.Write(separator);
                }

                if (sheet != null)
                {
                    sheet.Cells[lineCount, rowCount].Value = "Uniprot ID";
                    sheet.Cells[lineCount, rowCount].Style.Numberformat.Format = "@";
                }

                rowCount++;

                #region Write Exported Assays assay Uniprot ID.

                if (exportOptions.ExportAssays || exportOptions.ExportControlAssays)
                {
                    foreach (Panel panel in panels)
                    {
                        foreach (Assay assay in ApplyFilter(panel.Assays, exportOptions))
                        {
                            // A null or empty ID becomes an empty string before StringToCSVCell,
                            // while the sheet receives the raw UniprotID.
                            string uniprotEntry = StringToCSVCell(string.IsNullOrEmpty(assay.UniprotID) ? "" : assay.UniprotID, separator);

                            if (csvWriter != null)
                            {
                                csvWriter.Write(uniprotEntry);
                            }
                            if (csvWriter != null)
                            {
                                csvWriter.Write(separator);
                            }

                            if (sheet != null)
                            {
                                sheet.Cells[lineCount, rowCount].Value = assay.UniprotID;
                                sheet.Cells[lineCount, rowCount].Style.Numberformat.Format = "@";
                            }

                            rowCount++;
                        }
                    }
                }

                #endregion

                #region Plate ID.


                // Leaves this row's Plate ID cells empty, then the QC Warning cells below, one
                // field per panel each, so the control names that follow fall under the deviation
                // columns.
                for (int i = 0; i < panels.Count; i++)
                {
                    if (csvWriter != null)
                    {
                        csvWriter.Write(separator);
                    }

                    rowCount++;
                }

                #region Quantified data.

                for (int i = 0; i < panels.Count; i++)
                {
                    if (csvWriter != null)
                    {
                        csvWriter.Write(separator);
                    }

                    rowCount++;
                }
                #endregion

                #region QC Deviation
                // Under each panel's two deviation columns this row names the control assays whose
                // values the data rows show.
                if (exportOptions.ExportQCDeviation)
                {
                    foreach (Panel panel in panels)
                    {
                        // Incubation control candidates are internal-control assays named "inc
                        // ctrl 1" or "inc ctrl", compared in lower case. An assay named "inc ctrl
                        // 2", searched among all assays, replaces the candidate; without one,
                        // incCtrl2 falls back to the first candidate.
                        List<Assay> assayQCs = panel.Assays.Where(ass => ass.InternalControl && (ass.ShortName.ToLower().Equals("inc ctrl 1") || ass.ShortName.ToLower().Equals("inc ctrl"))).ToList();

                        Assay incCtrl = null;
                        Assay incCtrl2 = null;
                        Assay detCtrl = null;

                        if (assayQCs.Any())
                        {
                            incCtrl = assayQCs.First();
                        }

                        assayQCs = panel.Assays.Where(ass => ass.ShortName.ToLower().Equals("inc ctrl 2")).ToList();

                        if (assayQCs.Any())
                        {
                            incCtrl2 = assayQCs.First();
                        }
                        else
                        {
                            incCtrl2 = incCtrl;
                        }

                        // The detection control is required. A panel without an assay named "det
                        // ctrl" ends the export with a LorlemexException, and a workbook is then
                        // never saved.
                        assayQCs = panel.Assays.Where(ass => ass.ShortName.ToLower().Equals("det ctrl")).ToList();

                        if (assayQCs.Any())
                        {
                            detCtrl = assayQCs.First();
                        }
                        else
                        {
                            throw new LorlemexException("Could not find Detection Control assay", LorlemexExceptionType.IdentifyAssayError);
                        }

                        // StringToCSVCell prepares the name for the CSV field; the sheet below
                        // receives the plain ShortName.
                        string entry = StringToCSVCell(incCtrl2.ShortName, separator);
                        if (csvWriter != null)
                        {
                            csvWriter.Write(entry);
                        }
                        if (csvWriter != null)
                        {
                            csvWriter.Write(separator);
                        }

                        entry = StringToCSVCell(detCtrl.ShortName, separator);
                        if (csvWriter != null)
                        {
                            csvWriter.Write(entry);
                        }

                        if (csvWriter != null)
                        {
                            csvWriter.Write(separator);
                        }

                        if (sheet != null)
                        {
                            sheet.Cells[lineCount, rowCount].Value = incCtrl2.ShortName;
                            sheet.Cells[lineCount, rowCount].Style.Numberformat.Format = "@";

                            rowCount++;

                            sheet.Cells[lineCount, rowCount].Value = detCtrl.ShortName;
                            sheet.Cells[lineCount, rowCount].Style.Numberformat.Format = "@";
                        }

                        rowCount++;
                    }
                }
                #endregion

                #endregion

                #endregion

                #endregion

                #region Ols ID

                // Row 6, each exported assay's LorlemexID. No trailing padding is written; the
                // line ends when the unit section starts.
                rowCount = 1;

                lineCount++;
                columnCount++;


                if (csvWriter != null)
                {
                    csvWriter.WriteLine();
                }

                if (csvWriter != null)
                {
                    csvWriter.Write("LorlemexID");
                }

                if (csvWriter != null)
                {
                    csvWriter.Write(separator);
                }

                if (sheet != null)
                {
                    sheet.Cells[lineCount, rowCount].Value = "LorlemexID";
                    sheet.Cells[lineCount, rowCount].Style.Numberformat.Format = "@";
                }

                rowCount++;

                #region Write Exported Assays assay ID.

                // Same panel and ApplyFilter order as the assay header, so each ID sits under its
                // short name.
                if (exportOptions.ExportAssays || exportOptions.ExportControlAssays)
                {
                    foreach (Panel panel in panels)
                    {
                        foreach (Assay assay in ApplyFilter(panel.Assays, exportOptions))
                        {
                            if (csvWriter != null)
                            {
                                csvWriter.Write(assay.LorlemexID);
                            }

                            if (csvWriter != null)
                            {
                                csvWriter.Write(separator);
                            }

                            if (sheet != null)
                            {
                                sheet.Cells[lineCount, rowCount].Value = assay.LorlemexID;
                                sheet.Cells[lineCount, rowCount].Style.Numberformat.Format = "@";
                            }

                            rowCount++;
                        }
                    }
                }


                #endregion
                #endregion

                #region Units

                // Unit row. Units are shown only for assays with a calibrator level (UseCalLow,
                // UseCalMedium or UseCalHigh); the other assays keep an empty cell so the columns
                // stay aligned.
                rowCount = 1;

                lineCount++;
                columnCount++;

                if (csvWriter != null)
                {
                    csvWriter.WriteLine();
                }

                // Since at most one target exists, this if/else picks the sheet layout or the CSV
                // one. The sheet gets the unit row whenever assays are exported; the CSV gets it
                // only when the display type is Quantified.
                if (sheet != null)
                {
                    if (exportOptions.ExportAssays || exportOptions.ExportControlAssays)
                    {
                        sheet.Cells[lineCount, rowCount].Value = "Unit";
                        rowCount++;

                        foreach (Panel panel in panels)
                        {
                            foreach (Assay assay in ApplyFilter(panel.Assays, exportOptions))
                            {
                                if (assay.UseCalLow || assay.UseCalMedium || assay.UseCalHigh)
                                {
                                    sheet.Cells[lineCount, rowCount].Value = assay.Unit;

                                    using (ExcelRange range = sheet.Cells[lineCount, rowCount])
                                    {
                                        range.Style.Numberformat.Format = "@";
                                    }
                                }

                                rowCount++;
                            }
                        }

                        // An extra row step: together with the step at the start of the data
                        // section it leaves one empty sheet row between units and data, matching
                        // the empty CSV line.
                        lineCount++;
                    }
                }
                else if (csvWriter != null && npxDataDisplayOption == DisplayType.Quantified)
                {

                    if (exportOptions.ExportAssays || exportOptions.ExportControlAssays)
                    {
                        csvWriter.Write("Unit" + separator);

                        foreach (Panel panel in panels)
                        {
                            foreach (Assay assay in ApplyFilter(panel.Assays, exportOptions))
                            {
                                if (assay.UseCalLow || assay.UseCalMedium || assay.UseCalHigh)
                                {
                                    csvWriter.Write(assay.Unit);
                                }

                                csvWriter.Write(separator);
                            }
                        }

                        csvWriter.WriteLine();
                    }
                }
                #endregion

                #region Datapoint


                // Data rows, one per key in exportSamples. The preceding CSV line is always ended
                // already at this point, so this WriteLine leaves one empty line between the
                // header block and the data.
                rowCount = 1;

                lineCount++;
                columnCount++;

                if (csvWriter != null)
                {
                    csvWriter.WriteLine();
                }

                foreach (string sampleName in exportSamples.Keys)
                {
                    Sample sample = exportSamples[sampleName];
                    // Every key of exportSamples was added to PlateSampleDatapiont and
                    // PlateSamplePlate in the same step, so this indexer and the one for plates
                    // below always find an entry.
                    Dictionary<string, Sample> datapoints = PlateSampleDatapiont[sampleName];


                    // The row label is the first sample's OriginalName when set, else its Name,
                    // never the numbered key, so numbered control rows print with their plain
                    // names.
                    if (!string.IsNullOrEmpty(sample.OriginalName))
                    {
                        if (csvWriter != null)
                        {
                            csvWriter.Write(QS(separator, sample.OriginalName));
                        }

                        if (sheet != null)
                        {
                            sheet.Cells[lineCount, rowCount].Value = sample.OriginalName;
                            sheet.Cells[lineCount, rowCount].Style.Numberformat.Format = "@";
                        }
                    }
                    else
                    {
                        if (csvWriter != null)
                        {
                            csvWriter.Write(QS(separator, sample.Name));
                        }

                        if (sheet != null)
                        {
                            sheet.Cells[lineCount, rowCount].Value = sample.Name;
                            sheet.Cells[lineCount, rowCount].Style.Numberformat.Format = "@";
                        }
                    }

                    if (csvWriter != null)
                    {
                        csvWriter.Write(separator);
                    }

                    rowCount++;

                    #region Write Exported Assays datapoint.

                    // Settings for rendering each value: Quantified with 5 decimals and the CSV
                    // number format. ExportFormat is switched per value between CSV and Excel
                    // below, and the object is created anew for each row.
                    DisplaySettings displaySettings = new DisplaySettings
                    {
                        DisplayType = DisplayType.Quantified,
                        DecimalPrecision = 5,
                        DataDisplayOption = project.NPXDataDisplayOption,
                        NumberFormatInfo = NumberFormat,
                        IsRnD = project.IsRnD,
                        ExportLayout = ExportLayout.Wide
                    };

                    foreach (Panel panel in panels)
                    {
                        // The number of columns this panel occupies in the header, used only to
                        // pad the row when it has no sample from this panel.
                        int nrToExport = 0;
                        if (exportOptions.ExportAssays)
                        {
                            nrToExport = panel.Assays.Count(ass => !ass.InternalControl);

                        }
                        if (exportOptions.ExportControlAssays)
                        {
                            nrToExport += panel.Assays.Count(ass => ass.InternalControl);
                        }

                        // The else branch pads the missing columns when datapoints is null or
                        // when the sample has no entry for this panel.
                        if (datapoints != null && datapoints.ContainsKey(panel.ShortName))
                        {
                            if (datapoints.ContainsKey(panel.ShortName))
                            {
                                Sample sampleI = datapoints[panel.ShortName];

                                IEnumerable<DataPoint> toExport;
                                // Picks the datapoints by the same two options that sized the
                                // header; the cells follow the order of sampleI.Datapoints.Values.
                                // With neither option set the list is empty, but this block is
                                // only reached through the row loop, which runs whether or not
                                // assays are exported.
                                if (exportOptions.ExportControlAssays && exportOptions.ExportAssays)
                                {
                                    toExport = sampleI.Datapoints.Values;
                                }
                                else if (exportOptions.ExportAssays)
                                {
                                    toExport = sampleI.Datapoints.Values.Where(dp => !dp.Assay.InternalControl);
                                }
                                else if (exportOptions.ExportControlAssays)
                                {
                                    toExport = sampleI.Datapoints.Values.Where(dp => dp.Assay.InternalControl);
                                }
                                else
                                {
                                    toExport = new List<DataPoint>();
                                }

                                foreach (DataPoint dp in toExport)
                                {
                                    // The LOD comes from the plate of the row's first sample,
                                    // keyed by the assay short name. It stays NaN when the key is
                                    // missing or the assay name is blank, and any comparison with
                                    // NaN is false, so the below-LOD case then never applies.
                                    double LOD = double.NaN;
                                    if (!string.IsNullOrWhiteSpace(dp.Assay.Name))
                                    {
                                        LOD = sample.Plate.LOD.ContainsKey(dp.Assay.ShortName) ? sample.Plate.LOD[dp.Assay.ShortName] : double.NaN;
                                    }

                                    displaySettings.ExportFormat = ExportFormat.CSV;

                                    // Rendered for CSV first; GetValue formats it with the display
                                    // settings, including the separator-aware NumberFormat.
                                    DatapointCalculatedValue value = dp.QuantifiedDisplayValue(displaySettings);

                                    if (csvWriter != null)
                                    {
                                        csvWriter.Write(value.GetValue(displaySettings));
                                    }
                                    else if (sheet != null)
                                    {
                                        // Sheet cells get a value only for calibrated assays; the
                                        // other assays leave the cell empty but still take their
                                        // column.
                                        if (dp.Assay.UseCalLow || dp.Assay.UseCalMedium || dp.Assay.UseCalHigh)
                                        {
                                            displaySettings.ExportFormat = ExportFormat.Excel;

                                            // Recomputed with ExportFormat.Excel to produce the
                                            // value stored in the cell.
                                            value = dp.QuantifiedDisplayValue(displaySettings);

                                            using (ExcelRange range = sheet.Cells[lineCount, rowCount])
                                            {
                                                // Only the first matching case colours the fill.
                                                // Failure wins over all, then the below-LOD flag,
                                                // NPX below the plate LOD, the quantified value
                                                // below the assay's quantified LLOQ, and the
                                                // above-ULOQ flag. All but failure and the LLOQ case
                                                // skip internal controls, and all but failure use
                                                // the belowLOD colour.
                                                if (dp.AssayFailed || dp.Failed || sample.Failed)
                                                {
                                                    range.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                                                    range.Style.Fill.BackgroundColor.SetColor(qcBackground);
                                                }
                                                else if (dp.LODStatus().HasFlag(LODStatus.BelowParamA) && !dp.Assay.InternalControl)
                                                {
                                                    range.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                                                    range.Style.Fill.BackgroundColor.SetColor(belowLOD);
                                                }
                                                else if (dp.NpxValue < LOD && !dp.Assay.InternalControl)
                                                {
                                                    range.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                                                    range.Style.Fill.BackgroundColor.SetColor(belowLOD);
                                                }
                                                else if (dp.QuantifiedValue < dp.Assay.QuantifiedLLOQ)
                                                {
                                                    range.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                                                    range.Style.Fill.BackgroundColor.SetColor(belowLOD);
                                                }
                                                else if (dp.LODStatus().HasFlag(LODStatus.AboveULOQ) && !dp.Assay.InternalControl)
                                                {
                                                    range.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                                                    range.Style.Fill.BackgroundColor.SetColor(belowLOD);
                                                }


                                                // Real numbers get five decimals; any other value is
                                                // formatted as text.
                                                range.Style.Numberformat.Format = value.IsRealNumber() ? "0.00000" : "@";

                                                // Flagged samples or assays get red font,
                                                // independent of the fill colour chosen above.
                                                if (sampleI.Flagged || dp.AssayFlagged)
                                                {
                                                    range.Style.Font.Color.SetColor(System.Drawing.Color.Red);
                                                }
                                            }

                                            // A NaN double is stored as its ToString() text rather
                                            // than as a number; any other value is stored as
                                            // returned.
                                            sheet.Cells[lineCount, rowCount].Value = ((value.Value is double d2 && double.IsNaN(d2)) ? d2.ToString() : value.Value);
                                        }
                                    }
                                    // A separator follows every value, whatever the assay type, so
                                    // each CSV field stays under its header.
                                    if (csvWriter != null)
                                    {
                                        csvWriter.Write(separator);
                                    }

                                    rowCount++;
                                }
                            }
                        }
                        else
                        {
                            // Pads nrToExport empty fields, or empty columns in the sheet, for a
                            // panel that contributed no sample to this row.
                            for (int i = 0; i < nrToExport; i++)
                            {
                                if (csvWriter != null)
                                {
                                    csvWriter.Write(separator);
                                }

                                rowCount++;
                            }
                        }
                    }
                    #endregion

                    // This row's panel-to-plate map, used by the Plate ID, QC Warning and
                    // deviation cells.
                    Dictionary<Panel, Plate> plates = PlateSamplePlate[sampleName];

                    #region Write plate id.

                    // One Plate ID cell per panel. It is empty when the row has no plate for that
                    // panel, but the field and the column are always consumed.
                    foreach (Panel panel in panels)
                    {
                        if (plates.ContainsKey(panel))
                        {
                            Plate plate = plates[panel];

                            if (plate != null)
                            {
                                if (csvWriter != null)
                                {
                                    csvWriter.Write(QS(separator, plate.Name));
                                }

                                if (sheet != null)
                                {
                                    sheet.Cells[lineCount, rowCount].Value = plate.Name;
                                }
                            }
                        }

                        if (csvWriter != null)
                        {
                            csvWriter.Write(separator);
                        }

                        rowCount++;
                    }
                    #endregion

                    #region Write plate qc flags

                    // QC Warning per panel: "N/A" when the project ignores QC, "Warning" when the
                    // sample on that panel's plate is flagged or failed, else "Pass". A panel
                    // without a plate leaves the cell empty.
                    foreach (Panel panel in panels)
                    {
                        if (plates.ContainsKey(panel))
                        {
                            Plate plate = plates[panel];

                            if (plate != null)
                            {
                                // Looks the sample up by the first sample's Name, not by the row
                                // key, so for numbered controls it finds the entry that
                                // plate.Samples holds under the plain name.
                                Sample sample2 = plate.Samples[sample.Name];

                                if (project.IgnoreQc)
                                {
                                    if (csvWriter != null)
                                    {
                                        csvWriter.Write("N/A");

                                    }
                                    if (sheet != null)
                                    {
                                        sheet.Cells[lineCount, rowCount].Value = "N/A";
                                    }
                                }
                                else if (sample2.Flagged || sample2.Failed)
                                {
                                    if (csvWriter != null)
                                    {
                                        csvWriter.Write("Warning");
                                    }

                                    if (sheet != null)
                                    {
                                        sheet.Cells[lineCount, rowCount].Value = "Warning";
                                    }
                                }
                                else
                                {
                                    if (csvWriter != null)
                                    {
                                        csvWriter.Write("Pass");
                                    }

                                    if (sheet != null)
                                    {
                                        sheet.Cells[lineCount, rowCount].Value = "Pass";
                                    }
                                }
                            }
                        }

                        if (csvWriter != null)
                        {
                            csvWriter.Write(separator);
                        }
                        rowCount++;
                    }
                    #endregion

                    #region QC Deviation

                    // Deviation cells per panel, two each when ExportQCDeviation is set, in the
                    // same order as the deviation headers.
                    foreach (Panel panel in panels)
                    {
                        if (plates.ContainsKey(panel))
                        {
                            Plate plate = plates[panel];

                            if (plate != null)
                            {
                                Sample sample2 = plate.Samples[sample.Name];

                                // With QC ignored, both deviation cells read "N/A" instead of
                                // values.
                                if (project.IgnoreQc && exportOptions.ExportQCDeviation)
                                {
                                    if (csvWriter != null)
                                    {
                                        csvWriter.Write("N/A");

                                    }
                                    if (csvWriter != null)
                                    {
                                        csvWriter.Write(separator);
                                    }
                                    if (csvWriter != null)
                                    {
                                        csvWriter.Write("N/A");
                                    }

                                    if (sheet != null)
                                    {
                                        sheet.Cells[lineCount, rowCount].Value = "N/A";
                                        rowCount++;
                                        sheet.Cells[lineCount, rowCount].Value = "N/A";
                                    }
                                }
                                else if (exportOptions.ExportQCDeviation)
                                {
                                    // Prefers an internal-control datapoint whose short name
                                    // starts with "inc ctrl 2", otherwise any whose name starts
                                    // with "inc ctrl", which also matches "inc ctrl 1". With
                                    // neither present the export stops with a LorlemexException.
                                    List<DataPoint> assayQCs = sample2.Datapoints.Values.Where(dp => dp.Assay.InternalControl && dp.Assay.ShortName.ToLower().StartsWith("inc ctrl 2")).ToList();

                                    DataPoint incCtrl2 = null;
                                    DataPoint detCtrl = null;

                                    if (assayQCs.Any())
                                    {
                                        incCtrl2 = assayQCs.First();
                                    }
                                    else
                                    {
                                        assayQCs = sample2.Datapoints.Values.Where(dp => dp.Assay.InternalControl && dp.Assay.ShortName.ToLower().StartsWith("inc ctrl")).ToList();
                                        if (assayQCs.Any())
                                        {
                                            incCtrl2 = assayQCs.First();
                                        }
                                        else
                                        {
                                            throw new LorlemexException("Could not find Incubation Control assay", LorlemexExceptionType.IdentifyAssayError);
                                        }

                                    }

                                    // The detection control is matched by the prefix "det ctrl"
                                    // among internal controls and is required in the same way.
                                    assayQCs = sample2.Datapoints.Values.Where(dp => dp.Assay.InternalControl && dp.Assay.ShortName.ToLower().StartsWith("det ctrl")).ToList();

                                    if (assayQCs.Any())
                                    {
                                        detCtrl = assayQCs.First();
                                    }
                                    else
                                    {
                                        throw new LorlemexException("Could not find Detection Control assay", LorlemexExceptionType.IdentifyAssayError);
                                    }

                                    // A failed row sample leaves both CSV deviation fields empty;
                                    // the sheet still receives both values.
                                    if (!sample.Failed)
                                    {
                                        if (csvWriter != null)
                                        {
                                            // MedianCorrectedNPX printed with five decimals and
                                            // the chosen decimal separator; for example -0.25
                                            // becomes "-0,25000" with a comma.
                                            csvWriter.Write(incCtrl2.MedianCorrectedNPX.ToString("0.00000", NumberFormat));
                                        }
                                    }


                                    if (csvWriter != null)
                                    {
                                        csvWriter.Write(separator);
                                    }

                                    if (!sample.Failed)
                                    {
                                        if (csvWriter != null)
                                        {
                                            csvWriter.Write(detCtrl.MedianCorrectedNPX.ToString("0.00000", NumberFormat));
                                        }
                                    }

                                    if (sheet != null)
                                    {
                                        sheet.Cells[lineCount, rowCount].Value = incCtrl2.MedianCorrectedNPX;
                                        using (ExcelRange range = sheet.Cells[lineCount, rowCount])
                                        {
                                            range.Style.Numberformat.Format = "0.00000";
                                        }

                                        rowCount++;

                                        sheet.Cells[lineCount, rowCount].Value = detCtrl.MedianCorrectedNPX;
                                        using (ExcelRange range = sheet.Cells[lineCount, rowCount])
                                        {
                                            range.Style.Numberformat.Format = "0.00000";
                                        }
                                    }
                                }

                                if (csvWriter != null)
                                {
                                    csvWriter.Write(separator);
                                }
                                rowCount++;
                            }
                            else if (exportOptions.ExportQCDeviation)
                            {
                                if (csvWriter != null)
                                {
                                    csvWriter.Write(separator);
                                }

                                if (csvWriter != null)
                                {
                                    csvWriter.Write(separator);
                                }

                                // Column steps are taken only for the sheet here, since rowCount
                                // addresses sheet cells only.
                                if (sheet != null)
                                {
                                    rowCount++;
                                    rowCount++;
                                }
                            }
                        }
                        else
                        {
                            if (exportOptions.ExportQCDeviation)
                            {
                                if (csvWriter != null)
                                {
                                    csvWriter.Write(separator);
                                }

                                if (csvWriter != null)
                                {
                                    csvWriter.Write(separator);
                                }

                                if (sheet != null)
                                {
                                    rowCount++;
                                    rowCount++;
                                }
                            }
                        }
                    }
                    #endregion

                    // Ends the data row and resets the cursor to column 1 of the next sheet row.
                    if (csvWriter != null)
                    {
                        csvWriter.WriteLine();
                    }

                    lineCount++;
                    columnCount++;
                    rowCount = 1;
                }
                #endregion
                /*********************************   SECOND PART ASSAY INFORMATION *****************************************/

                #region Assay inform


                if (exportOptions.ExportAssays || exportOptions.ExportControlAssays)
                {
                    #region Assay warning

                    // The summary block below runs only when some assay group is exported. Assay
                    // warning rows come first, one per exported plate: each starts at column 2
                    // with that plate's own panel assays and ends with the plate name.
                    foreach (Plate plate in AssayExportPlates)
                    {
                        rowCount = 1;

                        lineCount++;
                        columnCount++;

                        if (csvWriter != null)
                        {
                            csvWriter.WriteLine();
                        }

                        if (csvWriter != null)
                        {
                            csvWriter.Write("Assay warning" + separator);
                        }

                        if (sheet != null)
                        {
                            sheet.Cells[lineCount, rowCount++].Value = "Assay warning";

                        }

                        foreach (Assay assay in ApplyFilter(plate.Panel.Assays, exportOptions))
                        {
                            if (assay.UseCalLow || assay.UseCalMedium || assay.UseCalHigh)
                            {
                                if (!assay.InternalControl)
                                {
                                    // The cell is filled only for calibrated non-control assays,
                                    // and only when the plate has a sample whose type isn't
                                    // SampleType.Any. The status comes from the first such sample
                                    // in sorted order.
                                    if (plate.Samples.Values.Any(smpl => (smpl.Type != SampleType.Any)))
                                    {
                                        DataPoint firstDataPoint = plate.GetSortedSamples(project.SortSamplesByRow).First(smpl => (smpl.Type != SampleType.Any)).DataPointForAssay(assay);

                                        // "Fail" when the assay failed on that datapoint, else
                                        // "Warning" when the assay is flagged, else "Pass".
                                        string warning = firstDataPoint.AssayFailed ? "Fail" : firstDataPoint.AssayFlagged ? "Warning" : "Pass";

                                        if (csvWriter != null)
                                        {
                                            csvWriter.Write(warning);
                                        }

                                        if (sheet != null)
                                        {
                                            sheet.Cells[lineCount, rowCount].Value = warning;

                                            using (ExcelRange range = sheet.Cells[lineCount, rowCount])
                                            {
                                                range.Style.Numberformat.Format = "@";
                                            }
                                        }
                                    }
                                }
                            }

                            // The column and separator advance for every assay, whether or not its
                            // cell was filled.
                            rowCount++;

                            if (csvWriter != null)
                            {
                                csvWriter.Write(separator);
                            }
                        }

                        if (csvWriter != null)
                        {
                            csvWriter.Write(QS(separator, plate.Name));
                        }

                        if (sheet != null)
                        {
                            // The sheet writes the plate name and then steps two columns, the
                            // post-increment plus the step below; the CSV writes the name and one
                            // separator.
                            sheet.Cells[lineCount, rowCount++].Value = plate.Name;
                        }

                        rowCount++;

                        if (csvWriter != null)
                        {
                            csvWriter.Write(separator);
                        }
                    }

                    #endregion

                    #region Lowest quantifiable level

                    foreach (Plate plate in AssayExportPlates)
                    {
                        // Lowest quantifiable level rows are written for every exported plate
                        // except those whose panel type is Focus.
                        if (plate.Panel.PanelType != PanelType.Focus)
                        {
                            rowCount = 1;

                            lineCount++;
                            columnCount++;

                            if (csvWriter != null)
                            {
                                csvWriter.WriteLine();
                            }

                            if (csvWriter != null)
                            {
                                csvWriter.Write("Lowest quantifiable level" + separator);
                            }

                            if (sheet != null)
                            {
                                sheet.Cells[lineCount, rowCount++].Value = "Lowest quantifiable level";

                            }

                            foreach (Assay assay in ApplyFilter(plate.Panel.Assays, exportOptions))
                            {
                                if (assay.UseCalLow || assay.UseCalMedium || assay.UseCalHigh)
                                {
                                    if (!assay.InternalControl)
                                    {
                                        double LLOQ_I = assay.LLOQ;

                                        // Indexes plate.LOD directly, so every calibrated
                                        // non-control assay reached here is expected to have a LOD
                                        // entry under its short name.
                                        double plateLOD = plate.LOD[assay.ShortName];

                                        // Takes the larger of the assay LLOQ and the plate LOD and
                                        // converts it through Calculate4PL. For example, an LLOQ
                                        // of 2.1 and a plate LOD of 1.4 give Calculate4PL(2.1,
                                        // assay).
                                        double lowestQuantifiableLevel = DataPoint.Calculate4PL(Math.Max(LLOQ_I, plateLOD), assay);

                                        if (csvWriter != null)
                                        {
                                            csvWriter.Write(lowestQuantifiableLevel.ToString("0.00000", NumberFormat));
                                        }

                                        if (sheet != null)
                                        {
                                            sheet.Cells[lineCount, rowCount].Value = lowestQuantifiableLevel;

                                            using (ExcelRange range = sheet.Cells[lineCount, rowCount])
                                            {
                                                range.Style.Numberformat.Format = "0.00000";
                                            }
                                        }
                                    }
                                }

                                rowCount++;

                                if (csvWriter != null)
                                {
                                    csvWriter.Write(separator);
                                }
                            }

                            if (csvWriter != null)
                            {
                                csvWriter.Write(QS(separator, plate.Name));
                            }

                            if (sheet != null)
                            {
                                sheet.Cells[lineCount, rowCount++].Value = plate.Name;
                            }

                            rowCount++;

                            if (csvWriter != null)
                            {
                                csvWriter.Write(separator);
                            }
                        }
                    }
                    #endregion

                    #region Plate LOD

                    // Plate LOD rows: one per exported plate, with the same column layout as the
                    // rows above.
                    foreach (Plate plate in AssayExportPlates)
                    {
                        rowCount = 1;

                        lineCount++;
                        columnCount++;

                        if (csvWriter != null)
                        {
                            csvWriter.WriteLine();
                        }

                        if (csvWriter != null)
                        {
                            csvWriter.Write("PlateLOD" + separator);
                        }

                        if (sheet != null)
                        {
                            sheet.Cells[lineCount, rowCount++].Value = "PlateLOD";

                        }

                        foreach (Assay assay in ApplyFilter(plate.Panel.Assays, exportOptions))
                        {
                            if (assay.UseCalLow || assay.UseCalMedium || assay.UseCalHigh)
                            {
                                if (!assay.InternalControl)
                                {
                                    // The plate LOD is converted through the same Calculate4PL as
                                    // above. A NaN result is written as the text "NaN" in both
                                    // targets instead of a formatted number.
                                    double plateLOD = DataPoint.Calculate4PL(plate.LOD[assay.ShortName], assay);

                                    if (double.IsNaN(plateLOD))
                                    {
                                        if (csvWriter != null)
                                        {
                                            csvWriter.Write("NaN");
                                        }
                                    }
                                    else if (csvWriter != null)
                                    {
                                        csvWriter.Write(plateLOD.ToString("0.00000", NumberFormat));
                                    }

                                    if (sheet != null)
                                    {
                                        if (!double.IsNaN(plateLOD))
                                        {
                                            sheet.Cells[lineCount, rowCount].Value = plateLOD;

                                            using (ExcelRange range = sheet.Cells[lineCount, rowCount])
                                            {
                                                range.Style.Numberformat.Format = "0.00000";
                                            }
                                        }
                                        else
                                        {
                                            sheet.Cells[lineCount, rowCount].Value = "NaN";
                                        }
                                    }
                                }
                            }

                            rowCount++;

                            if (csvWriter != null)
                            {
                                csvWriter.Write(separator);
                            }
                        }

                        if (csvWriter != null)
                        {
                            csvWriter.Write(QS(separator, plate.Name));
                        }

                        if (csvWriter != null)
                        {
                            csvWriter.Write(separator);
                        }

                        if (sheet != null)
                        {
                            sheet.Cells[lineCount, rowCount++].Value = plate.Name;
                        }

                        rowCount++;
                    }
                    #endregion

                    #region LLOQ/ULOQ

                    // The LLOQ and ULOQ rows span all panels rather than single plates and show
                    // each assay's quantified limits. Cells are filled only for calibrated
                    // non-control assays; the others stay empty but keep their column.
                    rowCount = 1;

                    lineCount++;
                    columnCount++;

                    #region LLOQ/ULOQ
                    if (csvWriter != null)
                    {
                        csvWriter.WriteLine();
                        csvWriter.Write("LLOQ" + separator);
                        foreach (Panel panel in panels)
                        {
                            foreach (Assay assay in ApplyFilter(panel.Assays, exportOptions))
                            {
                                if (assay.UseCalLow || assay.UseCalMedium || assay.UseCalHigh)
                                {
                                    if (!assay.InternalControl)
                                    {
                                        double lloq = assay.QuantifiedLLOQ;

                                        csvWriter.Write(lloq.ToString("0.00000", NumberFormat));
                                    }
                                }

                                csvWriter.Write(separator);
                            }
                        }

                        rowCount = 1;

                        // lineCount moves here for the CSV and inside the sheet block for sheets.
                        // With only one target, the ULOQ row always sits one row below the LLOQ
                        // row.
                        lineCount++;
                        columnCount++;

                        csvWriter.WriteLine();
                        csvWriter.Write("ULOQ" + separator);

                        foreach (Panel panel in panels)
                        {
                            foreach (Assay assay in ApplyFilter(panel.Assays, exportOptions))
                            {
                                if (assay.UseCalLow || assay.UseCalMedium || assay.UseCalHigh)
                                {
                                    if (!assay.InternalControl)
                                    {
                                        double uloq = assay.QuantifiedULOQ;

                                        csvWriter.Write(uloq.ToString("0.00000", NumberFormat));
                                    }
                                }

                                csvWriter.Write(separator);
                            }
                        }
                    }


                    if (sheet != null)
                    {
                        sheet.Cells[lineCount, rowCount].Value = "LLOQ";

                        rowCount++;

                        foreach (Panel panel in panels)
                        {
                            foreach (Assay assay in ApplyFilter(panel.Assays, exportOptions))
                            {
                                if (assay.UseCalLow || assay.UseCalMedium || assay.UseCalHigh)
                                {
                                    if (!assay.InternalControl)
                                    {
                                        double lloq = assay.QuantifiedLLOQ;

                                        sheet.Cells[lineCount, rowCount].Value = lloq;

                                        using (ExcelRange range = sheet.Cells[lineCount, rowCount])
                                        {
                                            range.Style.Numberformat.Format = "0.00000";
                                        }
                                    }
                                }

                                rowCount++;
                            }
                        }

                        rowCount = 1;
                        lineCount++;

                        sheet.Cells[lineCount, rowCount].Value = "ULOQ";

                        rowCount++;

                        foreach (Panel panel in panels)
                        {
                            foreach (Assay assay in ApplyFilter(panel.Assays, exportOptions))
                            {
                                if (assay.UseCalLow || assay.UseCalMedium || assay.UseCalHigh)
                                {
                                    if (!assay.InternalControl)
                                    {
                                        double uloq = assay.QuantifiedULOQ;

                                        sheet.Cells[lineCount, rowCount].Value = uloq;

                                        using (ExcelRange range = sheet.Cells[lineCount, rowCount])
                                        {
                                            range.Style.Numberformat.Format = "0.00000";
                                        }
                                    }
                                }

                                rowCount++;
                            }
                        }
                    }
                    #endregion
                    #endregion

                    #region Detectionfreq.
                    // Missing data frequency row. Counts cover every row sample of type Sample or
                    // of a control type, across all panels, per assay.
                    rowCount = 1;

                    lineCount++;
                    columnCount++;

                    if (csvWriter != null)
                    {
                        csvWriter.WriteLine();
                    }

                    if (csvWriter != null)
                    {
                        csvWriter.Write("Missing Data freq.");
                    }
                    if (csvWriter != null)
                    {
                        csvWriter.Write(separator);
                    }

                    if (sheet != null)
                    {
                        sheet.Cells[lineCount, rowCount].Value = "Missing Data freq.";
                    }

                    rowCount++;

                    // countPerAssay counts missing values and countPerAssayTotal counts all values
                    // with a named assay. Both get their entry together, so a key in the first
                    // means a total of at least 1 in the second, and the division below never
                    // divides by zero.
                    Dictionary<Assay, int> countPerAssay = new Dictionary<Assay, int>();
                    Dictionary<Assay, int> countPerAssayTotal = new Dictionary<Assay, int>();

                    foreach (string sampleName in exportSamples.Keys)
                    {
                        Dictionary<string, Sample> datapoints = PlateSampleDatapiont[sampleName];

                        foreach (Panel panel in panels)
                        {
                            if (datapoints != null && datapoints.ContainsKey(panel.ShortName))
                            {
                                Sample sampleI = datapoints[panel.ShortName];

                                // Only samples of type Sample or of a control type are counted;
                                // calibrators and other types are left out unless AllControlTypes
                                // contains them.
                                if (sampleI.Type == SampleType.Sample || SampleType.AllControlTypes.Contains(sampleI.Type))
                                {
                                    foreach (DataPoint dp in sampleI.Datapoints.Values)
                                    {
                                        if (!string.IsNullOrWhiteSpace(dp.Assay.Name))
                                        {
                                            if (!countPerAssay.ContainsKey(dp.Assay))
                                            {
                                                countPerAssay.Add(dp.Assay, 0);
                                            }

                                            if (!countPerAssayTotal.ContainsKey(dp.Assay))
                                            {
                                                countPerAssayTotal.Add(dp.Assay, 0);
                                            }

                                            // A value counts as missing when the datapoint, sample
                                            // or assay failed, when its NPX is below the LOD of
                                            // this sample's own plate, or, for calibrated assays,
                                            // when its NPX is at or above ULOQ or below LLOQ. The
                                            // first true case adds one.
                                            if (dp.Failed || sampleI.Failed || dp.AssayFailed)
                                            {
                                                countPerAssay[dp.Assay]++;
                                            }
                                            else if (dp.NpxValue < sampleI.Plate.LOD[dp.Assay.ShortName])
                                            {
                                                countPerAssay[dp.Assay]++;
                                            }
                                            else if (((dp.Assay.UseCalLow || dp.Assay.UseCalMedium || dp.Assay.UseCalHigh) && dp.NpxValue >= dp.Assay.ULOQ))
                                            {
                                                countPerAssay[dp.Assay]++;
                                            }
                                            else if ((dp.Assay.UseCalLow || dp.Assay.UseCalMedium || dp.Assay.UseCalHigh) && dp.NpxValue < dp.Assay.LLOQ)
                                            {
                                                countPerAssay[dp.Assay]++;
                                            }

                                            countPerAssayTotal[dp.Assay]++;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    foreach (Panel panel in panels)
                    {
                        foreach (Assay assay in ApplyFilter(panel.Assays, exportOptions))
                        {
                            // The lookups rely on Assay equality between the datapoints' assays
                            // and panel.Assays. An assay with no counted value gets frequency 1,
                            // which shows as 100%.
                            double frequency = 0;

                            if (countPerAssay.ContainsKey(assay))
                            {
                                // Example: 3 missing out of 50 gives 0.06.
                                frequency = (double)countPerAssay[assay] / (double)countPerAssayTotal[assay];
                            }
                            else
                            {
                                frequency = 1;
                            }

                            // The CSV gets the value as a whole-number percentage, so 0.06 becomes
                            // "6%". Internal controls get an empty field.
                            if (csvWriter != null && !assay.InternalControl)
                            {
                                frequency *= 100;
                                csvWriter.Write(frequency.ToString("0") + "%");
                            }
                            if (csvWriter != null)
                            {
                                csvWriter.Write(separator);
                            }
                            else if (sheet != null)
                            {
                                // The sheet stores the fraction rounded to five places with a "0%"
                                // format, so Excel shows 0.06 as 6%. Internal controls stay empty.
                                if (countPerAssay.ContainsKey(assay))
                                {
                                    if (!assay.InternalControl)
                                    {
                                        sheet.Cells[lineCount, rowCount].Value = Math.Round(frequency, 5);

                                        using (ExcelRange range = sheet.Cells[lineCount, rowCount])
                                        {
                                            range.Style.Numberformat.Format = "0%";
                                        }
                                    }
                                }
                                else if (!assay.InternalControl)
                                {
                                    sheet.Cells[lineCount, rowCount].Value = 1d;

                                    using (ExcelRange range = sheet.Cells[lineCount, rowCount])
                                    {
                                        range.Style.Numberformat.Format = "0%";
                                    }
                                }
                            }

                            rowCount++;
                        }
                    }


                    if (csvWriter != null)
                    {
                        csvWriter.WriteLine();
                    }

                    // The next row holds the normalization methods. No line end is written after
                    // it, so a CSV file ends without a final line break.
                    lineCount++;
                    columnCount++;
                    rowCount = 1;

                    #endregion

                    #region Normalization.

                    if (csvWriter != null)
                    {
                        csvWriter.Write("Normalization" + separator);
                    }

                    if (sheet != null)
                    {
                        sheet.Cells[lineCount, rowCount].Value = "Normalization";

                    }


                    rowCount++;

                    foreach (Panel panel in panels)
                    {
                        // The first valid plate whose Panel is this same object supplies the
                        // method for all of the panel's assays. Enumerable.First throws
                        // InvalidOperationException when no plate matches.
                        Plate plate = validExportPlates.First(plt => plt.Panel == panel);
                        if (plate != null)
                        {
                            string normalizationRow = plate.NormalisationMethod.GetDisplayName();

                            foreach (Assay assay in ApplyFilter(panel.Assays, exportOptions))
                            {
                                string rowToExport = normalizationRow;

                                // Assays marked NoIntensityNormalization are shown as IPC
                                // normalised when the plate uses either intensity normalisation
                                // method. Any other method is shown unchanged.
                                if (assay.NoIntensityNormalization)
                                {
                                    if (plate.NormalisationMethod == NormalisationMethod.IntensityNormalised || plate.NormalisationMethod == NormalisationMethod.SampleIntensityNormalized)
                                    {
                                        rowToExport = NormalisationMethod.IPCNormalised.GetDisplayName();
                                    }
                                }

                                if (csvWriter != null)
                                {
                                    csvWriter.Write(rowToExport + separator);
                                }

                                if (sheet != null)
                                {
                                    sheet.Cells[lineCount, rowCount].Value = rowToExport;
                                }

                                rowCount++;
                            }
                        }
                    }

                    #endregion
                }

                #endregion

                if (csvWriter != null)
                {
                    // Close flushes the buffered text to the file.
                    csvWriter.Close();
                    csvWriter.Dispose();
                }

                if (sheet != null)
                {
                    // AutoFitColumns with a minimum width of 0 sizes each column to its content. It
                    // measures text with GDI+; where libgdiplus is missing the columns keep their
                    // default width.
                    try { sheet.Cells.AutoFitColumns(0); } catch (TypeInitializationException) { }

                    // Workbook metadata; Author and the "Created by" custom property both take the
                    // project's user name.
                    excelPackage.Workbook.Properties.Title = "NPX Data";
                    excelPackage.Workbook.Properties.Author = project.User.UserName;
                    excelPackage.Workbook.Properties.Company = "Lorlemex Proteomics";
                    excelPackage.Workbook.Properties.SetCustomPropertyValue("Created by", project.User.UserName);
                    excelPackage.Workbook.Properties.SetCustomPropertyValue("AssemblyName", "Lorlemex NPX Signature");

                    // FileInfo.Delete removes the file on disk and does nothing when it doesn't
                    // exist. Save then writes the package to the same path.
                    excel.Delete();

                    excelPackage.Save();
                }

                if (fileMode != null)
                {
                    fileMode.Close();
                }
            }
            catch (IOException io)
            {
                // On an IOException, the CSV writer and the stream are closed and a plain
                // Exception with this message is thrown. The original exception isn't attached as
                // its inner exception.
                string message = "Could not create file:\n" + io.Message;
                if (csvWriter != null)
                {
                    csvWriter.Close();
                    csvWriter.Dispose();
                }
                if (fileMode != null)
                {
                    fileMode.Close();
                }
                throw new Exception(message);
            }
        }
    }
}
