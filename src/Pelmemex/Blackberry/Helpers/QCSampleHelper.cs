/*
 * Loads Focus sample control QC definitions from Excel files and validates them against a user
 * panel. LoadQCControlFile rejects a file whose panel short name and both versions duplicate an
 * already loaded control. Otherwise it finds the matching Focus panel and registers any control
 * object that comes back. GetControlQC reads the header cells and assay rows of the first
 * worksheet, then maps each assay's min, median and max limits per control sample type. Validation
 * problems are collected as text lines in one StringBuilder, and an empty builder is what marks a
 * control as valid.
 */
namespace Pelmemex.Blackberry.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    using Pelmemex.Blackberry.Data;
    using Pelmemex.Blackberry.Interfaces;

    using OfficeOpenXml;

    using PrilaLix;
    using PrilaLix.Interface;

    public static class QCSampleHelper
    {
        /// <summary>
        /// Returns an empty string on success and a user-facing message otherwise.
        /// </summary>
        public static string LoadQCControlFile(IBlackberryAppData applicationData, string QcControlFile)
        {
            var fileSupportsPanel = ControlQC.QCSampleFileSupportsPanel(QcControlFile);

            // Panel short names are compared ignoring case and versions exactly; a match on all
            // three blocks loading.
            if(applicationData.AllQCControls.Where(c => c.PanelShortName.ToUpper() == fileSupportsPanel.PanelShortName.ToUpper() && c.DatafileVersion == fileSupportsPanel.PanelVersion && c.ControlSampleDatafileVersion == fileSupportsPanel.ControlSamplePanelVersion).Any())
            {
                return $"For panel {fileSupportsPanel.PanelShortName.ToUpper()} there is already a loaded Sample Control QC File for version {fileSupportsPanel.PanelVersion} and control sample version {fileSupportsPanel.ControlSamplePanelVersion}. The file was not loaded.";
            }

            // Takes the first Focus user panel whose short name matches ignoring case. Grouping by
            // name and taking each group's first leaves this equal to the first match in list
            // order, or null when none matches.
            var relevantPanel = applicationData.UserPanels.Where(
                    x => x.PanelType == PanelType.Focus
                         && x.ShortName.ToUpper().Equals(fileSupportsPanel.PanelShortName.ToUpper()))
                .GroupBy(p => p.ShortName).Select(g => g.First()).FirstOrDefault();

            IQCControl qcControl = null;

            // Built by ControlQC from the file and the panel, which may be null here.
            qcControl = ControlQC.GetControlQC(QcControlFile, relevantPanel);
                
            if (qcControl != null)
            {
                applicationData.AddBlackberryQCControl(qcControl);
                return "";
            }
            return "Could not create Sample Control QC Object.";
        }

        /// <summary>
        /// Always returns a QCControl. With no panel it is neither validated nor valid; with a
        /// panel it is validated, and valid only when no validation line was written. Exceptions
        /// from opening or parsing the file propagate.
        /// </summary>
        public static IQCControl GetControlQC(string filePath, Panel panel, string qCControlName, bool standardQC)
        {
            ExcelWorksheet worksheet = null;

            Dictionary<ISampleType, Dictionary<string, ControlSampleQC>> controlQCSamples = new Dictionary<ISampleType, Dictionary<string, ControlSampleQC>>();

            int datafileVersion;

            string panelShortName;

            double controlSampleDatafileVersion;

            string panelName;

            string comment;

            bool validString = false;

            bool validated = false;
            StringBuilder sb = new StringBuilder();

            using (var fileStream = System.IO.File.OpenRead(filePath))
            {
                // Column 2 holds the panel name (row 1), short name (row 2), datafile version (row
                // 3), control sample version (row 4), comment (row 6) and assay IDs from row 10
                // down.
                worksheet = new OfficeOpenXml.ExcelPackage(fileStream).Workbook.Worksheets.First();

                panelName = worksheet.GetValue<string>(1, 2);
                panelShortName = worksheet.GetValue<string>(2, 2);
                datafileVersion = worksheet.GetValue<int>(3, 2);
                var numFormat = new System.Globalization.CultureInfo("en-US").NumberFormat; // To handle Norway as a special case - same reason like in Project.AssayList
                // en-US rules read "1.5" as 1.5 even where the machine uses a comma decimal
                // separator. A missing or non-numeric cell makes double.Parse throw.
                controlSampleDatafileVersion = double.Parse(worksheet.GetValue<string>(4, 2), numFormat);
                comment = worksheet.GetValue<string>(6, 2);
                var numberOfAssays = CountAssays(worksheet);

                if (panel == null)
                {
                    sb.AppendLine("No matching panel exist.");
                    validString = false;
                    validated = false;
                }
                else
                {   
                    // Any line added to sb here, including a short-name mismatch, leaves the
                    // control invalid though still marked validated.
                    controlQCSamples = ValidateAgainstPanel(panel, worksheet, panelShortName, sb, numberOfAssays);
                    validated = true;
                    if (sb.Length == 0)
                    {
                        validString = true;
                    }
                }
                worksheet = null;
            }

            return new QCControl()
                       {
                           IsValid = validString,
                           IsValidated = validated,
                           ValidationText = sb.ToString(),
                           FileName = System.IO.Path.GetFileName(filePath),
                           PanelFileName = panel == null ? "No panel" : $"{panel.SourceFileName}.xml",
                           DatafileVersion = datafileVersion,
                           Name = qCControlName,
                           StandardQC = standardQC,
                           PanelName = panelName,
                           PanelShortName = panelShortName,
                           SupportsPanelType = panelShortName,
                           Comment = comment,
                           ControlSampleDatafileVersion = controlSampleDatafileVersion,
                           ControlSampleQCs = controlQCSamples,
                           QCFilePath = filePath
                       };
        }

        /// <summary>
        /// Counts consecutive non-empty IDs in column 2 from row 10, stopping at the first empty
        /// cell. With IDs in rows 10 to 12 and row 13 empty it returns 3; rows after a gap are not
        /// counted.
        /// </summary>
        private static int CountAssays(ExcelWorksheet worksheet)
        {
            var numberOfAssays = 0;
            string assayName;
            do
            {
                assayName = worksheet.GetValue<string>(10 + numberOfAssays, 2);

                if (assayName != null && assayName.Length > 0)
                {
                    numberOfAssays++;
                }

            }
            while (!String.IsNullOrEmpty(assayName));
            return numberOfAssays;
        }

        private static Dictionary<ISampleType, Dictionary<string, ControlSampleQC>> ValidateAgainstPanel(Panel panel, ExcelWorksheet worksheet, string SupportsPanelType, StringBuilder ValidationText, int numberOfAssays)
        {

            var controlQCSamples = new Dictionary<ISampleType, Dictionary<string, ControlSampleQC>>();

            // This comparison is case-sensitive, so "abc" and "ABC" count as a mismatch.
            if (!panel.ShortName.Equals(SupportsPanelType))
            {
                ValidationText.AppendLine("Focus QC Control Sample file panel short name doesn’t match short name in Panel file.");
                return controlQCSamples; //Do not validate QSample NPX values when panel is not matching
            }

            // A count mismatch is reported, but mapping still goes ahead, so missing assays are
            // also listed individually.
            if(panel.Assays.Count != numberOfAssays)
            {
                ValidationText.AppendLine("Number of assays in Focus QC Control Sample file mismatch number of assays in Panel Data File.");
            }

            controlQCSamples = GetControlQCSamples(panel, worksheet, ValidationText, numberOfAssays);

            return controlQCSamples;
        }

        /// <summary>
        /// Returns, for each Focus control sample type, a map from assay key to its limits. Types
        /// take column groups in order: columns 3 to 5, then 6 to 8, 9 to 11 and 12 to 14, and any
        /// later type gets null limits.
        /// </summary>
        private static Dictionary<ISampleType, Dictionary<string, ControlSampleQC>> GetControlQCSamples(Panel panel, ExcelWorksheet worksheet, System.Text.StringBuilder ValidationText, int numberOfAssays)
        {
            var controlQCSamples = new Dictionary<ISampleType, Dictionary<string, ControlSampleQC>>();

            var colomnOne = new Dictionary<string, ControlSampleQC>();
            var colomnTwo = new Dictionary<string, ControlSampleQC>();
            var colomnThree = new Dictionary<string, ControlSampleQC>();
            var colomnFour = new Dictionary<string, ControlSampleQC>();

            LoadColumnDics(worksheet, numberOfAssays, colomnOne, colomnTwo, colomnThree, colomnFour);

            var num = 0;
            foreach (ISampleType sampleType in PrilaLix.SampleType.FocusControlTypes)
            {
                // num counts sample types, so idx is 3, 6, 9 and 12 for the first four, selecting
                // the dictionary that the switch below reads from.
                var idx = 3 + 3 * (num++);

                controlQCSamples[sampleType] = new Dictionary<string, ControlSampleQC>();

                var usedIndexWithMissingId = new List<int>();
                for (int j = 0; j < panel.Assays.Count; j++)
                {
                    // Assays are keyed by their ID, or by short name when the ID is an empty
                    // string. This key must equal column 2 of the sheet for the limits to be
                    // found.
                    string olinkId = panel.Assays[j].LorlemexID;

                    if (olinkId == "")
                    {
                        olinkId = panel.Assays[j].ShortName;
                    }

                    // Presence is checked in colomnOne only; all four dictionaries are filled from
                    // the same rows, so they share keys. The missing list is recreated per sample
                    // type, so one missing assay is reported once for each type, giving four lines
                    // for four types.
                    if (!colomnOne.ContainsKey(olinkId))
                    {
                        if (!usedIndexWithMissingId.Contains(j))
                        {
                            ValidationText.AppendLine($"Focus QC Control Sample File is missing assay with Olink id {olinkId}.");
                            usedIndexWithMissingId.Add(j);
                        }
                        continue; // When validation fails for an assay we skip it to avoid exceptions, since all results are invalidate anyway
                    }

                    ControlSampleQC csQC;

                    switch (idx)
                    {
                        case 3:
                            {
                                csQC = colomnOne[olinkId];
                                break;
                            }
                        case 6:
                            {
                                csQC = colomnTwo[olinkId];
                                break;
                            }
                        case 9:
                            {
                                csQC = colomnThree[olinkId];
                                break;
                            }
                        case 12:
                            {
                                csQC = colomnFour[olinkId];
                                break;
                            }
                        default:
                            {
                                csQC = null;
                                break;
                            }
                    }

                    // Add throws if two panel assays resolve to the same key.
                    controlQCSamples[sampleType].Add(olinkId, csQC);

                }
            }

            return controlQCSamples;
        }

        /// <summary>
        /// Fills the four dictionaries one column group at a time. Group idx starts at column 3 + 3
        /// * idx and holds min, median and max in adjacent columns, so idx 1 reads columns 6, 7 and
        /// 8. Rows run from 10 for numberOfAssays rows and are keyed by column 2.
        /// </summary>
        private static void LoadColumnDics(
            ExcelWorksheet worksheet,
            int numberOfAssays,
            Dictionary<string, ControlSampleQC> colomnOne,
            Dictionary<string, ControlSampleQC> colomnTwo,
            Dictionary<string, ControlSampleQC> colomnThree,
            Dictionary<string, ControlSampleQC> colomnFour)
        {
            const int startRow = 10;
            const int columnOneIndex = 3;
            for (int idx = 0; idx < 4; idx++)
            {
                var columnIndex = 3 + 3 * idx;
                for (int j = 0; j < numberOfAssays; j++)
                {
                    var row = startRow + j;

                    // A repeated ID in column 2 makes the Add calls below throw, aborting the
                    // whole load.
                    var olinkId = worksheet.GetValue<string>(row, 2);

                    var min = worksheet.GetValue<double>(row, columnIndex);
                    var median = worksheet.GetValue<double>(row, columnIndex + 1);
                    var max = worksheet.GetValue<double>(row, columnIndex + 2);

                    var csQC = new ControlSampleQC(min, median, max);

                    switch (columnIndex)
                    {
                        case columnOneIndex:
                            {
                                colomnOne.Add(olinkId, csQC);
                                break;
                            }
                        case 6:
                            {
                                colomnTwo.Add(olinkId, csQC);
                                break;
                            }
                        case 9:
                            {
                                colomnThree.Add(olinkId, csQC);
                                break;
                            }
                        case 12:
                            {
                                colomnFour.Add(olinkId, csQC);
                                break;
                            }
                        default:
                            {
                                break;
                            }
                    }
                }
            }
        }
    }
}
