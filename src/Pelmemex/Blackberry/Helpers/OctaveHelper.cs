/*
 * Decides whether the Octave menu is enabled, based on a config file. It also produces two outputs
 * for a project whose plates all share one panel short name: a delimited data export with one row
 * per non-internal-control data point, and an ordered list of PrintItem entries that make up a
 * batch QC report. Both producers first require a selected sample control file and a single panel,
 * the latter checked by HasMultiplePanels. The report walks the plates several times. Each pass
 * appends one table per plate to a list, and later loops pair that list with the plates by
 * position. Report failures other than LorlemexException are rethrown as ArgumentException.
 */
using Pelmemex.Blackberry.Interfaces;
using OfficeOpenXml;
using PrilaLix;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Globalization;

namespace Pelmemex.Blackberry.Helpers
{
    /// <summary>
    /// Stateless holder of static operations. The nested ExportOctaveOptions type carries the
    /// export path in and, when one is generated, back out to the caller.
    /// </summary>
    public class OctaveHelper
    {
        /// <summary>
        /// Name of the activation file looked up inside the configuration folder passed to
        /// SetIfActivateOctaveMenue.
        /// </summary>
        private const string OctaveConfigFile = "OCTAVE.cfg";

        /// <summary>
        /// Sets OctaveEnabled to true only when the config file exists and its entire text equals
        /// the expected activation string. When user is true, a read error is swallowed and the
        /// flag stays false. Otherwise the error is rethrown as FileLoadException, with the
        /// original error as its inner exception.
        /// </summary>
        public static void SetIfActivateOctaveMenue(IBlackberryAppData applicationData, string configFolder, bool user)
        {
            string currentProfileConfigFilePath = Path.Combine(configFolder, OctaveConfigFile);

            // Reset before any check so that a missing file, a read error or a mismatch all leave
            // the menu disabled rather than keeping an earlier value.
            applicationData.OctaveEnabled = false;
            if (File.Exists(currentProfileConfigFilePath))
            {
                try
                {
                    string readContent = File.ReadAllText(currentProfileConfigFilePath);
                    // string.Equals is an ordinal, case-sensitive comparison of the whole text, so
                    // a trailing newline or space added by an editor makes the result false.
                    applicationData.OctaveEnabled = readContent.Equals("<OCTAVE_ACTIVATION_CODE>");
                }
                catch (Exception ex2)
                {
                    // Errors are only propagated for the non-user configuration; for the user
                    // configuration the failure silently means "not activated".
                    if (!user)
                    {
                        throw new FileLoadException("Failed to load user confige cfg-file: " + currentProfileConfigFilePath, ex2);
                    }
                }
            }
        }


