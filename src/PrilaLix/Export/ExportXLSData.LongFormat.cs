/*
 * Writes the sample-by-assay results of a project as a long table, with one row for each sample
 * and assay, to either a delimited text file or an Excel workbook, depending on the file name's
 * extension. The method first gathers the samples from the chosen plates and panels, keeping only
 * the sample types the export options allow. It then writes a header row whose columns depend on
 * the display type and on which panel types are present. Next it writes one data row per selected
 * datapoint, in assay index order, through either the CSV writer or the EPPlus worksheet. Only one
 * of these two outputs is opened, so the same header and row logic runs once for whichever exists.
 * Any failure closes the text streams and is rethrown as a plain exception carrying the original
 * message.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using PrilaLix;
using PrilaLix.DataModel;


namespace PrilaLix.Export
{



    public static partial class ExportXLSData
    {

        /// <summary>
        /// Method that exports the project data in long format, one row per sample and assay
        /// </summary>
        /// <param name="project">project holding the data</param>
        /// <param name="data">configuration of the export</param>
        /// <param name="filename">file where the data will be export</param>
        /// <param name="exportOptions">object where you can define the separator text and decimal separator</param>
        /// <param name="validExportPlates">list of the plates that will be exported</param>


        public static void ExportLongFormat(this Project project, ExportDataConfig data, String filename, ExportOptions exportOptions,
            IEnumerable<Plate> validExportPlates)
        {

            
                // The text writer pair is set only for a ".csv" name, and the workbook trio only
                // for ".xlsx". Which one is non-null decides the branch that writes the rows. They
                // are declared outside the try so the catch block can close them.
                FileStream sw = null;
                StreamWriter tw = null;

                FileInfo fileinfo = null;
                ExcelPackage pck = null;
                ExcelWorksheet ws = null;

                string separator = exportOptions.Separator;
                // A fresh NumberFormatInfo keeps its default symbols and takes only the decimal
                // separator from the options. With DecimalSeparator "," the value 0.5 formatted as
                // "0.00000" becomes "0,50000".
                NumberFormatInfo number_format_info = new NumberFormatInfo();
                number_format_info.NumberDecimalSeparator = exportOptions.DecimalSeparator;
                number_format_info.CurrencyDecimalSeparator = exportOptions.DecimalSeparator;
                number_format_info.PercentDecimalSeparator = exportOptions.DecimalSeparator;
                // Samples are appended panel by panel and plate by plate. The output rows
                // therefore follow that grouping, and within each plate the plate's own sort
                // order.
                var sampleList = new List<Sample>();
                double totalAssaySum = 0;
                // These colours are used only in the Excel branch: one fills below-LOD values, the
                // other fills cells that have no data.
                Color lorlemexColor = ColorExtension.UnderLODColor;
                Color emptyBgColor = ColorExtension.FailedDataBackgroundColor;
                var sampleTypes = new List<ISampleType>();
                var plateList = new List<Plate>();
                // The display type decides which optional columns exist and which value column is
                // written, in both the header and every data row.
                var displayType = data.DisplayType;


                // Each export flag adds a group of sample types, and samples whose Type is not in
                // this list are dropped. If no flag is set, the list is empty and no rows are
                // written.
                if (exportOptions.ExportSamples)
                {
                    sampleTypes.Add(SampleType.Sample);
                }
                if (exportOptions.ExportControlSamples)
                {
                    sampleTypes.Add(SampleType.Control);
                    sampleTypes.Add(SampleType.QC);
                    sampleTypes.Add(SampleType.ReferenceControl);
                    sampleTypes.Add(SampleType.Control1);
                    sampleTypes.Add(SampleType.Control2);
                    sampleTypes.Add(SampleType.Control3);
                    sampleTypes.Add(SampleType.Control4);
                }
                if (exportOptions.ExportControlsCalibrators)
                {
                    sampleTypes.Add(SampleType.IPC);
                    sampleTypes.Add(SampleType.NegCtrl);
                    sampleTypes.Add(SampleType.Calibrator);
                    sampleTypes.Add(SampleType.CalibratorA);
                    sampleTypes.Add(SampleType.CalibratorB);
                    sampleTypes.Add(SampleType.CalibratorC);
                }

                // When the configuration names no panels, the panels are taken from the exportable
                // plates themselves, in order of first appearance. Plates are then matched back to
                // each panel by GUID.
                if(!data.Panels.Any())
                {
                    foreach (var panel in validExportPlates.Select(x => x.Panel).Distinct())
                    {
                        // Make sure that all plates within the same panel export the same assays
                        foreach (var plate in validExportPlates.Where(x => x.Panel.GUID == panel.GUID))
                        {
                            // GetSortedSamples is given the project's row-or-column ordering flag.
                            // Its result is then filtered to the allowed sample types.
                            sampleList.AddRange(plate.GetSortedSamples(project.SortSamplesByRow)
                                .Where(smpl => sampleTypes.Contains(smpl.Type)));
                            plateList.Add(plate);
                        }

                        

                        totalAssaySum += panel.Assays.Count;
                    }
                }
                else if (data.Panels.Any())
                {

                    // When panels are configured, they are processed in the configured order.
                    // Plates whose panel GUID matches none of them contribute no samples and no
                    // plateList entry.
                    foreach (var panel in data.Panels)
                    {
                        // Make sure that all plates within the same panel export the same assays
                        foreach (var plate in validExportPlates.Where(x => x.Panel.GUID == panel.GUID))
                        {
                            sampleList.AddRange(plate.GetSortedSamples(project.SortSamplesByRow)
                                .Where(smpl => sampleTypes.Contains(smpl.Type)));
                            plateList.Add(plate);
                            totalAssaySum += panel.Assays.Count;
                        }
                    }
                }

                if (data.Samples.Any())
                {
                    // A non-empty sample selection narrows the list to samples that are also in
                    // data.Samples. The panel and plate order built above is kept; an empty
                    // selection keeps every sample.
                    sampleList = sampleList.Where(x => data.Samples.Contains(x)).ToList();
                }

                // The row check runs for the Excel format option before any file is created. It is
                // given the plates and the configuration rather than the filtered sample list.
                if (exportOptions.ExportFormat == ExportFormat.Excel)
                {
                    // Check for number of rows
                    CheckNumberOfRows(validExportPlates, data);
                }

                // The Assay_Warning and MaxLOD columns are present when any exported plate is of
                // their panel type, and then every header and data row writes them.
                var hasAssayWarningColumn = plateList.Any(p => p.Panel.PanelType == PanelType.Focus) && !exportOptions.EnforceInsightsColumns;
                var hasMaxLodColumn = plateList.Any(p => p.Panel.PanelType == PanelType.Target96);

                try
                {
                    // The extension test is case-sensitive. A name that ends in neither ".csv" nor
                    // ".xlsx" opens no output, so every write below is skipped.
                    if (filename.EndsWith(".csv"))
                    {
                        sw = File.Create(filename);
                        tw = new StreamWriter(sw);
                    }

                    // row is the 1-based worksheet row, and temp is the 1-based column cursor that
                    // each cell write advances. The header takes row 1 and data starts at row 2.
                    int row = 1;
                    int xlsIndex = 1;
                    int temp = 1;

                    if (filename.EndsWith(".xlsx"))
                    {
                        fileinfo = new FileInfo(filename);
                        // An existing workbook is removed first, so the package starts empty
                        // instead of loading and appending to the old file.
                        if (fileinfo.Exists)
                        {
                            fileinfo.Delete();
                        }
                        pck = new ExcelPackage(fileinfo);
                        // The sheet is named "Ct Data" only for Ct values; every NPX-based display
                        // type uses "NPX Data".
                        if (displayType == DisplayType.CtValue)
                        {
                            ws = pck.Workbook.Worksheets.Add("Ct Data");
                        }
                        else
                        {
                            ws = pck.Workbook.Worksheets.Add("NPX Data");
                        }
                    }

                    // StreamWriter writes this character as UTF-8 bytes, which puts a byte order
                    // mark at the start of the file before the header.
                    if (data.WriteBOM && tw != null)
                    {
                        tw.Write('\uFEFF');
                    }
                    // Every header cell before the value column ends with a separator. The columns
                    // after it begin with one, so no line ends with a stray separator.
                    tw?.Write($"SampleID{separator}Index{separator}LorlemexID{separator}UniProt{separator}Assay{separator}");

                    if (displayType != DisplayType.CtValue)
                    {
                        tw?.Write("MissingFreq" + separator);
                    }

                    tw?.Write($"Panel{separator}Panel_Version{separator}PlateID{separator}");

                    if (displayType != DisplayType.CtValue)
                    {
                        tw?.Write("QC_Warning" + separator);

                        if (hasAssayWarningColumn)
                        {
                            tw?.Write("Assay_Warning" + separator);
                        }

                        if (hasMaxLodColumn)
                        {
                            tw?.Write("MaxLOD" + separator);
                        }

                        tw?.Write("PlateLOD" + separator);
                    }

                    // This is the value column. In Ct mode it follows PlateID directly, because
                    // the MissingFreq, QC and LOD columns are not written.
                    if (displayType == DisplayType.CtValue)
                    {
                        tw?.Write("Ct");
                    }
                    else if (displayType == DisplayType.NPXValue)
                    {
                        tw?.Write("NPX");
                    }
                    else if (displayType == DisplayType.NPXLinear)
                    {
                        tw?.Write("NPX Linear");
                    }
                    else if (displayType == DisplayType.Quantified)
                    {
                        // In Quantified mode the CSV writes LLOQ, ULOQ, Quantified and Unit as
                        // four headers, and each data row writes the two limits, the value and a
                        // Unit cell.
                        tw?.Write($"LLOQ{separator}ULOQ{separator}Quantified{separator}Unit");
                    }

                    if (displayType != DisplayType.CtValue)
                    {
                        tw?.Write(separator + "Normalization");

                        if (exportOptions.ExportQCDeviation)
                        {
                            tw?.Write(separator + "QC Deviation Inc Ctrl");
                            tw?.Write(separator + "QC Deviation Det Ctrl");
                        }
                    }

                    // The signature version is always the last column in every display type.
                    // WriteLine then ends the header record.
                    tw?.Write(separator + "Lorlemex NPX Signature Version");
                    tw?.WriteLine();

                    // The Excel header follows the CSV order. For NPXValue without Assay_Warning,
                    // MaxLOD or QC deviation, it fills columns 1 to 14: five ID columns,
                    // MissingFreq, three panel and plate columns, QC_Warning, PlateLOD, NPX,
                    // Normalization and the version.
                    if (ws != null)
                    {
                        ws.Cells[row, temp++].Value = "SampleID";
                        ws.Cells[row, temp++].Value = "Index"; //Position
                        ws.Cells[row, temp++].Value = "LorlemexID"; //Lorlemex ID
                        ws.Cells[row, temp++].Value = "UniProt"; //UniProt ID
                        ws.Cells[row, temp++].Value = "Assay";   //Assay(shortname)
                        if (displayType != DisplayType.CtValue)
                        {
                            ws.Cells[row, temp++].Value = "MissingFreq";
                        }
                        ws.Cells[row, temp++].Value = "Panel";
                        ws.Cells[row, temp++].Value = "Panel_Version";
                        ws.Cells[row, temp++].Value = "PlateID";
                        if (displayType != DisplayType.CtValue)
                        {
                            ws.Cells[row, temp++].Value = "QC_Warning";
                            if (hasAssayWarningColumn)
                            {
                                ws.Cells[row, temp++].Value = "Assay_Warning";
                            }
                            if (displayType != DisplayType.CtValue)
                            {
                                if (hasMaxLodColumn)
                                {
                                    ws.Cells[row, temp++].Value = "MaxLOD";
                                }

                                ws.Cells[row, temp++].Value = "PlateLOD";
                            }
                        }

                        if (displayType == DisplayType.CtValue)
                        {
                            ws.Cells[row, temp++].Value = "Ct";
                        }
                        else if (displayType == DisplayType.NPXValue)
                        {
                            ws.Cells[row, temp++].Value = "NPX";
                        }
                        else if (displayType == DisplayType.NPXLinear)
                        {
                            ws.Cells[row, temp++].Value = "NPX Linear";
                        }
                        else if (displayType == DisplayType.Quantified)
                        {
                            // In Quantified mode the sheet labels its value column "NPX" and has
                            // no LLOQ, ULOQ or Unit columns. Its rows below match that shorter
                            // layout.
                            ws.Cells[row, temp++].Value = "NPX";
                        }

                        if (displayType != DisplayType.CtValue)
                        {
                            ws.Cells[row, temp++].Value = "Normalization";
                            if (exportOptions.ExportQCDeviation)
                            {
                                ws.Cells[row, temp++].Value = "QC Deviation Inc Ctrl";
                                ws.Cells[row, temp++].Value = "QC Deviation Det Ctrl";
                            }
                        }

                        // No increment is needed here because this is the final header column.
                        ws.Cells[row, temp].Value = "Lorlemex NPX Signature Version";
                    }

                    // The column cursor goes back to 1 before the first data row. Each data row
                    // resets it again after writing its last cell.
                    row++;
                    temp = 1;

                    // The dictionary is filled only for the assay kinds being exported. When
                    // neither assays nor control assays are exported, it stays null, but each
                    // sample's assay list is then empty, so it is never indexed.
                    Dictionary<Assay, double> missingFrequency = null;
                    if (exportOptions.ExportAssays && exportOptions.ExportControlAssays)
                    {
                        // With both kinds exported, the filter keeps every datapoint that has an
                        // assay, so controls and regular assays are counted together.
                        missingFrequency = project.MissingFrequency(dp => dp.Assay != null);
                    }
                    else if (exportOptions.ExportAssays)
                    {
                        missingFrequency = project.MissingFrequency(dp => dp.Assay.InternalControl == false);

                    }
                    else if (exportOptions.ExportControlAssays)
                    {
                        missingFrequency = project.MissingFrequency(dp => dp.Assay.InternalControl == true);
                    }




                    // Each sample produces one row per exported assay. The control datapoints it
                    // reads are shared by all of its rows.
                    foreach (var sample in sampleList)
                    {
                        var assays = new List<DataPoint>();

                        // The incubation control prefers an assay named exactly "inc ctrl 2",
                        // compared in lower case, and otherwise takes the first whose name
                        // contains "inc ctrl". If neither exists, First throws, and the catch
                        // below rewraps that error.
                        var incctrl = sample.Datapoints.Values.Any(dp => dp.Assay.ShortName.ToLower() == "inc ctrl 2")
                            ? sample.Datapoints.Values.First(dp => dp.Assay.ShortName.ToLower() == "inc ctrl 2")
                            : sample.Datapoints.Values.First(dp => dp.Assay.ShortName.ToLower().Contains("inc ctrl"));
                        // A sample without a "det ctrl" datapoint stops the whole export. The
                        // catch block converts this exception to a plain one that keeps only the
                        // message.
                        if (!sample.Datapoints.Values.Any(dp => dp.Assay.ShortName.ToLower() == "det ctrl"))
                        {
                            throw new LorlemexException("Could not find Detection Control assay", LorlemexExceptionType.IdentifyAssayError);
                        }
                        var detctrl = sample.Datapoints.Values.First(dp => dp.Assay.ShortName.ToLower() == "det ctrl");
                        // The plate's normalisation name is the default Normalization text for
                        // every row of this sample. Some assays override it below.
                        var plateNorm = sample.Plate.NormalisationMethod.GetDisplayName();


                        if(exportOptions.ExportAssays)
                        {
                            // Regular assays are added first and internal controls after them, but
                            // the sort below reorders both by assay index.
                            assays.AddRange(sample.Datapoints.Values.Where(dp => dp.Assay.InternalControl == false));
                        }

                        if(exportOptions.ExportControlAssays)
                        {
                            assays.AddRange(sample.Datapoints.Values.Where(dp => dp.Assay.InternalControl == true));
                        }

                        //Export in correct order
                        assays.Sort((s1, s2) => s1.Assay.Index.CompareTo(s2.Assay.Index));

                        // The CSV branch is taken whenever a text writer exists, so a workbook is
                        // never filled at the same time.
                        if (tw != null)
                        {
                            foreach (var dp in assays)
                            {
                                string maxLod = "";
                                var desc = plateNorm;
                                // Assays that skip intensity normalisation report the IPC
                                // description whenever the plate used either intensity-normalised
                                // method. Otherwise they keep the plate's own method name.
                                if (dp.Assay.NoIntensityNormalization)
                                {
                                    if (sample.Plate.NormalisationMethod == NormalisationMethod.IntensityNormalised ||
                                        sample.Plate.NormalisationMethod == NormalisationMethod.SampleIntensityNormalized)
                                    {
                                        desc = new IPCNormalization().NormalizationDescription;

                                    }

                                }
                                // MaxLOD is formatted ahead of time. It is written only when the
                                // MaxLOD column exists, and NaN is spelled out as "NaN".
                                if (double.IsNaN(dp.Assay.MaxLOD))
                                {
                                    maxLod = "NaN";
                                }
                                else
                                {
                                    maxLod = dp.Assay.MaxLOD.ToString("0.00000", number_format_info);
                                }

                                // Sample QC is "Warning" if the sample is flagged or failed, and
                                // "Pass" otherwise. When the project ignores QC it is always
                                // "N/A".
                                var qc = (sample.Flagged || sample.Failed) ? "Warning" : "Pass";

                                if(project.IgnoreQc)
                                {
                                    qc = "N/A";
                                }

                                // The sample and plate names go through QS with the separator, and
                                // the UniProt ID goes through StringToCSVCell. The Lorlemex ID and
                                // assay short name are written unchanged.
                                tw.Write(
                                    $"{QS(separator, sample.Name)}{separator}{sample.PlatePosition.Position}{separator}{dp.Assay.LorlemexID}{separator}{StringToCSVCell(dp.Assay.UniprotID, separator)}{separator}{dp.Assay.ShortName}{separator}");

                                if (displayType != DisplayType.CtValue)
                                {
                                    // The fraction is formatted either as a whole percentage or
                                    // with five decimals. With ExportPercentages, 0.125 becomes
                                    // "13%"; without it, it becomes "0.12500".
                                    tw.Write((missingFrequency[dp.Assay]).ToString(data.ExportPercentages ? "0%" : "0.00000", number_format_info) + separator);
                                }

                                if (tw != null)
                                {
                                    // The panel version is written with a "v." prefix. For
                                    // example, version 2 is written as "v.2".
                                    tw.Write($"{sample.Plate.Panel.Name}{separator}v.{sample.Plate.Panel.Version}{separator}{QS(separator, sample.Plate.Name)}{separator}");
                                }

                                if (displayType != DisplayType.CtValue)
                                {
                                    tw.Write(qc + separator);
                                    if (hasAssayWarningColumn)
                                    {
                                        // An assay failure wins over an assay flag, so a datapoint
                                        // that is both failed and flagged shows "Fail".
                                        var aqc = dp.AssayFailed ? "Fail" : dp.AssayFlagged ? "Warning" : "Pass";
                                        tw.Write($"{aqc}{separator}");
                                    }

                                    if (hasMaxLodColumn)
                                    {
                                        tw.Write(maxLod + separator);
                                    }

                                    // The plate LOD is looked up by assay short name. A missing
                                    // entry becomes NaN instead of throwing.
                                    var lod = sample.Plate.LOD.ContainsKey(dp.Assay.ShortName)
                                        ? sample.Plate.LOD[dp.Assay.ShortName]
                                        : double.NaN;

                                    // Only NPXValue writes the raw plate LOD, and a missing LOD is
                                    // written as "NaN".
                                    if (displayType == DisplayType.NPXValue)
                                    {
                                        if (double.IsNaN(lod))
                                        {
                                            tw.Write("NaN" + separator);
                                        }
                                        else
                                        {
                                            tw.Write(lod.ToString("0.00000", number_format_info) + separator);
                                        }
                                    }
                                    else if (displayType == DisplayType.Quantified)
                                    {
                                        // In Quantified mode the LOD is converted through the
                                        // assay's 4PL curve before it is written. A NaN result
                                        // leaves the cell empty.
                                        lod = DataPoint.Calculate4PL(lod, dp.Assay);
                                        if (double.IsNaN(lod))
                                        {
                                            tw.Write(separator);
                                        }
                                        else
                                        {
                                            tw.Write(lod.ToString("0.00000", number_format_info) + separator);
                                        }
                                    }
                                    else
                                    {
                                        // NPXLinear, and any other non-Ct type, leaves the
                                        // PlateLOD cell empty but still writes its separator, so
                                        // the columns stay aligned.
                                        tw.Write(separator);
                                    }
                                }

                                if (displayType == DisplayType.Quantified)
                                {
                                    // The two quantification limits come from the assay, not the
                                    // datapoint, so they repeat on every row of that assay.
                                    tw.Write(dp.Assay.QuantifiedLLOQ.ToString("0.00000", number_format_info) + separator + dp.Assay.QuantifiedULOQ.ToString("0.00000", number_format_info) + separator);
                                }

                                // Precision 0 is passed here because numeric values are formatted
                                // to five decimals below, with the export's decimal separator.
                                var ds = new DisplaySettings
                                {
                                    DisplayType = displayType,
                                    DecimalPrecision = 0,
                                    DataDisplayOption = project.NPXDataDisplayOption,
                                    NumberFormatInfo = number_format_info,
                                    ExportLayout = ExportLayout.Long

                                };
                                var value = dp.DisplayValue(ds);

                                // Values that are not real numbers are written as their raw text,
                                // without number formatting.
                                if (!value.IsRealNumber())
                                {
                                    tw.Write($"{value.Value}");
                                }
                                else
                                {
                                    // Prettify number for CSV export
                                    var number = (double)value.Value;
                                    // For example, a value of 3.2 with "," as the decimal
                                    // separator is written as "3,20000".
                                    tw.Write(number.ToString("0.00000", number_format_info) ?? "");
                                }

                                if (displayType == DisplayType.Quantified)
                                {
                                    // The unit follows the value, which matches the four-column
                                    // header order used in Quantified mode.
                                    tw.Write(separator + dp.Assay.Unit);
                                }

                                if (displayType != DisplayType.CtValue)
                                {
                                    tw.Write(separator + desc);
                                    if (exportOptions.ExportQCDeviation)
                                    {
                                        if(project.IgnoreQc)
                                        {
                                            tw.Write(separator + "N/A" + separator + "N/A");
                                        }
                                        else
                                        {
                                            // The QC deviation columns repeat the sample's
                                            // incubation and detection control values, as
                                            // MedianCorrectedNPX, on every assay row.
                                            tw.Write(separator + incctrl.MedianCorrectedNPX.ToString("0.00000", number_format_info) + separator + detctrl.MedianCorrectedNPX.ToString("0.00000", number_format_info));
                                        }
                                    }
                                }

                                // The version closes the row without a trailing separator, in the
                                // same way as the header.
                                tw.Write(separator + data.Version);

                                tw.WriteLine();
                            }
                        }
                        else if (ws != null)
                        {
                            // The Excel branch writes typed cell values and uses number formats in
                            // place of text formatting.
                            foreach (var dp in assays)
                            {
                                var desc = plateNorm;
                                if (dp.Assay.NoIntensityNormalization)
                                {
                                    if (sample.Plate.NormalisationMethod == NormalisationMethod.IntensityNormalised ||
                                        sample.Plate.NormalisationMethod == NormalisationMethod.SampleIntensityNormalized)
                                    {
                                        desc = new IPCNormalization().NormalizationDescription;
                                    }
                                }

                                // Names are stored as plain cell values, so no quoting against the
                                // separator is needed here.
                                ws.Cells[row, temp++].Value = sample.Name;
                                ws.Cells[row, temp++].Value = sample.PlatePosition.Position;
                                ws.Cells[row, temp++].Value = dp.Assay.LorlemexID;//olinkid
                                ws.Cells[row, temp++].Value = dp.Assay.UniprotID; //uniprotid
                                ws.Cells[row, temp++].Value = dp.Assay.ShortName; //assay
                                

                                if (displayType != DisplayType.CtValue)
                                {
                                    // The sheet always stores the raw fraction with a "0%" format,
                                    // whatever ExportPercentages is set to.
                                    ws.Cells[row, temp].Value = missingFrequency[dp.Assay];
                                    // The range is taken before temp is incremented, so formatting
                                    // inside the block still applies to the cell just written.
                                    using (var r = ws.Cells[row, temp])
                                    {
                                        temp++;
                                        r.Style.Numberformat.Format = "0%";
                                    }
                                }

                                ws.Cells[row, temp++].Value = sample.Plate.Panel.Name ?? "";
                                ws.Cells[row, temp++].Value = $"v.{sample.Plate.Panel.Version}";
                                ws.Cells[row, temp++].Value = sample.Plate.Name;

                                if (displayType != DisplayType.CtValue)
                                {
                                    // Sample QC uses the same rule as the CSV branch: "N/A" when
                                    // QC is ignored, otherwise "Warning" if the sample is flagged
                                    // or failed.
                                    ws.Cells[row, temp++].Value = project.IgnoreQc ? "N/A" : (sample.Flagged || sample.Failed) ? "Warning" : "Pass";
                                    if (hasAssayWarningColumn)
                                    {
                                        var aqc = dp.AssayFailed ? "Fail" : dp.AssayFlagged ? "Warning" : "Pass";
                                        ws.Cells[row, temp++].Value = aqc;
                                    }

                                    if (hasMaxLodColumn)
                                    {
                                        using (var r = ws.Cells[row, temp])
                                        {
                                            var number = dp.Assay.MaxLOD;
                                            // MaxLOD is tested after a cast to float. Negative
                                            // infinity and NaN become the text "NaN", and any
                                            // other value is stored as a number with five
                                            // decimals.
                                            if (float.IsNegativeInfinity((float)number) || float.IsNaN((float)number))
                                            {
                                                ws.Cells[row, temp].Value = "NaN";
                                            }
                                            else
                                            {
                                                ws.Cells[row, temp].Value = number;
                                                r.Style.Numberformat.Format = "0.00000";
                                            }

                                            temp++;
                                        }
                                    }
                                    // As in the CSV branch, a missing LOD entry becomes NaN. The
                                    // sheet always writes the plate's raw LOD, whatever the
                                    // display type.
                                    var lod1 = sample.Plate.LOD.ContainsKey(dp.Assay.ShortName)
                                        ? sample.Plate.LOD[dp.Assay.ShortName]
                                        : double.NaN;
                                    if (double.IsNegativeInfinity(lod1) || double.IsNaN(lod1))
                                    {
                                        ws.Cells[row, temp].Value = "NaN";
                                    }
                                    else
                                    {
                                        // The key is known to exist here, because a missing key
                                        // produced NaN and took the branch above.
                                        ws.Cells[row, temp].Value = sample.Plate.LOD[dp.Assay.ShortName];
                                        using (var r = ws.Cells[row, temp])
                                        {
                                            r.Style.Numberformat.Format = "0.00000";
                                        }
                                    }

                                    temp++;
                                }

                                // Excel values are requested with five-decimal precision and the
                                // Excel format. The cell's number format then controls how they
                                // are shown.
                                var ds = new DisplaySettings
                                {
                                    DisplayType = displayType,
                                    DecimalPrecision = 5,
                                    DataDisplayOption = project.NPXDataDisplayOption,
                                    NumberFormatInfo = number_format_info,
                                    ExportLayout = ExportLayout.Long,
                                    ExportFormat = ExportFormat.Excel

                                };
                                var value = dp.DisplayValue(ds);

                                // The value is stored as returned, either a number or text, and
                                // the style below depends on which it is.
                                ws.Cells[row, temp].Value = value.Value;

                                using (var r = ws.Cells[row, temp])
                                {
                                    temp++;
                                    // A cell with no data gets only the empty-data fill. Any other
                                    // cell is formatted as a five-decimal number or as text ("@"),
                                    // then coloured.
                                    if (value.ValueMask != ValueMask.NoData)
                                    {
                                        r.Style.Numberformat.Format = value.IsRealNumber() ? "0.00000" : "@";
                                        // Flags take priority. A flagged datapoint, sample or
                                        // assay gets a red font in NPX modes and skips the
                                        // below-LOD fill.
                                        if ((dp.Flagged || sample.Flagged ||
                                            dp.AssayFlagged) && displayType != DisplayType.CtValue)
                                        {
                                            r.Style.Font.Color.SetColor(Color.Red);
                                        }
                                        else if (dp.LODStatus().HasFlag(LODStatus.BelowLOD) && displayType != DisplayType.CtValue)
                                        {
                                            // In Quantified mode, a value that is below LOD and
                                            // also at or above MaxLOD gets a fixed RGB fill
                                            // instead of the below-LOD colour.
                                            if (displayType == DisplayType.Quantified && dp.LODStatus().HasFlag(LODStatus.GreaterOrEqualMaxLOD))
                                            {
                                                r.Style.Fill.PatternType = ExcelFillStyle.Solid;
                                                r.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.FromArgb(0xA2, 0xD9, 0xF5));
                                            }
                                            //Lorlemex layout purple treatment for below-LOD values of samples and assays that did not fail
                                            else if (dp.Sample.Failed == false && dp.Failed == false)
                                            {
                                                // This fill applies only when neither the sample nor
                                                // the datapoint failed. Failed below-LOD values keep
                                                // the default background.
                                                r.Style.Fill.PatternType = ExcelFillStyle.Solid;
                                                //Fill with lorlemex color
                                                r.Style.Fill.BackgroundColor.SetColor(lorlemexColor);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Empty cells are filled whatever the display type, so Ct
                                        // exports show missing values too.
                                        r.Style.Fill.PatternType = ExcelFillStyle.Solid;
                                        r.Style.Fill.BackgroundColor.SetColor(emptyBgColor);
                                    }
                                }

                                if (displayType != DisplayType.CtValue)
                                {
                                    // The Normalization cell holds the same text chosen above for
                                    // the CSV branch, including the IPC override.
                                    ws.Cells[row, temp++].Value = desc;
                                    if (exportOptions.ExportQCDeviation)
                                    {
                                        if(project.IgnoreQc)
                                        {
                                            // With QC ignored, both deviation cells hold "N/A" and
                                            // are formatted as text.
                                            ws.Cells[row, temp].Value = "N/A";
                                            using (var r = ws.Cells[row, temp++])
                                            {
                                                r.Style.Numberformat.Format = "@";
                                            }
                                            ws.Cells[row, temp].Value = "N/A";
                                            using (var r = ws.Cells[row, temp++])
                                            {
                                                r.Style.Numberformat.Format = "@";
                                            }
                                        }
                                        else
                                        {
                                            // The deviation cells hold the same per-sample control
                                            // values on every assay row, formatted with five
                                            // decimals.
                                            ws.Cells[row, temp].Value = incctrl.MedianCorrectedNPX;
                                            using (var r = ws.Cells[row, temp++])
                                            {
                                                r.Style.Numberformat.Format = "0.00000";
                                            }
                                            ws.Cells[row, temp].Value = detctrl.MedianCorrectedNPX;
                                            using (var r = ws.Cells[row, temp++])
                                            {
                                                r.Style.Numberformat.Format = "0.00000";
                                            }
                                        }
                                        
                                    }
                                }

                                // The version goes in the last column. The cursor is not advanced
                                // because it is reset next.
                                ws.Cells[row, temp].Value = data.Version;

                                temp = 1;
                                row++;
                            }
                        }
                    }

                    // Closing the StreamWriter flushes the buffered text, so the CSV is complete
                    // before the method returns.
                    if (tw != null)
                    {
                        tw.Close();
                    }

                    tw?.Dispose();

                    if (ws != null)
                    {
                        // AutoFitColumns with a minimum width of 0 sizes every column to its
                        // content; on large sheets this can be slow. It measures text with GDI+; where
                        // libgdiplus is missing the columns keep their default width.
                        try { ws.Cells.AutoFitColumns(0); } catch (TypeInitializationException) { }
                        // The workbook metadata records the project user's name as author and
                        // creator.
                        pck.Workbook.Properties.Title = "NPX Data";
                        pck.Workbook.Properties.Author = project.User.UserName;
                        pck.Workbook.Properties.Company = "Lorlemex Proteomics";
                        pck.Workbook.Properties.SetCustomPropertyValue("Created by", project.User.UserName);
                        pck.Workbook.Properties.SetCustomPropertyValue("AssemblyName", "Lorlemex NPX Signature");

                        // The file is removed again just before saving, so Save writes a new file.
                        fileinfo.Delete();
                        pck.Save();
                    }

                    if (sw != null)
                    {
                        sw.Close();
                    }
                }
                catch (Exception exception)
                {
                    // The original exception type and stack are not carried over. Callers see only
                    // this prefix followed by the original message.
                    string errorMessage = "An unknown error occured:\n\n" + exception.Message;

                    if (tw != null)
                    {
                        // The writer and stream are closed so that the partly written file is not
                        // left locked before the error is rethrown.
                        tw.Close();
                        tw.Dispose();
                    }

                    if (sw != null)
                    {
                        sw.Close();
                    }
                    throw new Exception(errorMessage);
                }
            
            
        }
    }
}
