/*
 * Writes quantified assay results in long layout, one row per sample and assay, either as CSV text
 * or as a "Quantified Data" worksheet in an XLSX workbook, chosen by how the file name ends. The
 * main method first picks sample types from the export options and gathers matching samples from
 * the valid plates. It then writes the header, makes one pass over the samples to compute each
 * assay's missing frequency, and makes a second pass to write the rows. CheckNumberOfRows runs
 * before any file is opened and rejects Excel exports whose estimated row count is too high. CSV
 * output uses the configured field and decimal separators, while sheet output stores typed cell
 * values with number formats and fill or font colours for failed, flagged or out-of-range values.
 */
namespace PrilaLix.Export {
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using OfficeOpenXml;
    using OfficeOpenXml.Style;
    using PrilaLix.DataModel;

    /// <summary>
    /// Export XLS data extension.
    /// </summary>
    public static partial class ExportXLSData {
        /// <summary>
        /// Export quantified data to Long format.
        /// </summary>
        /// <param name="project">Project.</param>
        /// <param name="data">Export data config.</param>
        /// <param name="filename">File name.</param>
        /// <param name="exportOptions">Export options.</param>
        /// <param name="validExportPlates">List of valid export plates.</param>
        public static void ExportLongFormatQuantified(this Project project, ExportDataConfig data, string filename, ExportOptions exportOptions, IEnumerable<Plate> validExportPlates) {
            FileStream xlsFile = null;
            FileInfo xlsxFile = null;
            ExcelPackage xlsxFileCreator = null;
            ExcelWorksheet quantifiedWorksheet = null;
            StreamWriter sw = null;
            string sep = exportOptions.Separator;
            _ = exportOptions.DecimalSeparator;
            // Every number written to the CSV is formatted with this object, so the decimal
            // separator from the options applies throughout; with "," the value 0.25 formatted as
            // "0.00000" becomes "0,25000". The sheet path uses it only through the display
            // settings.
            var numberFormatInfo = new System.Globalization.NumberFormatInfo {
                NumberDecimalSeparator = exportOptions.DecimalSeparator,
                CurrencyDecimalSeparator = exportOptions.DecimalSeparator,
                PercentDecimalSeparator = exportOptions.DecimalSeparator
            };
            // Collects the exported samples of all selected plates, in the order their rows are
            // written.
            var sortedPlates = new List<Sample>();
            // Fill colour for calibrated values below the quantifiable range or above ULOQ; the
            // next colour marks failed or NaN values.
            var lltValueHighlighting = ColorExtension.UnderLODColor;
            var dataNormalizationByControlWarningValueHighlighting = ColorExtension.FailedDataBackgroundColor;
            var sampleTypes = new List<ISampleType>();
            var validExportPlates_sortedPlates = new List<Plate>();
            var displayType = data.DisplayType;
            // Only samples whose type appears in one of the enabled option groups get rows; with
            // all three options off, nothing but the header is written.
            if (exportOptions.ExportSamples) {
                sampleTypes.Add(SampleType.Sample);
            }

            if (exportOptions.ExportControlSamples) {
                sampleTypes.Add(SampleType.Control);
                sampleTypes.Add(SampleType.QC);
                sampleTypes.Add(SampleType.ReferenceControl);
                sampleTypes.Add(SampleType.Control1);
                sampleTypes.Add(SampleType.Control2);
                sampleTypes.Add(SampleType.Control3);
                sampleTypes.Add(SampleType.Control4);
            }

            if (exportOptions.ExportControlsCalibrators) {
                sampleTypes.Add(SampleType.IPC);
                sampleTypes.Add(SampleType.NegCtrl);
                sampleTypes.Add(SampleType.Calibrator);
                sampleTypes.Add(SampleType.CalibratorA);
                sampleTypes.Add(SampleType.CalibratorB);
                sampleTypes.Add(SampleType.CalibratorC);
            }

            var panelList = new List<Panel>();
            // When the config names panels, plates are taken panel by panel in config order, so
            // rows group by panel; otherwise plates keep the order of validExportPlates. Within a
            // plate, GetSortedSamples orders samples according to project.SortSamplesByRow.
            if (data.Panels.Any()) {
                foreach (var panel in data.Panels) {
                    foreach (var plate in validExportPlates.Where(x => x.Panel.GUID == panel.GUID)) {
                        sortedPlates.AddRange(plate.GetSortedSamples(project.SortSamplesByRow).Where(smpl => sampleTypes.Contains(smpl.Type)));
                        validExportPlates_sortedPlates.Add(plate);
                        // panelList holds each distinct panel once and later decides whether a
                        // worksheet is created.
                        if (!panelList.Contains(plate.Panel)) {
                            panelList.Add(plate.Panel);
                        }
                    }
                }
            } else {
                foreach (var plate in validExportPlates) {
                    sortedPlates.AddRange(plate.GetSortedSamples(project.SortSamplesByRow).Where(smpl => sampleTypes.Contains(smpl.Type)));
                    validExportPlates_sortedPlates.Add(plate);
                    if (!panelList.Contains(plate.Panel)) {
                        panelList.Add(plate.Panel);
                    }
                }
            }

            // The row limit is checked only for the Excel export format and before the try block,
            // so its ArgumentException reaches the caller as is rather than through the catch
            // below.
            if (exportOptions.ExportFormat == ExportFormat.Excel) {
                CheckNumberOfRows(validExportPlates, data);
            }

            try {
                // The output kind depends only on the file name ending, compared case-sensitively;
                // a name ending in neither ".csv" nor ".xlsx" leaves both the writer and the
                // worksheet null, so the method writes and saves nothing.
                if (filename.EndsWith(".csv"))
                {
                    xlsFile = File.Create(filename);
                    sw = new StreamWriter(xlsFile);
                }
                // rows is the next sheet row to fill; the header takes row 1, so data starts at
                // row 2.
                var rows = 1;
                var columns = 1;
                var columnOffset = 1;
                if (filename.EndsWith(".xlsx")) {
                    xlsxFile = new FileInfo(filename);
                    xlsxFileCreator = new ExcelPackage();
                    // The sheet is created only when some panel has an assay that uses at least
                    // one calibrator level; if none does, quantifiedWorksheet stays null and no
                    // workbook is saved. The name check keeps a later panel from adding a second
                    // sheet.
                    foreach (var panel in panelList) {
                        foreach (var assay in panel.Assays) {
                            if (!assay.UseCalLow && !assay.UseCalMedium && !assay.UseCalHigh) {
                                continue;
                            }

                            if (xlsxFileCreator.Workbook.Worksheets.Any(p => p.Name == "Quantified Data")) {
                                break;
                            }

                            quantifiedWorksheet = xlsxFileCreator.Workbook.Worksheets.Add("Quantified Data");
                            break;
                        }
                    }
                }
                // The byte-order mark goes out before the header so it is the first character in
                // the file.
                if (data.WriteBOM && sw != null) {
                    sw.Write("\uFEFF");
                }

                if (sw != null) {
                    // The CSV header is built piece by piece; its column order must match the
                    // fields each data row writes below, for example MissingFreq sits between
                    // Assay and Panel in both.
                    sw.Write($"SampleID{sep}Index{sep}LorlemexID{sep}UniProt{sep}Assay{sep}");
                }

                // Like the sheet header, the CSV header always includes MissingFreq, since every
                // data row writes that cell.
                if (sw != null) {
                    sw.Write($"MissingFreq{sep}");
                }

                if (sw != null) {
                    sw.Write($"Panel{sep}Panel_Version{sep}PlateID{sep}");
                }

                if (sw != null) {
                    sw.Write($"QC_Warning{sep}");
                }

                if (sw != null) {
                    sw.Write($"PlateLQL{sep}");
                }

                if (sw != null) {
                    sw.Write($"PlateLOD{sep}");
                }

                if (sw != null) {
                    sw.Write($"LLOQ{sep}ULOQ{sep}Quantified_value{sep}Unit");
                }

                if (sw != null) {
                    sw.Write($"{sep}Assay_Warning");
                }

                if (sw != null) {
                    sw.Write($"{sep}Normalization");
                }
                // The two QC deviation columns appear only with ExportQCDeviation, and each data
                // row adds two fields under the same condition, which keeps the columns aligned.
                if (exportOptions.ExportQCDeviation && sw != null) {
                    sw.Write($"{sep}QC Deviation Inc Ctrl{sep}QC Deviation Det Ctrl");
                }

                if (sw != null) {
                    sw.Write($"{sep}Lorlemex NPX Signature Version");
                }

                if (sw != null) {
                    sw.WriteLine();
                }

                // The sheet header names the same columns in the same order as the CSV header; the
                // data loop below advances its column counter in step with these headings.
                if (quantifiedWorksheet != null) {
                    var calumn2 = columnOffset;
                    quantifiedWorksheet.Cells[rows, calumn2++].Value = "SampleID";
                    quantifiedWorksheet.Cells[rows, calumn2++].Value = "Index";
                    quantifiedWorksheet.Cells[rows, calumn2++].Value = "LorlemexID";
                    quantifiedWorksheet.Cells[rows, calumn2++].Value = "UniProt";
                    quantifiedWorksheet.Cells[rows, calumn2++].Value = "Assay";
                    quantifiedWorksheet.Cells[rows, calumn2++].Value = "MissingFreq";
                    quantifiedWorksheet.Cells[rows, calumn2++].Value = "Panel";
                    quantifiedWorksheet.Cells[rows, calumn2++].Value = "Panel_Version";
                    quantifiedWorksheet.Cells[rows, calumn2++].Value = "PlateID";
                    quantifiedWorksheet.Cells[rows, calumn2++].Value = "QC_Warning";
                    quantifiedWorksheet.Cells[columns, calumn2++].Value = "PlateLQL";
                    quantifiedWorksheet.Cells[columns, calumn2++].Value = "PlateLOD";
                    quantifiedWorksheet.Cells[rows, calumn2++].Value = "LLOQ";
                    quantifiedWorksheet.Cells[rows, calumn2++].Value = "ULOQ";
                    quantifiedWorksheet.Cells[rows, calumn2++].Value = "Quantified_value";
                    quantifiedWorksheet.Cells[rows, calumn2++].Value = "Unit";
                    quantifiedWorksheet.Cells[rows, calumn2++].Value = "Assay_Warning";
                    quantifiedWorksheet.Cells[rows, calumn2++].Value = "Normalization";
                    if (exportOptions.ExportQCDeviation) {
                        quantifiedWorksheet.Cells[rows, calumn2++].Value = "QC Deviation Inc Ctrl";
                        quantifiedWorksheet.Cells[rows, calumn2++].Value = "QC Deviation Det Ctrl";
                    }
                    quantifiedWorksheet.Cells[rows, calumn2].Value = "Lorlemex NPX Signature Version";
                }
                columns++;
                rows++;
                columnOffset = 1;

                // First pass: for each assay, assaysWithCalibration counts data points that are
                // failed or out of range, and allAssays counts every data point of the counted
                // sample types. Both dictionaries get each key at the same moment, so every assay
                // in allAssays also has a count here.
                var assaysWithCalibration = new Dictionary<Assay, int>();
                var allAssays = new Dictionary<Assay, int>();

                foreach (var smp in sortedPlates) {
                    // Only sample and control types feed the frequency. Calibrators and other
                    // types are skipped even when they are exported; an assay that none of them
                    // counts gets an empty MissingFreq cell.
                    if (smp.Type != SampleType.Sample && !SampleType.AllControlTypes.Contains(smp.Type)) {
                        continue;
                    }

                    foreach (var dp in smp.Datapoints.Values) {
                        if (string.IsNullOrWhiteSpace(dp.Assay.Name)) {
                            continue;
                        }

                        if (!assaysWithCalibration.ContainsKey(dp.Assay)) {
                            assaysWithCalibration.Add(dp.Assay, 0);
                        }

                        if (!allAssays.ContainsKey(dp.Assay)) {
                            allAssays.Add(dp.Assay, 0);
                        }

                        // A data point is counted at most once, by the first test that matches:
                        // any failure flag, NPX below the plate's LOD for that assay, or, for an
                        // assay using a calibrator, NPX at or above ULOQ or below LLOQ. A NaN NPX
                        // fails every comparison, so it counts only when a failure flag is set.
                        if (dp.Failed || smp.Failed || dp.AssayFailed) {
                            assaysWithCalibration[dp.Assay]++;
                        } else if (dp.NpxValue < smp.Plate.LOD[dp.Assay.ShortName]) {
                            assaysWithCalibration[dp.Assay]++;
                        } else if ((dp.Assay.UseCalLow || dp.Assay.UseCalMedium || dp.Assay.UseCalHigh) && dp.NpxValue >= dp.Assay.ULOQ) {
                            assaysWithCalibration[dp.Assay]++;
                        } else if ((dp.Assay.UseCalLow || dp.Assay.UseCalMedium || dp.Assay.UseCalHigh) && dp.NpxValue < dp.Assay.LLOQ) {
                            assaysWithCalibration[dp.Assay]++;
                        }

                        allAssays[dp.Assay]++;
                    }
                }

                // The frequency is the counted number divided by the total; each total is at least
                // 1, so there is no division by zero. Example: 2 of 8 data points counted gives
                // 0.25.
                var assayPercentDetected = new Dictionary<Assay, double>();
                foreach (var item in allAssays.Keys) {
                    if (assaysWithCalibration.ContainsKey(item)) {
                        assayPercentDetected[item] = (double)assaysWithCalibration[item] / allAssays[item];
                    }
                }

                // Second pass: rows are written sample by sample in the order collected above.
                foreach (var smp in sortedPlates) {
                    var dps = new List<DataPoint>();
                    // The incubation control used for QC deviation is the data point whose assay
                    // short name equals "inc ctrl 2" ignoring case, else the first whose short
                    // name contains "inc ctrl". If neither exists, First throws, and the catch
                    // turns that into a plain Exception.
                    DataPoint exCtrl1 = smp.Datapoints.Values.Any(dp => dp.Assay.ShortName.ToLower() == "inc ctrl 2")
                        ? smp.Datapoints.Values.First(dp => dp.Assay.ShortName.ToLower() == "inc ctrl 2")
                        : smp.Datapoints.Values.First(dp => dp.Assay.ShortName.ToLower().Contains("inc ctrl"));

                    // Each exported sample must have a detection control data point; this check
                    // gives a named message, which the catch below keeps in its text.
                    if (!smp.Datapoints.Values.Any(dp => dp.Assay.ShortName.ToLower() == "det ctrl")) {
                        throw new LorlemexException("Could not find Detection Control assay", LorlemexExceptionType.IdentifyAssayError);
                    }

                    DataPoint exCtrl2 = smp.Datapoints.Values.First(dp => dp.Assay.ShortName.ToLower() == "det ctrl");
                    string normalizationName = smp.Plate.NormalisationMethod.GetDisplayName();
                    // Regular and internal control assays are each included only when their option
                    // is set, and the combined list is then sorted by ascending assay Index, so
                    // the two kinds interleave by index.
                    if (exportOptions.ExportAssays) {
                        dps.AddRange(smp.Datapoints.Values.Where(dp => !dp.Assay.InternalControl));
                    }
                    if (exportOptions.ExportControlAssays) {
                        dps.AddRange(smp.Datapoints.Values.Where(dp => dp.Assay.InternalControl));
                    }

                    dps.Sort((s1, s2) => s1.Assay.Index.CompareTo(s2.Assay.Index));

                    // One settings object serves all data points of this sample; the sheet path
                    // sets its ExportFormat to Excel, and that change stays for the rest of the
                    // sample.
                    DisplaySettings displaySettings = new DisplaySettings {
                        DisplayType = DisplayType.Quantified,
                        DecimalPrecision = 5,
                        DataDisplayOption = project.NPXDataDisplayOption,
                        NumberFormatInfo = numberFormatInfo,
                        IsRnD = project.IsRnD,
                        ExportLayout = ExportLayout.Long
                    };
                    // CSV path: one line per data point. The continue after the loop skips the
                    // sheet code, so a sample is written to one output only.
                    if (sw != null) {
                        foreach (var dataPoint in dps) {
                            // A data point whose assay has a blank name produces an empty line
                            // instead of a row.
                            if (string.IsNullOrWhiteSpace(dataPoint.Assay.Name)) {
                                sw.WriteLine();
                                continue;
                            }

                            string normalizationNameString = normalizationName;
                            // An assay marked NoIntensityNormalization on a plate normalised by
                            // either intensity method reports the IPC normalization description
                            // instead of the plate's method name.
                            if (dataPoint.Assay.NoIntensityNormalization) {
                                if (smp.Plate.NormalisationMethod == NormalisationMethod.IntensityNormalised || smp.Plate.NormalisationMethod == NormalisationMethod.SampleIntensityNormalized) {
                                    normalizationNameString = new IPCNormalization().NormalizationDescription;
                                }
                            }

                            // Sample QC is Warning when the sample is flagged or failed and Pass
                            // otherwise; when the project ignores QC the field is N/A regardless.
                            string warning = smp.Flagged || smp.Failed ? "Warning" : "Pass";
                            if (project.IgnoreQc)
                            {
                                warning = "N/A";
                            }
                            sw.Write($"{smp.Name}{sep}{smp.PlatePosition.Position}{sep}{dataPoint.Assay.LorlemexID}{sep}{StringToCSVCell(dataPoint.Assay.UniprotID, sep)}{sep}{dataPoint.Assay.ShortName}{sep}");

                            // Internal control assays, and assays absent from the frequency table,
                            // get an empty MissingFreq field. With ExportPercentages, 0.25 is
                            // written as "25%", otherwise as "0.25000".
                            if (!dataPoint.Assay.InternalControl && assayPercentDetected.ContainsKey(dataPoint.Assay)) {
                                if (sw != null) {
                                    sw.Write($"{assayPercentDetected[dataPoint.Assay].ToString(data.ExportPercentages ? "0%" : "0.00000", numberFormatInfo)}{sep}");
                                }
                            } else if (sw != null) {
                                sw.Write($"{sep}");
                            }

                            if (sw != null) {
                                sw.Write($"{smp.Plate.Panel.Name}{sep}v.{smp.Plate.Panel.Version}{sep}{QS(sep, smp.Plate.Name)}{sep}");
                            }
                            sw.Write($"{warning}{sep}");

                            // PlateLQL is the larger of the assay's LLOQ and the plate's LOD, and
                            // PlateLOD is the plate's LOD, both converted with Calculate4PL for
                            // the assay. Example: LLOQ 1.2 and LOD 0.8 give PlateLQL =
                            // Calculate4PL(1.2). Here the LOD lookup has no missing-key fallback,
                            // unlike the sheet path.
                            var lod = smp.Plate.LOD[dataPoint.Assay.ShortName];
                            var lloq = Math.Max(dataPoint.Assay.LLOQ, lod);
                            lod = DataPoint.Calculate4PL(lod, dataPoint.Assay);
                            lloq = DataPoint.Calculate4PL(lloq, dataPoint.Assay);
                            if (!dataPoint.Assay.InternalControl) {
                                sw.Write(lloq.ToString("0.00000", numberFormatInfo));
                                sw.Write(sep);
                                // A NaN LOD is written as the literal text NaN.
                                if (double.IsNaN(lod)) {
                                    sw.Write($"NaN{sep}");
                                } else {
                                    sw.Write($"{lod.ToString("0.00000", numberFormatInfo)}{sep}");
                                }

                                sw.Write($"{dataPoint.Assay.QuantifiedLLOQ.ToString("0.00000", numberFormatInfo)}{sep}" +
                                         $"{dataPoint.Assay.QuantifiedULOQ.ToString("0.00000", numberFormatInfo)}{sep}");

                                // The quantified value text comes from QuantifiedDisplayValue
                                // using this sample's settings, with 5 decimals.
                                DatapointCalculatedValue calcValue = dataPoint.QuantifiedDisplayValue(displaySettings);
                                sw.Write(calcValue.GetValue(displaySettings));
                                sw.Write($"{sep}{dataPoint.Assay.Unit}");
                            } else {
                                // Internal controls get five separators, which leaves PlateLQL,
                                // PlateLOD, LLOQ, ULOQ, Quantified_value and Unit empty so the
                                // later fields stay in their columns.
                                sw.Write($"{sep}{sep}{sep}{sep}{sep}");
                            }

                            // Assay status: Fail takes priority over Warning, and Warning over
                            // Pass.
                            sw.Write($"{sep}{(dataPoint.AssayFailed ? "Fail" : dataPoint.AssayFlagged ? "Warning" : "Pass")}");
                            sw.Write($"{sep}{normalizationNameString}");
                            // QC deviation is the median-corrected NPX of the two controls chosen
                            // above, or N/A for both when the project ignores QC.
                            if (exportOptions.ExportQCDeviation) {
                                if (project.IgnoreQc) {
                                    sw.Write($"{sep}N/A{sep}N/A");
                                } else {
                                    sw.Write($"{sep}{exCtrl1.MedianCorrectedNPX.ToString("0.00000", numberFormatInfo)}{sep}{exCtrl2.MedianCorrectedNPX.ToString("0.00000", numberFormatInfo)}");
                                }
                            }
                            sw.Write($"{sep}{data.Version}");
                            sw.WriteLine();
                        }

                        continue;
                    }

                    // Sheet path, skipped when no worksheet was created.
                    if (quantifiedWorksheet == null) {
                        continue;
                    }

                    foreach (var dataPoint in dps) {
                        // calumn walks across the header columns; every branch below must advance
                        // it by the same total so each value lands under its heading.
                        var calumn = columnOffset;
                        string normalizationNameString = normalizationName;
                        if (dataPoint.Assay.NoIntensityNormalization) {
                            if (smp.Plate.NormalisationMethod == NormalisationMethod.IntensityNormalised || smp.Plate.NormalisationMethod == NormalisationMethod.SampleIntensityNormalized) {
                                normalizationNameString = new IPCNormalization().NormalizationDescription;
                            }
                        }

                        quantifiedWorksheet.Cells[rows, calumn++].Value = smp.Name;
                        quantifiedWorksheet.Cells[rows, calumn++].Value = smp.PlatePosition.Position;
                        quantifiedWorksheet.Cells[rows, calumn++].Value = dataPoint.Assay.LorlemexID;
                        quantifiedWorksheet.Cells[rows, calumn++].Value = dataPoint.Assay.UniprotID;
                        quantifiedWorksheet.Cells[rows, calumn++].Value = dataPoint.Assay.ShortName;
                        // The sheet stores the raw fraction with a percent format, so 0.25 shows
                        // as 25% whatever ExportPercentages says; internal controls and
                        // blank-named assays leave the cell empty.
                        if (!dataPoint.Assay.InternalControl && !string.IsNullOrWhiteSpace(dataPoint.Assay.Name) && assayPercentDetected.ContainsKey(dataPoint.Assay)) {
                            quantifiedWorksheet.Cells[rows, calumn].Value = assayPercentDetected[dataPoint.Assay];
                            using (var cellToFormat = quantifiedWorksheet.Cells[rows, calumn++]) {
                                cellToFormat.Style.Numberformat.Format = "0%";
                            }
                        } else {
                            calumn++;
                        }
                        quantifiedWorksheet.Cells[rows, calumn++].Value = smp.Plate.Panel.Name ?? "";
                        quantifiedWorksheet.Cells[rows, calumn++].Value = $"v.{smp.Plate.Panel.Version}";
                        quantifiedWorksheet.Cells[rows, calumn++].Value = smp.Plate.Name;
                        quantifiedWorksheet.Cells[rows, calumn++].Value = smp.Flagged || smp.Failed ? "Warning" : "Pass";
                        // LOD and LQL stay NaN for blank-named assays or for a plate without an
                        // LOD for the assay; Math.Max returns NaN when either input is NaN.
                        double lod = double.NaN;
                        double lloq = double.NaN;
                        if (!string.IsNullOrWhiteSpace(dataPoint.Assay.Name)) {
                            lod = smp.Plate.LOD.ContainsKey(dataPoint.Assay.ShortName) ? smp.Plate.LOD[dataPoint.Assay.ShortName] : double.NaN;
                            lloq = Math.Max(dataPoint.Assay.LLOQ, lod);
                            lod = DataPoint.Calculate4PL(lod, dataPoint.Assay);
                            lloq = DataPoint.Calculate4PL(lloq, dataPoint.Assay);
                        }
                        // Internal controls skip PlateLQL, PlateLOD, LLOQ and ULOQ here; the
                        // shared step after this block skips Quantified_value.
                        if (dataPoint.Assay.InternalControl) {
                            calumn += 4;
                        } else {
                            // A NaN limit becomes the text NaN; a number gets a five-decimal
                            // format.
                            if (double.IsNaN(lloq)) {
                                quantifiedWorksheet.Cells[rows, calumn++].Value = "NaN";
                            } else {
                                quantifiedWorksheet.Cells[rows, calumn].Value = lloq;
                                using (var cellToFormat = quantifiedWorksheet.Cells[rows, calumn++]) {
                                    cellToFormat.Style.Numberformat.Format = "0.00000";
                                }
                            }
                            if (double.IsNaN(lod)) {
                                quantifiedWorksheet.Cells[rows, calumn++].Value = "NaN";
                            } else {
                                quantifiedWorksheet.Cells[rows, calumn].Value = lod;
                                using (var cellToFormat = quantifiedWorksheet.Cells[rows, calumn++]) {
                                    cellToFormat.Style.Numberformat.Format = "0.00000";
                                }
                            }

                            quantifiedWorksheet.Cells[rows, calumn].Value = dataPoint.Assay.QuantifiedLLOQ;
                            using (var cellToFormat = quantifiedWorksheet.Cells[rows, calumn++]) {
                                cellToFormat.Style.Numberformat.Format = "0.00000";
                            }

                            quantifiedWorksheet.Cells[rows, calumn].Value = dataPoint.Assay.QuantifiedULOQ;
                            using (var cellToFormat = quantifiedWorksheet.Cells[rows, calumn++]) {
                                cellToFormat.Style.Numberformat.Format = "0.00000";
                            }

                            // The value cell is filled only for assays that use a calibrator; for
                            // other assays it stays empty, but its column is still skipped below.
                            if (dataPoint.Assay.UseCalLow || dataPoint.Assay.UseCalMedium || dataPoint.Assay.UseCalHigh) {
                                displaySettings.ExportFormat = ExportFormat.Excel;
                                var calcValue = dataPoint.DisplayValue(displaySettings);
                                using (var cellToFormat = quantifiedWorksheet.Cells[rows, calumn]) {
                                    // The background follows the first case that matches: a NaN
                                    // NPX or any failure gets the failure colour; otherwise NPX
                                    // below ParameterA, a BelowLOD status, a quantified value
                                    // below QuantifiedLLOQ or an AboveULOQ status gets the other
                                    // colour. A value matching none has no fill.
                                    if (double.IsNaN(dataPoint.NpxValue) || dataPoint.Failed || smp.Failed || dataPoint.AssayFailed) {
                                        cellToFormat.Style.Fill.PatternType = ExcelFillStyle.Solid;
                                        cellToFormat.Style.Fill.BackgroundColor.SetColor(dataNormalizationByControlWarningValueHighlighting);
                                    } else if (dataPoint.NpxValue < dataPoint.Assay.ParameterA) {
                                        cellToFormat.Style.Fill.PatternType = ExcelFillStyle.Solid;
                                        cellToFormat.Style.Fill.BackgroundColor.SetColor(lltValueHighlighting);
                                    } else if (dataPoint.LODStatus().HasFlag(LODStatus.BelowLOD)) {
                                        cellToFormat.Style.Fill.PatternType = ExcelFillStyle.Solid;
                                        cellToFormat.Style.Fill.BackgroundColor.SetColor(lltValueHighlighting);
                                    } else if (dataPoint.QuantifiedValue < dataPoint.Assay.QuantifiedLLOQ) {
                                        cellToFormat.Style.Fill.PatternType = ExcelFillStyle.Solid;
                                        cellToFormat.Style.Fill.BackgroundColor.SetColor(lltValueHighlighting);
                                    } else if (dataPoint.LODStatus().HasFlag(LODStatus.AboveULOQ)) {
                                        cellToFormat.Style.Fill.PatternType = ExcelFillStyle.Solid;
                                        cellToFormat.Style.Fill.BackgroundColor.SetColor(lltValueHighlighting);
                                    } 
                                    // A non-double value with non-empty text gets the text format
                                    // "@"; doubles and empty values get five decimals. The value
                                    // itself is set after styling.
                                    cellToFormat.Style.Numberformat.Format = !(calcValue.Value is double) && !string.IsNullOrEmpty(calcValue.Value?.ToString()) ? "@" : "0.00000";
                                }
                                quantifiedWorksheet.Cells[rows, calumn].Value = calcValue.Value;
                            }
                            // Any flag on the data point, sample or assay turns the value cell's
                            // font red, even when that cell was left empty.
                            if (dataPoint.Flagged || smp.Flagged || dataPoint.AssayFlagged) {
                                using (var cellToFormat = quantifiedWorksheet.Cells[rows, calumn]) {
                                    cellToFormat.Style.Font.Color.SetColor(Color.Red);
                                }
                            }
                        }

                        // Moves past the Quantified_value column, which the calibrated branch
                        // filled without advancing.
                        calumn++;
                        quantifiedWorksheet.Cells[rows, calumn++].Value = dataPoint.Assay.Unit;
                        quantifiedWorksheet.Cells[rows, calumn++].Value = dataPoint.AssayFailed ? "Fail" : dataPoint.AssayFlagged ? "Warning" : "Pass";
                        quantifiedWorksheet.Cells[rows, calumn++].Value = normalizationNameString;
                        // The QC deviation cells hold numbers shown to five decimals.
                        if (exportOptions.ExportQCDeviation) {
                            using (var cellToFormat = quantifiedWorksheet.Cells[rows, calumn]) {
                                cellToFormat.Style.Numberformat.Format = "0.00000";
                            }
                            quantifiedWorksheet.Cells[rows, calumn++].Value = exCtrl1.MedianCorrectedNPX;
                            using (var cellToFormat = quantifiedWorksheet.Cells[rows, calumn]) {
                                cellToFormat.Style.Numberformat.Format = "0.00000";
                            }
                            quantifiedWorksheet.Cells[rows, calumn++].Value = exCtrl2.MedianCorrectedNPX;
                        }
                        quantifiedWorksheet.Cells[rows, calumn].Value = data.Version;
                        // Each data point takes one sheet row.
                        rows++;
                    }
                    columnOffset = 1;
                    columns++;
                }
                // The writer is closed before the workbook is saved; closing it flushes the
                // buffered CSV text.
                sw?.Close();
                sw?.Dispose();
                if (quantifiedWorksheet != null) {
                    // Column widths are fitted after all rows are written, with no minimum width. The
                    // fitting measures text with GDI+; where libgdiplus is missing the widths stay
                    // default.
                    try { quantifiedWorksheet?.Cells.AutoFitColumns(0d); } catch (TypeInitializationException) { }
                    xlsxFileCreator.Workbook.Properties.Title = "Npx Data";
                    xlsxFileCreator.Workbook.Properties.Author = project.User.UserName;
                    xlsxFileCreator.Workbook.Properties.Company = "Lorlemex Proteomics";
                    xlsxFileCreator.Workbook.Properties.SetCustomPropertyValue("Created by", project.User.UserName);
                    xlsxFileCreator.Workbook.Properties.SetCustomPropertyValue("AssemblyName", "Lorlemex NPX Signature");
                    // Any existing file at the path is deleted first so SaveAs writes a fresh
                    // workbook; FileInfo.Delete does nothing when the file is absent.
                    xlsxFile.Delete();
                    xlsxFileCreator.SaveAs(xlsxFile);
                }
                // The writer's close has normally closed this stream already; closing it again has
                // no effect.
                xlsFile?.Close();
            } catch (Exception exc) {
                // Any failure while writing, including the control lookups above, is rethrown as a
                // plain Exception whose message puts a prefix before the original text; the new
                // exception carries no inner exception.
                string msg = "An unknown error occured:\n\n" + exc.Message;
                sw?.Close();
                sw?.Dispose();
                if (xlsFile != null) {
                    xlsFile.Close();
                }
                throw new Exception(msg);
            }
        }

        /// <summary>
        /// Check number of rows for exporting to Excel.
        /// </summary>
        /// <param name="validExportPlates">List of valud plates.</param>
        /// <param name="data">Export data config.</param>
        /// <exception cref="ArgumentException">On too many rows.</exception>
        private static void CheckNumberOfRows(IEnumerable<Plate> validExportPlates, ExportDataConfig data) {
            // Estimates rows as samples times panel assays, summed over every valid plate before
            // panel selection or sample-type filtering, so the estimate can exceed the rows
            // actually written. Example: 10 plates of 96 samples with 1,100 assays each give
            // 1,056,000, which is above the limit, so the export is refused.
            var numRows = 0;
            foreach (var plate in validExportPlates.ToList()) {
                numRows += plate.Samples.Count() * plate.Panel.Assays.Count();
            }

            if (numRows <= 1048500) {
                return;
            }

            string msg = "Too many samples in project for exporting to Excel. Use CSV format instead";
            // The hint to export one panel at a time is added only when the config selects no
            // panels and no plates.
            if (!data.Panels.Any() && !data.Plates.Any()) {
                msg += " or try exporting one panel at a time.";
            }

            throw new ArgumentException(msg);
        }
    }
}