        /// <summary>
        /// When FilePath is null or empty, ExportOctaveData generates a temporary path and writes
        /// it back into this property, so the caller can find the file afterwards.
        /// </summary>
        public class ExportOctaveOptions
        {
            public string? FilePath { get; set; }
        }
        /// <summary>
        /// Writes the export as delimited text, one header line and then one line per
        /// non-internal-control data point of every used well on every plate. Throws
        /// LorlemexException when no sample control file is selected or the plates span more than
        /// one panel. Each data line must emit exactly the 33 cells named in the header, in the
        /// same order, or the columns shift.
        /// </summary>
        public static void ExportOctaveData(ExportOctaveOptions options, IStudyData studyData)
        {
            // SelectedQCControls is later indexed by the upper-cased panel short name, for the
            // version and expected-mean cells. An empty collection would make those lookups fail,
            // so the export is refused up front.
            if (studyData.CurrentProject.SelectedQCControls.Count == 0)
            {
                throw new LorlemexException("Could not export data: \n No Octave Sample Control file exists", LorlemexExceptionType.MissingSampleControlfile);
            }

            if (HasMultiplePanels(studyData.CurrentProject))
            {
                throw new LorlemexException("Could not export data: \n Multiple panels not allowed for Octave", LorlemexExceptionType.MultiplePanelsNotAllowed);
            }

            // Without a target path, a random name is placed in the study's temp folder, which is
            // created when absent. Path.GetRandomFileName already returns a name with an
            // extension, so the result looks like "k3j2x9qa.tmp.xlsx" in form.
            if (string.IsNullOrEmpty(options.FilePath))
            {
                if (!Directory.Exists(studyData.TempDataPath))
                {
                    Directory.CreateDirectory(studyData.TempDataPath);
                }

                string filename = Path.GetRandomFileName();
                options.FilePath = Path.Combine(studyData.TempDataPath, filename);
                options.FilePath += ".xlsx";
            }

            // Cells are separated with the current culture's list separator, for example "," under
            // en-US and ";" under many European cultures, so the file opens in a spreadsheet
            // program under the same culture.
            var csvList = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ListSeparator;

            // Only the decimal separators are copied from the current culture. With the "0.00000"
            // pattern used below, 1.5 becomes "1.50000" under en-US and "1,50000" under de-DE.
            // Cultures that use "," as the decimal mark normally use ";" as the list separator,
            // which keeps cells apart.
            var numberFormatInfo = new NumberFormatInfo()
            {
                NumberDecimalSeparator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator,
                CurrencyDecimalSeparator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator,
                PercentDecimalSeparator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator
            };

            // File.Create replaces any existing file at the path. Disposing the writer and stream
            // at the end of the using blocks flushes the text to disk.
            using (var stream = File.Create(options.FilePath))
            {
                using (var writer = new StreamWriter(stream))
                {
                    // Header of 33 names joined by the list separator. Data lines below write the
                    // same columns in the same order.
                    writer.WriteLine($"SampleId" +
                        $"{csvList}Index" +
                        $"{csvList}OlinkID" +
                        $"{csvList}UniProt" +
                        $"{csvList}Assay" +
                        $"{csvList}MissingFreq" +
                        $"{csvList}Panel" +
                        $"{csvList}Panel_Version" +
                        $"{csvList}PlateID" +
                        $"{csvList}QCWarning" +
                        $"{csvList}Plate LOD" +
                        $"{csvList}LOD" +
                        $"{csvList}NPX" +
                        $"{csvList}Normalization" +
                        $"{csvList}QC Deviation Inc Ctrl" +
                        $"{csvList}QC Deviation Det Ctrl" +
                        $"{csvList}Sample Control version" +
                        $"{csvList}Assay warning" +
                        $"{csvList}Ct-value" +
                        $"{csvList}Quant value pg/mL" +
                        $"{csvList}Unit of Quant value" +
                        $"{csvList}Quant value replaced with LOD" +
                        $"{csvList}Sample group" +
                        $"{csvList}Expected Conc" +
                        $"{csvList}Calculated Conc." +
                        $"{csvList}Accuracy" +
                        $"{csvList}Precision" +
                        $"{csvList}Param A" +
                        $"{csvList}Param B" +
                        $"{csvList}Param C" +
                        $"{csvList}Param D" +
                        $"{csvList}Normalization factor" +
                        $"{csvList}Outside LOQ");
                    // Plates are exported in the order the project enumerates them; each plate's
                    // panel short name, upper-cased, is the key into SelectedQCControls.
                    foreach (var plate in studyData.CurrentProject.Plates)
                    {
                        var panel = plate.Panel.ShortName.ToUpper();
                        // Project-wide missing frequency per assay, computed over data points that
                        // have an assay. It is looked up by assay for the MissingFreq cell of
                        // every row.
                        var missingFrequency = studyData.CurrentProject.MissingFrequencyQuantified(dp => dp.Assay != null);
                        // NotUsed wells are skipped. Every other type, including controls and
                        // calibrators, is exported, with type-specific cells chosen further down.
                        foreach (var sample in plate.Samples.Values.Where(smpl => smpl.Type != SampleType.NotUsed))
                        {
                            // The sample's incubation and detection internal-control values are
                            // taken once per sample and repeated on all of its rows. First throws
                            // InvalidOperationException if the panel has no assay with either
                            // short name.
                            double incCtrlQC = sample.DataPointForAssay(plate.Panel.Assays.First(ass => ass.ShortName == "Inc Ctrl")).MedianCorrectedNPX;
                            double detCtrlQC = sample.DataPointForAssay(plate.Panel.Assays.First(ass => ass.ShortName == "Det Ctrl")).MedianCorrectedNPX;

                            // Internal-control assays get no row of their own; their values appear
                            // only in the two QC deviation columns.
                            foreach (var datapoint in sample.Datapoints.Values.Where(dp => !dp.Assay.InternalControl))
                            {
                                var assay = datapoint.Assay;

                                // Each cell is written followed by the separator, so every line
                                // ends with a separator after the Outside LOQ cell.
                                writer.Write($"{sample.Name}" + csvList);
                                writer.Write($"{sample.PlatePosition.Position}{csvList}");
                                writer.Write($"{assay.LorlemexID}" + csvList);
                                writer.Write($"{assay.UniprotID}" + csvList);
                                writer.Write($"{assay.ShortName}" + csvList);
                                writer.Write($"{missingFrequency[assay].ToString("0.00000", numberFormatInfo)}");
                                writer.Write(csvList);
                                writer.Write($"{plate.Panel.Name}" + csvList);
                                writer.Write($"{plate.Panel.Version}{csvList}");
                                writer.Write($"{plate.Name}" + csvList);
                                // Flagged is written with bool.ToString, giving "True" or "False"
                                // in the QCWarning column.
                                writer.Write($"{sample.Flagged}{csvList}");
                                // The plate-level LOD is looked up by assay short name, while the
                                // LOD column uses the assay's MaxLOD.
                                writer.Write($"{plate.LOD[assay.ShortName].ToString("0.00000", numberFormatInfo)}");
                                writer.Write(csvList);
                                writer.Write($"{assay.MaxLOD.ToString("0.00000", numberFormatInfo)}");
                                writer.Write(csvList);
                                // A failed data point leaves the NPX cell empty but still writes
                                // the separator, keeping later cells under their headers.
                                if (!datapoint.Failed)
                                {
                                    writer.Write($"{datapoint.NpxValue.ToString("0.00000", numberFormatInfo)}");
                                    writer.Write(csvList);
                                }
                                else
                                {
                                    writer.Write(csvList);
                                }
                                writer.Write(plate.NormalisationMethod.GetDisplayName() + csvList);
                                // Only real samples and control samples carry a QC deviation
                                // value. Other types, such as calibrators, get the literal text
                                // "NaN".
                                if (sample.Type != SampleType.Sample && !SampleType.AllControlTypes.Contains(sample.Type))
                                {
                                    writer.Write("NaN" + csvList);
                                }
                                else
                                {
                                    writer.Write($"{incCtrlQC.ToString("0.00000", numberFormatInfo)}");
                                    writer.Write(csvList);
                                }
                                // Same type test as for the incubation control, applied to the
                                // detection control column.
                                if (sample.Type != SampleType.Sample && !SampleType.AllControlTypes.Contains(sample.Type))
                                {
                                    writer.Write("NaN" + csvList);
                                }
                                else
                                {
                                    writer.Write($"{detCtrlQC.ToString("0.00000", numberFormatInfo)}");
                                    writer.Write(csvList);
                                }
                                // Version of the selected sample control data file for this
                                // plate's panel, repeated on every row.
                                writer.Write($"{studyData.CurrentProject.SelectedQCControls[panel].ControlSampleDatafileVersion}{csvList}");

                                // Fail takes precedence over Warning. A row is Fail when the
                                // sample, the data point or the assay failed, Warning when only
                                // the assay is flagged, and Pass otherwise.
                                writer.Write(sample.Failed || datapoint.Failed || datapoint.AssayFailed ? "Fail" : datapoint.AssayFlagged ? "Warning" : "Pass");
                                writer.Write(csvList);
                                // Ct is blanked for failed data points in the same way as NPX.
                                if (!datapoint.Failed)
                                {
                                    writer.Write($"{datapoint.CtValue.ToString("0.00000", numberFormatInfo)}");
                                    writer.Write(csvList);
                                }
                                else
                                {
                                    writer.Write(csvList);
                                }

                                // Starting value for the Quant value cell. The range check and the
                                // failure check below may replace it.
                                var result = datapoint.QuantifiedValue.ToString("0.00000", numberFormatInfo);
                                var lodSwitch = false;

                                // Outside the quantification range, the quantified value depends
                                // on the display option. With ActualValue it is kept as is. With LOD it is
                                // replaced by the 4PL value at the assay's max LOD, and the
                                // replacement flag is set. With NaN it is blanked.
                                if (datapoint.NpxValue < datapoint.Assay.LLOQ || datapoint.NpxValue > datapoint.Assay.ULOQ)
                                {
                                    switch (studyData.CurrentProject.DataDisplayOption)
                                    {
                                        case DataDisplayOption.ActualValue:
                                            break;
                                        case DataDisplayOption.LOD:
                                            // The replacement is the assay's 4PL curve evaluated
                                            // at MaxLOD, so every out-of-range point of one assay
                                            // gets the same value. lodSwitch marks these rows for
                                            // the "replaced with LOD" column.
                                            result = DataPoint.Calculate4PL(datapoint.Assay.MaxLOD, datapoint.Assay).ToString("0.00000", numberFormatInfo);
                                            lodSwitch = true;
                                            break;
                                        case DataDisplayOption.NaN:
                                            result = "";
                                            break;
                                    }
                                }

                                // If datapoint is failed QuantifiedValue should be set to blank
                                if (datapoint.Failed)
                                {
                                    // This runs after the range switch, so it also blanks a value
                                    // replaced by the LOD option. lodSwitch is not reset here, so
                                    // such a row shows an empty value with True in the replacement
                                    // column.
                                    result = "";
                                }

                                writer.Write(result);
                                writer.Write(csvList);

                                writer.Write(assay.Unit + csvList);
                                // Written as "True" or "False".
                                writer.Write(lodSwitch.ToString() + csvList);
                                // The Sample group column holds the sample type's display name.
                                writer.Write(sample.Type.Name + csvList);

                                // Key into plate.QcResults, for example a type named "A B" becomes
                                // "A_B". It is used for the Calculated, Accuracy and Precision
                                // cells below.
                                string controlSample = $"{sample.Type.Name.Replace(" ", "_")}";
                                // Expected concentration comes from the assay for calibrators A to
                                // C and from the selected control file's mean for control types.
                                // All other types get an empty cell.
                                if (sample.Type == SampleType.CalibratorA)
                                {
                                    writer.Write($"{assay.Cal_A_Expected.ToString("0.00000", numberFormatInfo)}");
                                    writer.Write(csvList);
                                }
                                else if (sample.Type == SampleType.CalibratorB)
                                {
                                    writer.Write($"{assay.Cal_B_Expected.ToString("0.00000", numberFormatInfo)}");
                                    writer.Write(csvList);
                                }
                                else if (sample.Type == SampleType.CalibratorC)
                                {
                                    writer.Write($"{assay.Cal_C_Expected.ToString($"0.00000", numberFormatInfo)}");
                                    writer.Write(csvList);
                                }
                                else if (SampleType.AllControlTypes.Contains(sample.Type))
                                {
                                    controlSample = controlSample ?? "";
                                    // Looks up the mean by panel key, then by sample type, then by
                                    // assay ID. The control file therefore needs an entry for
                                    // every control type and assay that occurs on the plate.
                                    writer.Write($"{studyData.CurrentProject.SelectedQCControls[panel].ControlSampleQCs[sample.Type][assay.LorlemexID].Mean.ToString("0.00000", numberFormatInfo)}");
                                    writer.Write(csvList);
                                }
                                else
                                {
                                    writer.Write(csvList);
                                }

                                // Calculated concentration and accuracy only exist for control and
                                // calibrator wells. Accuracy is stored as a fraction and written
                                // as a percentage, for example 0.95 becomes 95.00000.
                                if (SampleType.AllControlTypes.Contains(sample.Type) || sample.Type == SampleType.CalibratorA || sample.Type == SampleType.CalibratorB || sample.Type == SampleType.CalibratorC)
                                {
                                    // QcResults is indexed by plate, then by the underscored type
                                    // name, then by assay, giving a map from metric name to value
                                    // that must contain "accuracy" and "calculated".
                                    var result2 = plate.QcResults[plate][controlSample][assay];
                                    var accuracy = result2["accuracy"] * 100; // Accuracy
                                    var calculatedMean = result2["calculated"];

                                    writer.Write(calculatedMean.ToString("0.00000", numberFormatInfo)); // Calculated 
                                    writer.Write(csvList);
                                    writer.Write(accuracy.ToString("0.00000", numberFormatInfo));
                                    writer.Write(csvList);
                                }
                                else
                                {
                                    // Add empty fields
                                    writer.Write(csvList);
                                    // Two empty cells keep Calculated Conc. and Accuracy aligned
                                    // for rows without QC results.
                                    writer.Write(csvList);
                                }
                                if (SampleType.AllControlTypes.Contains(sample.Type) || sample.Type == SampleType.CalibratorA || sample.Type == SampleType.CalibratorB || sample.Type == SampleType.CalibratorC)
                                {
                                    // Precision is optional in the result map. When absent, an
                                    // empty cell is written instead, and it is scaled by 100 like
                                    // accuracy.
                                    if (plate.QcResults[plate][controlSample][assay].ContainsKey("precision")) { 
                                        var result2 = plate.QcResults[plate][controlSample][assay];
                                        var precision = result2["precision"] * 100; // Precision
                                        writer.Write(precision.ToString("0.00000", numberFormatInfo));
                                        writer.Write(csvList);
                                    }
                                    else
                                    {
                                        // Add empty field
                                        writer.Write(csvList);
                                    }
                                }
                                else
                                {
                                    // Add empty field
                                    writer.Write(csvList);
                                }
                                
                                // The assay's four 4PL curve parameters are repeated on every row
                                // of that assay.
                                writer.Write($"{datapoint.Assay.ParameterA.ToString("0.00000", numberFormatInfo)}");
                                writer.Write(csvList);
                                writer.Write($"{datapoint.Assay.ParameterB.ToString("0.00000", numberFormatInfo)}");
                                writer.Write(csvList);
                                writer.Write($"{datapoint.Assay.ParameterC.ToString("0.00000", numberFormatInfo)}");
                                writer.Write(csvList);
                                writer.Write($"{datapoint.Assay.ParameterD.ToString("0.00000", numberFormatInfo)}");
                                writer.Write(csvList);
                                // FixSD fills the column headed "Normalization factor".
                                writer.Write($"{datapoint.Assay.FixSD.ToString("0.00000", numberFormatInfo)}");
                                writer.Write(csvList);
                                // Uses the same LLOQ/ULOQ test as the quantified-value
                                // substitution, without regard to failure. In-range points get an
                                // empty cell.
                                if (datapoint.NpxValue < datapoint.Assay.LLOQ)
                                {
                                    writer.Write("< LLOQ" + csvList);
                                }
                                else if (datapoint.NpxValue > datapoint.Assay.ULOQ)
                                {
                                    writer.Write("> ULOQ" + csvList);
                                }
                                else
                                {
                                    writer.Write(csvList);
                                }
                                // Ends the data line; one line per data point.
                                writer.WriteLine();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the ordered report as PrintItem entries: project key values, a project table, QC
        /// text, per-plate sample and assay QC tables, CV tables and distributions, 4PL parameters,
        /// quantification and detection tables, flagged samples and deviations. The validation
        /// checks tolerate a null project, and a null project then returns null. Work happens in
        /// separate passes over the same plate list, and the per-plate tables are paired with
        /// plates by index at the end.
        /// </summary>
        public static List<PrintItem> GetOctaveReport(Project project)
        {
            // Same preconditions as the export. The null guard lets a null project reach the later
            // return of null instead of throwing here.
            if (project != null && project.SelectedQCControls.Count == 0)
            {
                throw new LorlemexException("Could not print report: \n No Octave Sample Control file exists", LorlemexExceptionType.MissingSampleControlfile);
            }

            if (project != null && HasMultiplePanels(project))
            {
                throw new LorlemexException("Could not export data: \n Multiple panels not allowed for Octave", LorlemexExceptionType.MultiplePanelsNotAllowed);
            }

            // Maps the panel to its plates. After the first pass it holds the single panel, which
            // the per-plate CV tables read back.
            Dictionary<Panel, List<Plate>> dictionary = new Dictionary<Panel, List<Plate>>();
            Dictionary<string, Sample> sampleNames = new Dictionary<string, Sample>();
            List<Sample> failedSamples = new List<Sample>();
            // Per-panel totals, keyed by panel name, used to fill the project table.
            Dictionary<string, int> totalPanelSamples = new Dictionary<string, int>();
            Dictionary<string, int> totalPanelPlates = new Dictionary<string, int>();
            Dictionary<string, string> normalizationMethod = new Dictionary<string, string>();
            // Sample name to the panels in which that name was flagged; it feeds section 5.
            Dictionary<string, List<Panel>> sampleInPanel = new Dictionary<string, List<Panel>>();
            Dictionary<Assay, List<DataPoint>> failedDatapoints = new Dictionary<Assay, List<DataPoint>>();
            // One table per plate, appended in plate order. The emission loops near the end read
            // them back by the same plate index.
            List<object> sampleQcTables = new List<object>();
            List<object> assayQcTables = new List<object>();
            List<object> averageCvTables = new List<object>();
            List<object> quantifiedTables = new List<object>();
            List<object> detectedTables = new List<object>();
            // The tables are lists of lists. Each inner list starts with its label and receives
            // one entry per item, so all inner lists of a table must grow in step.
            List<List<string>> table21inter = new List<List<string>>();
            List<List<string>> table23values = new List<List<string>>();
            List<List<string>> missingSampleTable = new List<List<string>>();
            List<List<string>> lostAssayTable = new List<List<string>>();
            List<List<string>> lostDataPointTable = new List<List<string>>();
            // Per assay, the CVs of each focus control type pooled across all plates. Their
            // average is the inter-assay CV shown per plate.
            Dictionary<Assay, List<double>> controlSampleCVs = new Dictionary<Assay, List<double>>();
            List<List<string>> table25 = new List<List<string>>();
            List<PrintItem> report = new List<PrintItem>();
            // row is reused to build each labelled inner list in turn.
            List<string> row = new List<string>
            {
                "Sample"
            };
            int value = 0;
            // Observed-deviation tables: failed samples, whole assays lost on a plate, and single
            // lost data points. Each has label, plate and reason lists.
            missingSampleTable.Add(row);
            row = new List<string>
            {
                "Plate"
            };
            missingSampleTable.Add(row);
            row = new List<string>
            {
                "Reason"
            };
            missingSampleTable.Add(row);
            row = new List<string>
            {
                "Assay"
            };
            lostAssayTable.Add(row);
            row = new List<string>
            {
                "Plate"
            };
            lostAssayTable.Add(row);
            row = new List<string>
            {
                "Reason"
            };
            lostAssayTable.Add(row);
            row = new List<string>
            {
                "Datapoint"
            };
            lostDataPointTable.Add(row);
            row = new List<string>
            {
                "Plate"
            };
            lostDataPointTable.Add(row);
            row = new List<string>
            {
                "Reason"
            };
            lostDataPointTable.Add(row);
            row = new List<string>
            {
                "Assay"
            };
            // 4PL parameter table: an assay-name list followed by one list per parameter.
            table25.Add(row);
            row = new List<string>
            {
                "Param A"
            };
            table25.Add(row);
            row = new List<string>
            {
                "Param B"
            };
            table25.Add(row);
            row = new List<string>
            {
                "Param C"
            };
            table25.Add(row);
            row = new List<string>
            {
                "Param D"
            };
            table25.Add(row);
            int num = 0;
            // Returns null only after the checks and table headers above, so a null project never
            // reaches the plate work.
            if (project == null)
            {
                return null;
            }
            try
            {
                int sampleCount = 0;
                // plates[0] throws when the project has no plates. That error is caught below and
                // rethrown as ArgumentException with the "Could not print report" prefix.
                var plates = project.Plates.ToList();
                // Every plate has the same panel short name because multiple panels were rejected,
                // so the first plate's assays drive the 4PL table and the panel totals.
                var panel = plates[0].Panel;
                // Internal-control assays are left out of the parameter table, and values are
                // rounded to two decimals.
                foreach (var parameterAssay in from ass in panel.Assays
                                               where !ass.InternalControl
                                               select ass)
                {
                    table25[0].Add(parameterAssay.ShortName);
                    table25[1].Add($"{parameterAssay.ParameterA:0.00}");
                    table25[2].Add($"{parameterAssay.ParameterB:0.00}");
                    table25[3].Add($"{parameterAssay.ParameterC:0.00}");
                    table25[4].Add($"{parameterAssay.ParameterD:0.00}");
                }

                // First pass: validates normalisation, counts real samples and fills the deviation
                // tables and the list of flagged samples.
                foreach (var plate in plates)
                {
                    // Only wells of type Sample count here; controls, calibrators and unused wells
                    // are excluded.
                    var samples = (from smpl in plate.Samples.Values
                                   where smpl.Type == SampleType.Sample
                                   select smpl).ToList();
                    // A plate with no normalisation method means NPX has not been calculated, and
                    // the whole report is refused.
                    if (plate.NormalisationMethod == NormalisationMethod.None)
                    {
                        throw new LorlemexException("Could not print report: \n Some runs have not been analyzed yet. Perform NPX calculation before continuing.", LorlemexExceptionType.ExportError);
                    }

                    // Only the first normalisation method recorded under the panel name is kept
                    // for the project table.
                    if (!normalizationMethod.ContainsKey(panel.Name))
                    {
                        normalizationMethod.Add(panel.Name, plate.NormalisationMethod.GetDisplayName());
                    }

                    // After the loop, panel is the last plate's panel; it is used as the single
                    // panel key for the rest of the report.
                    panel = plate.Panel;
                    plate.CalculateCV();
                    // Running total of real samples over all plates, stored once per panel after
                    // the loop.
                    sampleCount += samples.Count;
                    // Every failed sample gets a row with its name, its plate and its failure
                    // reason.
                    foreach (var failedSample in from smpl in samples
                                                 where smpl.Failed
                                                 select smpl)
                    {
                        missingSampleTable[0].Add(failedSample.Name);
                        missingSampleTable[1].Add(failedSample.Plate.Name);
                        missingSampleTable[2].Add(failedSample.FailedReason);
                    }

                    // Flagged samples are collected across plates; they are grouped by name for
                    // section 5.
                    failedSamples.AddRange(from smpl in samples
                                           where smpl.Flagged
                                           select smpl);
                    // Per plate, the failed or assay-flagged data points of samples that did not
                    // fail, grouped by assay. It decides between a lost-assay row and single lost
                    // data-point rows.
                    var failedAssayDatapoints = new Dictionary<Assay, List<DataPoint>>();
                    foreach (var sample in from smpl in samples
                                           where smpl.Type == SampleType.Sample
                                           select smpl)
                    {
                        foreach (var lostDatapoint in sample.Datapoints.Values.Where(dp => (dp.NpxValue < dp.Assay.MaxLOD || dp.Failed || sample.Failed) && !dp.Assay.InternalControl && !dp.Assay.Obsolete).ToList())
                        {
                            if (failedDatapoints.ContainsKey(lostDatapoint.Assay))
                            {
                                failedDatapoints[lostDatapoint.Assay].Add(lostDatapoint);
                            }
                            else
                            {
                                var datapointList = new List<DataPoint>
                                {
                                    lostDatapoint
                                };
                                failedDatapoints.Add(lostDatapoint.Assay, datapointList);
                            }
                        }

                        // Failed samples are excluded here because they already appear in the
                        // missing-sample table.
                        foreach (var flaggedDatapoint in sample.Datapoints.Values.Where(dp => (dp.Failed || dp.AssayFlagged) && !dp.Assay.InternalControl && !dp.Assay.Obsolete && !sample.Failed))
                        {
                            List<DataPoint> assayDatapoints;
                            if (failedAssayDatapoints.ContainsKey(flaggedDatapoint.Assay))
                            {
                                assayDatapoints = failedAssayDatapoints[flaggedDatapoint.Assay];
                            }
                            else
                            {
                                assayDatapoints = new List<DataPoint>();
                                failedAssayDatapoints.Add(flaggedDatapoint.Assay, assayDatapoints);
                            }

                            assayDatapoints.Add(flaggedDatapoint);
                        }

                        if (!sampleNames.ContainsKey(sample.Name))
                        {
                            sampleNames.Add(sample.Name, sample);
                        }
                    }

                    // When an assay's failed or flagged data points number as many as the plate's
                    // non-failed samples, the whole assay is reported as lost, using the first
                    // data point's reason. Otherwise each point is listed on its own. For example,
                    // with 40 samples of which 2 failed, 38 points give one assay row and 5 points
                    // give five data-point rows.
                    foreach (var failedAssay in failedAssayDatapoints.Keys)
                    {
                        var datapoints = failedAssayDatapoints[failedAssay];
                        // The samples.Count > 0 guard keeps an empty plate from matching, since 0
                        // == 0 would otherwise count as a lost assay.
                        if (datapoints.Count == samples.Count((Sample smpl) => !smpl.Failed) && samples.Count > 0)
                        {
                            var failedReason = datapoints[0].FailedReason;
                            if (!failedAssay.Obsolete)
                            {
                                lostAssayTable[0].Add(failedAssay.ShortName);
                                lostAssayTable[1].Add(plate.Name);
                                lostAssayTable[2].Add(failedReason);
                            }
                        }
                        else
                        {
                            foreach (var datapoint in datapoints)
                            {
                                // Finds the sample that owns the data point by searching the
                                // plate's real samples, giving "sample / assay" labels.
                                var datapointSample = samples.FirstOrDefault(smpl => smpl.Datapoints.Values.Contains(datapoint));
                                lostDataPointTable[0].Add(datapointSample.Name + " / " + failedAssay.ShortName);
                                lostDataPointTable[1].Add(plate.Name);
                                lostDataPointTable[2].Add(datapoint.FailedReason);
                            }
                        }
                    }
                }

                // Add throws if the key already exists; it runs once, after all plates, with the
                // summed sample count.
                totalPanelSamples.Add(panel.Name, sampleCount);
                totalPanelPlates.Add(panel.Name, plates.Count);
                dictionary.Add(panel, plates);
                // For each non-internal assay and each focus control type, that type's wells from
                // all plates are pooled into one CV. NaN results are dropped, so an assay may end
                // up with fewer CVs than control types, or none.
                foreach (var cvAssay in from ass in panel.Assays
                                        where !ass.InternalControl
                                        select ass)
                {
                    controlSampleCVs[cvAssay] = new List<double>();
                    foreach (var controlSample in SampleType.FocusControlTypes)
                    {
                        var sampleList = new List<Sample>();
                        foreach (var plate in plates)
                        {
                            sampleList.AddRange(from smpl in plate.Samples.Values
                                                where smpl.Type == controlSample
                                                select smpl);
                        }

                        var cv = Statistics.AssayCV(sampleList, cvAssay, true);
                        if (!double.IsNaN(cv))
                        {
                            controlSampleCVs[cvAssay].Add(cv);
                        }
                    }
                }

                // Reused below as the position of each plate within the per-plate table lists.
                int plateIndex = 0;
                // Intra-assay distribution table. The first list collects plate names, the next
                // five collect counts per CV bin (<5%, 5-10%, 10-15%, >15%, N/A).
                var table21intra = new List<List<string>>();
                row = new List<string>
                {
                    "Plate"
                };
                table21intra.Add(row);
                row = new List<string>
                {
                    "<5%"
                };
                table21intra.Add(row);
                row = new List<string>
                {
                    "5-10%"
                };
                table21intra.Add(row);
                row = new List<string>
                {
                    "10-15%"
                };
                table21intra.Add(row);
                row = new List<string>
                {
                    ">15%"
                };
                table21intra.Add(row);
                row = new List<string>
                {
                    "N/A"
                };
                table21intra.Add(row);
                // Inter-assay distribution table with a single value column headed by the panel
                // name, and bins <10%, 10-20%, 20-30%, >30%, N/A.
                row = new List<string>
                {
                    "Panel"
                };
                row.Add(panel.Name);
                table21inter.Add(row);
                row = new List<string>
                {
                    "<10%"
                };
                table21inter.Add(row);
                row = new List<string>
                {
                    "10-20%"
                };
                table21inter.Add(row);
                row = new List<string>
                {
                    "20-30%"
                };
                table21inter.Add(row);
                row = new List<string>
                {
                    ">30%"
                };
                table21inter.Add(row);
                row = new List<string>
                {
                    "N/A"
                };
                table21inter.Add(row);
                // Holds only the project-level distribution for this panel. A non-empty
                // distribution must have at least five entries, one per bin row.
                var interCVDistributions = new List<List<int>>();
                interCVDistributions.Add(project.InterCVDistribution(panel));
                foreach (var distribution in interCVDistributions)
                {
                    // An empty distribution fills every bin with "N/A" so the five lists stay the
                    // same length.
                    if (!distribution.Any())
                    {
                        table21inter[1].Add("N/A");
                        table21inter[2].Add("N/A");
                        table21inter[3].Add("N/A");
                        table21inter[4].Add("N/A");
                        table21inter[5].Add("N/A");
                    }
                    else
                    {
                        // Entry i goes to bin row i + 1, because row 0 holds the panel label.
                        for (int i = 0; i < 5; i++)
                        {
                            value = distribution[i];
                            table21inter[i + 1].Add(value.ToString());
                        }
                    }

                    num++;
                }

                // Second pass: per plate, an average CV table per assay plus one column of the
                // intra-assay distribution.
                foreach (var plate in plates)
                {
                    var cvTable = new List<List<string>>();
                    row = new List<string>
                    {
                        "\nAssay"
                    };
                    cvTable.Add(row);
                    row = new List<string>
                    {
                        "Intra-Assay %CV\nReference intra CV <15%"
                    };
                    cvTable.Add(row);
                    row = new List<string>
                    {
                        "Inter-Assay %CV\nReference inter CV <25%"
                    };
                    cvTable.Add(row);
                    var intraCVDistributions = new List<List<int>>();
                    var panelPlates = dictionary[panel];
                    // These run-metric values are overwritten for each assay below, so they only
                    // matter in that Last throws when no matching quantified metric exists.
                    var interCV = project.RunMetrics[panel][DisplayType.Quantified].Last(rm => rm.NormalizationMethod == panelPlates[0].NormalisationMethod.GetDisplayName()).InterCV;
                    var intraCV = project.RunMetrics[panel][DisplayType.Quantified].Last(rm => rm.NormalizationMethod == panelPlates[0].NormalisationMethod.GetDisplayName()).IntraCV;

                    // For each non-internal assay, intra CV is the average of this plate's
                    // per-control-type CVs. Types absent from the plate are skipped, and no types
                    // at all gives NaN, shown as "N/A". A NaN among the averaged CVs also makes
                    // the average NaN.
                    foreach (var assay in panel.Assays.Where(ass => !ass.InternalControl))
                    {
                        cvTable[0].Add(assay.ShortName);
                        var controlCVs = new List<double>();
                        intraCV = double.NaN;
                        foreach (var controlSample in SampleType.FocusControlTypes)
                        {
                            if (plate.Samples.Values.Count((Sample smpl) => smpl.Type == controlSample) > 0)
                            {
                                controlCVs.Add(Statistics.AssayCV(plate.Samples.Values.Where((Sample smpl) => smpl.Type == controlSample).ToList(), assay, true));
                            }
                        }

                        if (controlCVs.Count > 0)
                        {
                            intraCV = controlCVs.Average();
                        }

                        if (double.IsNaN(intraCV))
                        {
                            cvTable[1].Add("N/A");
                        }
                        else
                        {
                            cvTable[1].Add($"{intraCV:0.00}");
                        }

                        interCV = double.NaN;
                        // Inter CV is shown only when the project has more than one plate and at
                        // least one pooled CV exists. A single-plate project always shows "N/A".
                        if (controlSampleCVs[assay].Count > 0 && plates.Count > 1)
                        {
                            interCV = controlSampleCVs[assay].Average();
                        }

                        if (double.IsNaN(interCV))
                        {
                            cvTable[2].Add("N/A");
                        }
                        else
                        {
                            cvTable[2].Add($"{interCV:0.00}");
                        }
                    }

                    List<int> intraCVDistribution;
                    try
                    {
                        // A failure while building the distribution from the plate's AssayCV is
                        // reported as missing controls in the plate layout.
                        intraCVDistribution = Statistics.IntraCVDistribution(plate.AssayCV.ToList());
                    }
                    catch (Exception)
                    {
                        throw new LorlemexException("Could not print report: \nNo AssayCV Check that Controls are specified in the plate layout.", LorlemexExceptionType.ControlMissingError);
                    }

                    // intraCVDistributions is recreated for each plate, so the loop below adds
                    // exactly one column of bin counts per plate.
                    intraCVDistributions.Add(intraCVDistribution);
                    num = 0;
                    table21intra[0].Add(plate.Name);
                    foreach (var distribution in intraCVDistributions)
                    {
                        if (!distribution.Any())
                        {
                            table21intra[1].Add("N/A");
                            table21intra[2].Add("N/A");
                            table21intra[3].Add("N/A");
                            table21intra[4].Add("N/A");
                            table21intra[5].Add("N/A");
                        }
                        else
                        {
                            value = distribution[0];
                            table21intra[1].Add(value.ToString());
                            value = distribution[1];
                            table21intra[2].Add(value.ToString());
                            value = distribution[2];
                            table21intra[3].Add(value.ToString());
                            value = distribution[3];
                            table21intra[4].Add(value.ToString());
                            value = distribution[4];
                            table21intra[5].Add(value.ToString());
                        }

                        num++;
                    }

                    // Appended in plate order and read back by plateIndex when section 2.3.1 is
                    // emitted.
                    averageCvTables.Add(cvTable);
                    plateIndex++;
                }

                plateIndex = 0;
                // Third pass: per plate, three tables (sample QC, quantified, detected), each with
                // one column per non-internal assay.
                foreach (var plate in plates)
                {
                    var sampleQcTable = new List<List<string>>();
                    var quantifiedTable = new List<List<string>>();
                    var detectedTable = new List<List<string>>();
                    row = new List<string>
                    {
                        "\nAssay"
                    };
                    quantifiedTable.Add(row);
                    row = new List<string>
                    {
                        "No. of quantified\nsamples / Tot no. of\nsamples"
                    };
                    quantifiedTable.Add(row);
                    row = new List<string>
                    {
                        "Quantified\nsamples\n(%)"
                    };
                    quantifiedTable.Add(row);
                    row = new List<string>
                    {
                        "\nAssay"
                    };
                    detectedTable.Add(row);
                    row = new List<string>
                    {
                        "No. of detected\nsamples / Tot no. of\nsamples"
                    };
                    detectedTable.Add(row);
                    row = new List<string>
                    {
                        "Detected\nsamples\n(%)"
                    };
                    detectedTable.Add(row);
                    row = new List<string>
                    {
                        "\nAssay"
                    };
                    sampleQcTable.Add(row);
                    row = new List<string>
                    {
                        "No. of samples that passed\nSample QC / Tot no. of samples"
                    };
                    sampleQcTable.Add(row);
                    row = new List<string>
                    {
                        "Passed samples\n(%)"
                    };
                    sampleQcTable.Add(row);
                    sampleCount = 0;
                    var plateSamples = (from smpl in plate.Samples.Values
                                        where smpl.Type == SampleType.Sample
                                        select smpl).ToList();
                    foreach (var assay in panel.Assays.Where((Assay ass) => !ass.InternalControl))
                    {
                        sampleQcTable[0].Add(assay.ShortName);
                        // Pass or fail is a sample-level property, so the passed count is the same
                        // for every assay column of a plate.
                        var notPassedSamples = plateSamples.Where((Sample smpl) => smpl.Flagged || smpl.Failed).ToList();
                        sampleCount = plateSamples.Count();
                        sampleQcTable[1].Add($"{sampleCount - notPassedSamples.Count} / {sampleCount}");
                        // The percentage uses double division and is rounded to whole numbers, for
                        // example 36 of 40 gives "90". A plate without real samples gives 0.0 /
                        // 0.0, which is NaN.
                        sampleQcTable[2].Add($"{(double)(sampleCount - notPassedSamples.Count) / (double)sampleCount * 100.0:0}");
                        // Quantified means NPX lies inclusively between LLOQ and ULOQ and neither
                        // the sample nor the assay failed or was flagged.
                        int quantifiedCount = plateSamples.Count((Sample smpl) => smpl.DataPointForAssay(assay).NpxValue >= assay.LLOQ && smpl.DataPointForAssay(assay).NpxValue <= assay.ULOQ && !smpl.Failed && !smpl.DataPointForAssay(assay).AssayFailed && !smpl.DataPointForAssay(assay).AssayFlagged);
                        quantifiedTable[0].Add(assay.ShortName);
                        quantifiedTable[1].Add($"{quantifiedCount} / {plateSamples.Count()}");
                        // The "0%" format multiplies by 100, so 30 of 40 gives 0.75 and is printed
                        // as "75%".
                        quantifiedTable[2].Add($"{(float)quantifiedCount / (float)plateSamples.Count():0%}");
                        // Detected uses the same exclusions but only requires NPX at or above the
                        // plate's LOD for the assay.
                        int detectedCount = plateSamples.Count((Sample smpl) => smpl.DataPointForAssay(assay).NpxValue >= smpl.Plate.LOD[assay.ShortName] && !smpl.Failed && !smpl.DataPointForAssay(assay).AssayFailed && !smpl.DataPointForAssay(assay).AssayFlagged);
                        detectedTable[0].Add(assay.ShortName);
                        detectedTable[1].Add($"{detectedCount} / {plateSamples.Count()}");
                        detectedTable[2].Add($"{(float)detectedCount / (float)plateSamples.Count():0%}");
                    }

                    sampleQcTables.Add(sampleQcTable);
                    quantifiedTables.Add(quantifiedTable);
                    detectedTables.Add(detectedTable);
                }

                sampleCount = 0;
                // Fourth pass: per plate, the assay QC table from control samples, comparing each
                // control's quantified value with the mean in the selected control file.
                foreach (var plate in plates)
                {
                    // Upper-cased panel short name, the same key into SelectedQCControls as in the
                    // export.
                    var controlSamples = plate.Panel.ShortName.ToUpper();
                    var accuracyTable = new List<List<string>>();
                    row = new List<string>
                    {
                        "\nAssay"
                    };
                    accuracyTable.Add(row);
                    row = new List<string>
                    {
                        "No. of Sample Controls that passed\nAssay QC / Tot no. of Sample Controls"
                    };
                    accuracyTable.Add(row);
                    row = new List<string>
                    {
                        "Mean accuracy\n(%)"
                    };
                    accuracyTable.Add(row);
                    foreach (var assay in panel.Assays.Where(ass => !ass.InternalControl))
                    {
                        accuracyTable[0].Add(assay.ShortName);
                        var controlSampleList = (from smpl in plate.Samples.Values
                                                 where SampleType.AllControlTypes.Contains(smpl.Type)
                                                 select smpl).ToList();
                        // A control fails when its quantified value divided by the expected mean
                        // deviates from 1 by more than the file's accuracy threshold. With mean
                        // 100, value 88 and threshold 0.10, |1 - 0.88| = 0.12 fails.
                        int failedAccuracyCount = 0;
                        foreach (var controlSample in controlSampleList)
                        {
                            var ratio = controlSample.DataPointForAssay(assay).QuantifiedValue / project.SelectedQCControls[controlSamples].ControlSampleQCs[controlSample.Type][assay.LorlemexID].Mean;
                            if (Math.Abs(1.0 - ratio) > project.SelectedQCControls[controlSamples].ControlSampleQCs[controlSample.Type][assay.LorlemexID].AccuracyThreshold)
                            {
                                failedAccuracyCount++;
                            }
                        }

                        // Total number of control wells on the plate; together with the failure
                        // count it gives "passed / total".
                        sampleCount = controlSampleList.Count();
                        accuracyTable[1].Add($"{(sampleCount - failedAccuracyCount)} / {sampleCount}");
                        // Averages the stored accuracy of every QC result whose key starts with
                        // "Control", skipping NaN values. Average throws when nothing remains, and
                        // the outer catch reports that as ArgumentException. "0%" turns 0.97 into
                        // "97%".
                        double meanAccuracy = (from kv in plate.QcResults[plate].Where(kv => kv.Key.StartsWith("Control")) where !double.IsNaN(kv.Value[assay]["accuracy"]) select kv.Value[assay]["accuracy"]).Average();
                        accuracyTable[2].Add($"{meanAccuracy:0%}");
                    }

                    // Appended in plate order for section 2.2.
                    assayQcTables.Add(accuracyTable);
                }

                // Groups flagged samples by name. A name flagged on several plates collects the
                // panel once per occurrence.
                foreach (var sample in failedSamples)
                {
                    if (sampleInPanel.ContainsKey(sample.Name))
                    {
                        sampleInPanel[sample.Name].Add(sample.Panel);
                    }
                    else
                    {
                        var samplePanels = new List<Panel>
                        {
                            sample.Panel
                        };
                        sampleInPanel.Add(sample.Name, samplePanels);
                    }
                }

                // Section 5 table: a "Sample ID" list and a list headed by the panel name, whose
                // entries mark with " x" the samples flagged in that panel.
                row = new List<string>
                {
                    "Sample ID"
                };
                table23values.Add(row);
                row = new List<string>
                {
                    panel.Name
                };
                table23values.Add(row);
                // Each distinct flagged sample name adds one entry to both lists. Because num is
                // reset to 1, only the panel list is marked.
                foreach (var samplePanels in sampleInPanel)
                {
                    row = table23values[0];
                    row.Add(samplePanels.Key);
                    num = 1;
                    row = table23values[num];
                    row.Add(samplePanels.Value.Contains(panel) ? " x" : "");
                    num++;
                }

                // Project contact and people fields emitted as key/value pairs at the top of the
                // report.
                var keyValuePairs = new Dictionary<string, string>
                {
                    {
                        "BDM",
                        project.BusinessDeveloperManagerName
                    },
                    {
                        "BDM_MAIL",
                        project.BusinessDeveloperManagerEmail
                    },
                    {
                        "LAB",
                        project.AnalysisLabName
                    },
                    {
                        "LAB_MAIL",
                        project.AnalysisLabEmail
                    },
                    {
                        "PROJECT",
                        project.Name
                    },
                    {
                        "CUSTOMER",
                        project.CustomerName
                    },
                    {
                        "CUSTOMER_MAIL",
                        project.CustomerEmail
                    },
                    {
                        "PERFORMED_BY",
                        project.PerformedBy
                    },
                    {
                        "REVIEWER",
                        project.Reviewer
                    }
                };
                report.Add(new PrintItem(null, PrintItems.KeyValue, keyValuePairs.ToList()));
                // Project table with one label per row. Its values are added further down, after
                // the optional sample type and comment items are queued.
                var tableProject = new List<List<string>>();
                row = new List<string>
                {
                    "Panel name"
                };
                tableProject.Add(row);
                row = new List<string>
                {
                    "No. of Samples"
                };
                tableProject.Add(row);
                row = new List<string>
                {
                    "No. of Plates"
                };
                tableProject.Add(row);
                row = new List<string>
                {
                    "Normalization Method"
                };
                tableProject.Add(row);
                report.Add(new PrintItem("1. PROJECT INFORMATION", PrintItems.Table, tableProject));
                // Section numbering shifts: the comment section is 1.2 when a sample type section
                // exists, and 1.1 when it does not.
                var prevSectionNumber = "1.2";
                if (!string.IsNullOrEmpty(project.SampleType))
                {
                    string sampleTypeText = project.SampleType;
                    report.Add(new PrintItem("1.1 Sample type", PrintItems.Line, sampleTypeText));
                }
                else
                {
                    prevSectionNumber = "1.1";
                }

                if (!string.IsNullOrEmpty(project.ReportComment))
                {
                    var commentText = project.ReportComment;
                    report.Add(new PrintItem(prevSectionNumber + " Project specific comments", PrintItems.Line, commentText));
                }

                // Fills the project table with the single panel's name, sample total, plate count
                // and normalisation method.
                row = tableProject[0];
                row.Add(panel.Name);
                row = tableProject[1];
                value = totalPanelSamples[panel.Name];
                row.Add(value.ToString());
                row = tableProject[2];
                value = totalPanelPlates[panel.Name];
                row.Add(value.ToString());
                row = tableProject[3];
                row.Add(normalizationMethod[panel.Name]);
                report.Add(new PrintItem(null, PrintItems.Title, "Batch Report Northwind Bioscience"));
                report.Add(new PrintItem(null, PrintItems.UserInfo, project.User.UserName));
                var reportText = "Three internal controls are added to each sample, the Incubation control, the Extension control and the Detection control. The Extension control is used for the normalization of each sample but is not used as a quality control measure. The Incubation control and the Detection control are used to monitor the quality of assay performance, as well as the quality of individual samples. Four external controls are to be included in triplicates in each run, the Sample controls (samples representing the intended use population). These samples are used to monitor assay performance.";
                report.Add(new PrintItem("2. QUALITY CONTROL"));
                report.Add(new PrintItem(null, PrintItems.Line, reportText));
                var qcSteps = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("1.", "Each sample plate is evaluated on the standard deviation of the internal controls. This should be \nbelow 0.2 NPX for samples and Sample controls, and 0.5 NPX for Negative control and \ncalibators. Only data from sample plate that pass this quality control will be reported."),
                    new KeyValuePair<string, string>("2.", "The quality of each sample and Sample control is assessed by evaluating the deviation from the \nmedian value of the controls for each individual sample and Sample control. Samples and Sample \ncontrols that deviate less than 0.3 NPX from the median pass the quality control.")
                };
                report.Add(new PrintItem(null, PrintItems.Line, "Quality control of run and samples:"));
                report.Add(new PrintItem(null, PrintItems.KeyValue, qcSteps));
                report.Add(new PrintItem(null, PrintItems.Space));
                report.Add(new PrintItem(null, PrintItems.Line, "Quality control of assays:"));
                qcSteps = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("1.", "The accuracy of the calculated concentration mean for the Sample controls for each assay is evaluated and\nmust fall within acceptance criteria specified in the Control sample data file."),
                    new KeyValuePair<string, string>("2.", "The precision of the control sample is evaluated and must be below set thresholds. Thresholds are specified\nin separate Control sample data file.")
                };
                report.Add(new PrintItem(null, PrintItems.KeyValue, qcSteps));
                report.Add(new PrintItem(null, PrintItems.Space));
                qcSteps = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("1.", "Samples that did not pass the QC are indicated in columns named \"QC Warning\". \nData points from samples that do not pass QC should be treated with caution."),
                    new KeyValuePair<string, string>("2.", "Assays that did not pass the QC are indicated in columns named \"Assay Warning\". \nData points from samples that do not pass QC should be treated with caution.")
                };
                report.Add(new PrintItem(null, PrintItems.Line, "Data from all samples is included in the data output file."));
                report.Add(new PrintItem(null, PrintItems.KeyValue, qcSteps));
                report.Add(new PrintItem(null, PrintItems.Space));
                report.Add(new PrintItem("2.1 Summary of Quality Control of samples"));
                // Each emission loop restarts plateIndex so that the nth plate is paired with the
                // nth table built in the same plate order.
                plateIndex = 0;
                foreach (var plate in plates)
                {
                    report.Add(new PrintItem($"2.1.{plateIndex + 1} {plate.Name}", PrintItems.Table, sampleQcTables[plateIndex]));
                    plateIndex++;
                }

                report.Add(new PrintItem("2.2 Summary of Quality Control of assays"));
                plateIndex = 0;
                foreach (var plate in plates)
                {
                    report.Add(new PrintItem($"2.2.{plateIndex + 1} {plate.Name}", PrintItems.Table, assayQcTables[plateIndex]));
                    plateIndex++;
                }

                reportText = "Intra and inter CVs are based on the Sample control included on each plate. Calculations are made using the calculated concentration values in pg/mL. Average %CV for all assays on a panel is presented in section 2.3.1 The number of assays with CVs within defined intervals are presented in sections 2.3.2 and 2.3.3.";
                report.Add(new PrintItem("2.3 Intra- and Inter-Assay Coefficient of Variance (%CV)", PrintItems.Line, reportText));
                plateIndex = 0;
                report.Add(new PrintItem("2.3.1 Average %CV"));
                foreach (var plate in plates)
                {
                    report.Add(new PrintItem($"2.3.1.{plateIndex + 1} {plate.Name}", PrintItems.Table, averageCvTables[plateIndex]));
                    plateIndex++;
                }

                plateIndex = 0;
                report.Add(new PrintItem("2.3.2 Intra-Assay %CV Distribution"));
                // The intra distribution table has one column per plate; the inter table has a
                // single panel column.
                report.Add(new PrintItem(null, PrintItems.Table, table21intra));
                report.Add(new PrintItem("2.3.3 Inter-Assay %CV Distribution", PrintItems.Table, table21inter));
                report.Add(new PrintItem("3. 4PL PARAMETERS", PrintItems.Table, table25));
                report.Add(new PrintItem("4. PROTEIN QUANTIFICATION AND DETECTION RESULTS", PrintItems.PageBreak));
                report.Add(new PrintItem("4.1 Number of samples detected within LOQ"));
                plateIndex = 0;
                foreach (var plate in plates)
                {
                    report.Add(new PrintItem($"4.1.{plateIndex + 1} {plate.Name}", PrintItems.Table, quantifiedTables[plateIndex]));
                    plateIndex++;
                }

                report.Add(new PrintItem("4.2 Number of samples detected above LOD"));
                plateIndex = 0;
                foreach (var plate in plates)
                {
                    report.Add(new PrintItem($"4.2.{plateIndex + 1} {plate.Name}", PrintItems.Table, detectedTables[plateIndex]));
                    plateIndex++;
                }

                reportText = "Data is presented as concentration in pg/mL and as normalized protein expression (NPX). A four parameter logistic (4PL) curve is generated for the standard curve in the validation process of the product development. The 4PL-curve is used to calculate the concentration corresponding to the measured NPX values. Limit of detection (LOD) is defined as three standard deviations above average for the negative control.";
                report.Add(new PrintItem("4.3 Data output"));
                report.Add(new PrintItem(null, PrintItems.Line, reportText));
                report.Add(new PrintItem(null, PrintItems.Line, "The data values are presented in a separate data file."));
                // The first list always holds its label, so a count above one means at least one
                // flagged sample; otherwise the section shows "-".
                if (table23values[0].Count > 1)
                {
                    report.Add(new PrintItem("5. SAMPLES THAT DID NOT PASS QC", PrintItems.Table, table23values));
                }
                else
                {
                    report.Add(new PrintItem("5. SAMPLES THAT DID NOT PASS QC", PrintItems.Line, "-"));
                }

                // Section 6 appears only when at least one deviation table has entries, and each
                // table is added only when it has rows beyond its label.
                if (missingSampleTable[0].Count > 1 || lostAssayTable[0].Count > 1 || lostDataPointTable[0].Count > 1)
                {
                    report.Add(new PrintItem("6. Observed deviations"));
                    if (missingSampleTable[0].Count > 1)
                    {
                        report.Add(new PrintItem(null, PrintItems.Table, missingSampleTable));
                    }

                    if (lostAssayTable[0].Count > 1)
                    {
                        report.Add(new PrintItem(null, PrintItems.Table, lostAssayTable));
                    }

                    if (lostDataPointTable[0].Count > 1)
                    {
                        report.Add(new PrintItem(null, PrintItems.Table, lostDataPointTable));
                    }
                }
                else
                {
                    report.Add(new PrintItem(null, PrintItems.Line, "-"));
                }
            }
            catch (Exception ex)
            {
                // Domain errors keep their type and message for the caller. Anything else, such as
                // a missing dictionary key or an empty Average, becomes ArgumentException with
                // only the message kept.
                if (ex is LorlemexException)
                {
                    throw;
                }

                throw new ArgumentException("Could not print report: \n" + ex.Message);
            }

            return report;
        }

        /// <summary>
        /// Returns true when the plates carry more than one distinct panel short name, compared
        /// case-sensitively. A project with zero or one plate returns false.
        /// </summary>
        private static bool HasMultiplePanels(Project project)
        {
            var panels = new List<string>();
            foreach (var plate in project.Plates)
            {
                panels.Add(plate.Panel.ShortName);
            }

            return panels.Distinct().Count() > 1;
        }
    }
}
