/*
 * Turns an analysed project into an ordered list of PrintItem entries (cover page, headings,
 * paragraphs, key-value lists and tables) that make up a certificate-of-analysis report. Each
 * public builder first picks the usable plates. It then walks them panel by panel to collect
 * sample counts, failures and flags, turns run metrics and CV figures into string tables, and
 * finally appends fixed explanatory text and those tables in section order. Tables are
 * column-major: each inner list starts with its header cell and gets one cell per row, so all
 * columns of one table must grow in step. The private NgsContent helpers build similar sections
 * from precomputed values.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace PrilaLix
{
    /// <summary>
    /// Static holder for the report builders. The three public methods are extension methods on
    /// Project, so they are called on a project instance. They share only the private helpers at
    /// the bottom of the class and keep no state between calls.
    /// </summary>
    public static class CertificateOfAnalysis
    {
        #region Constants
        /// <summary>
        /// Superscript marker that links the matched-counts criterion in the quality-control
        /// section to its footnote. The same constant starts both strings, so the reference mark
        /// and the footnote mark always match.
        /// </summary>
        private const string superscriptOne = "¹";
        #endregion

        #region Methods

        /// <summary>
        /// Creates a collection of objects representing the contents of the certificate of analysis.
        /// This method uses alternative formatting of the document.
        /// </summary>
        /// <param name="project"></param>
        /// <param name="includedPanels"></param>
        /// <param name="projectType"></param>
        /// <param name="applicationName"></param>
        /// <returns></returns>
        public static List<PrintItem> CreateCertificateOfAnalysis48AndFlex(
            this Project project,
            IEnumerable<Guid>? includedPanels = null,
            string projectType = "Project",
            string applicationName = "Lorlemex NPX Manager")
        {
            // Maps each panel to its used plates. It is filled once per distinct panel in the
            // collection pass and read by every later table. The sorted list of its keys fixes the
            // column or row order of all per-panel tables.
            var allPanels = new Dictionary<Panel, List<Plate>>();
            // Keyed by sample name, and the first sample seen with a name wins. A later sample
            // with the same name on another plate is not stored again.
            var passedSamples = new Dictionary<string, Sample>();
            // Collects the flagged samples of every used plate. After the collection pass they are
            // grouped by name to become the rows of section 4.
            var allSamples = new List<Sample>();
            // Per panel name, the number of Sample-type samples across that panel's used plates,
            // shown in the section 1 table.
            var totalNumberOfSamples = new Dictionary<string, int>();
            var nrOfPlates = new Dictionary<string, int>();
            // Per panel name, the display name of the normalisation method of the first plate seen
            // for that panel. Later plates of the same panel do not change it.
            var normalizationMethods = new Dictionary<string, string>();

            // Maps a sample name to every panel in which a sample of that name was flagged. It is
            // filled from allSamples only after all plates have been visited.
            var failedSamplesReason = new Dictionary<string, List<Panel>>(); // required for sample failures
            // Collects, per assay, the data points that are below the assay's MaxLOD, failed, or
            // belong to a failed sample. Internal-control and obsolete assays are skipped when it
            // is filled.
            var assayDict = new Dictionary<Assay, List<DataPoint>>();

            var detectedProteinsTable = new List<List<string>>(); // number of proteins detected
            var quantifiedProteinsTable = new List<List<string>>(); // number of proteins quantified

            var proteinsTable = new List<List<string>>();

            // These are the sample-level and the per-plate assay QC summaries, printed as sections
            // 2.1 and 2.2.
            var qcSummaryTable = new List<List<string>>();
            var assayQcSummaryTable = new List<List<string>>();

            // The average CV table has one row per panel. The two distribution tables below are
            // laid out the other way round: their first column lists the panels across, and each
            // further column is one CV interval with a cell per panel.
            var averageCvTable = new List<List<string>>();
            var intraCvDistributionTable = new List<List<string>>();
            var interCvDistributionTable = new List<List<string>>();

            // Holds a Sample ID column plus one column per sorted panel that carries an x mark
            // where the sample was flagged.
            var samplesNotPassedTable = new List<List<string>>();
            // The sample and assay reason tables both have three columns: name, plate and reason.
            // A table counts as empty while its first column holds only the header, which is what
            // the Count > 1 tests near the end check.
            var failedSamplesReasonTable = new List<List<string>>();
            var failedAssaysReasonTable = new List<List<string>>();
            // Built by the shared helper, so all three builders use the same Datapoint, Plate and
            // Reason headers.
            var failedDataPointReasonTable = CertificateOfAnalysis.CreateFailedDataPointsTable();

            // This is the report itself. Items are appended in section order, and the list is
            // returned as it stands.
            var printTask = new List<PrintItem>();

            // failed samples
            var tableRow = new List<string> { "Sample" };
            // Each Add here creates one column whose element 0 is the header. Every failed sample
            // later appends exactly one cell to each of the three columns.
            failedSamplesReasonTable.Add(tableRow);
            tableRow = new List<string> { "Plate" };
            failedSamplesReasonTable.Add(tableRow);
            tableRow = new List<string> { "Reason" };
            failedSamplesReasonTable.Add(tableRow);

            // failed assays
            tableRow = new List<string> { "Assay" };
            // Same three-column layout for assay-level failures. Both assay-related QC criteria
            // and assays whose every passed-sample point failed add rows here.
            failedAssaysReasonTable.Add(tableRow);
            tableRow = new List<string> { "Plate" };
            failedAssaysReasonTable.Add(tableRow);
            tableRow = new List<string> { "Reason" };
            failedAssaysReasonTable.Add(tableRow);

            // The headers above are built first, but a null project returns null rather than an
            // empty list, so callers must handle a null result.
            if (project == null)
            {
                return null;
            }

            // Plates marked QC-failed or errored never reach the report. Every count, table and
            // metric lookup below works only on this list.
            var usedPlates = project.Plates.Where(x => !x.QCFailed
                && !x.PlateErrored)
                .ToList();

            // A non-empty panel filter narrows the same selection to plates whose panel GUID is
            // listed. A null or empty filter keeps every panel. Example: a project with two panels
            // and one listed GUID yields only that panel's usable plates.
            if (includedPanels != null && includedPanels.Any())
            {
                usedPlates = project.Plates
                    .Where(x => includedPanels.Contains(x.Panel.GUID)
                        && !x.PlateErrored
                        && !x.QCFailed)
                    .ToList();
            }

            // Any exception in this block, including the LorlemexException below, is rethrown as a
            // plain Exception carrying only the message. Callers therefore cannot catch the
            // specific type.
            try
            {
                // Collection pass. There is one iteration per distinct panel among the used
                // plates, and it gathers counts, failures and flags before any table is built.
                foreach (var commonPanel in usedPlates.Select(x => x.Panel).Distinct())
                {
                    // Running count of Sample-type samples over this panel's plates. It is stored
                    // under the panel name after the inner loop. Example: plates with 40 and 38
                    // samples give 78.
                    int add = 0;
                    var plates = new List<Plate>();
                    Panel panel = commonPanel;
                    // Visits the panel's plates in the order they appear in project.Plates, which
                    // is also the order of the per-plate rows in section 2.2.
                    foreach (var plate in usedPlates.Where(x => x.Panel == commonPanel))
                    {
                        // Only samples of type Sample are counted and examined. Controls and other
                        // sample types are left out of every count in this pass.
                        var samples = plate.Samples.Values.Where(s => s.Type == SampleType.Sample).ToList();

                        // A plate without a normalisation method aborts the whole report. The
                        // catch at the end rewraps this message in a plain Exception.
                        if (plate.NormalisationMethod == NormalisationMethod.None)
                        {
                            throw new LorlemexException(
                                "Some runs have not been analyzed yet. Perform NPX calculation before continuing.", LorlemexExceptionType.ExportError);
                        }

                        // The first plate of each panel decides the method shown in section 1. If
                        // a panel's plates use different methods, only that first one is shown.
                        if (!normalizationMethods.ContainsKey(panel.Name))
                        {
                            normalizationMethods.Add(panel.Name, plate.NormalisationMethod.GetDisplayName());
                        }

                        // Keeps panel on the plate's own Panel object. The per-panel dictionaries
                        // are keyed on it after the inner loop.
                        panel = plate.Panel;

                        // CalculateCV is called on each used plate before the plate is stored and
                        // before any CV table is built.
                        plate.CalculateCV();
                        plates.Add(plate);

                        add = add + samples.Count();

                        // failed samples
                        foreach (var fs in samples.Where(s => s.Failed))
                        {
                            // One row per failed sample. The reason is the sample's FailedReason,
                            // and the plate name is taken from the sample's own plate.
                            failedSamplesReasonTable[0].Add(fs.Name);
                            failedSamplesReasonTable[1].Add(fs.Plate.Name);
                            failedSamplesReasonTable[2].Add(fs.FailedReason);
                        }

                        // flagged samples
                        allSamples.AddRange(samples.Where(s => s.Flagged));

                        // failed assays
                        var failedAssayDict = new Dictionary<Assay, List<DataPoint>>();

                        // This Type filter repeats the one already applied to samples, so every
                        // sample reached here is of type Sample.
                        foreach (var sample in samples.Where(s => s.Type == SampleType.Sample))
                        {
                            // A point is taken when its NPX is below the assay's MaxLOD, when it
                            // failed, or when its whole sample failed. ToList takes a snapshot of
                            // the matching points before the loop body runs.
                            foreach (var dp in sample.Datapoints.Values.Where(dp => dp.NpxValue < dp.Assay.MaxLOD || dp.Failed || sample.Failed)
                                .ToList())
                            {
                                if (dp.Assay.InternalControl || dp.Assay.Obsolete)
                                {
                                    continue;
                                }

                                // Appends to the assay's list or starts a new one. The keys are
                                // Assay objects, so two assay objects are merged only if Assay
                                // equality treats them as the same key.
                                if (assayDict.ContainsKey(dp.Assay))
                                    assayDict[dp.Assay].Add(dp);
                                else
                                {
                                    var tempList = new List<DataPoint> { dp };
                                    assayDict.Add(dp.Assay, tempList);
                                }
                            }

                            // Per-plate gathering of failed points from samples that themselves
                            // passed. Points of a failed sample are left out here, so a failed
                            // sample shows up in the sample table and not as individual points.
                            foreach (var dp in sample.Datapoints.Values.Where(
                                dp => dp.Failed && !dp.Assay.InternalControl && !dp.Assay.Obsolete && !sample.Failed)) // add IOs that failed even if the sample passed QC
                            {
                                // Get-or-create on the per-plate dictionary: the new list is
                                // stored first and then appended to through the same reference.
                                List<DataPoint>? tempDps;
                                if (failedAssayDict.ContainsKey(dp.Assay))
                                    tempDps = failedAssayDict[dp.Assay];
                                else
                                {
                                    tempDps = new List<DataPoint>();
                                    failedAssayDict.Add(dp.Assay, tempDps);
                                }
                                tempDps.Add(dp);
                            }

                            // The first occurrence of a sample name wins. Dictionary.Add would
                            // throw on a duplicate key, so the check comes first.
                            if (!passedSamples.ContainsKey(sample.Name))
                            {
                                passedSamples.Add(sample.Name, sample);
                            }
                        }

                        // assay related qc criteria
                        foreach (var criteria in plate.QCCriterias
                            .Where(qc => qc.AssayRelated))
                        {
                            // Criterion names that contain a number, a dot and a space lose that
                            // prefix: "3. Calibrator" becomes "Calibrator". The pattern is not
                            // anchored, so the first such run anywhere in the name is used. Names
                            // without it are shown whole.
                            Regex nameReg = new Regex(@"\d+\. (?<name>.*)", RegexOptions.IgnoreCase);
                            Match match = nameReg.Match(criteria.Name);

                            // Each assay-related QC criterion of the plate becomes one
                            // failed-assays row, next to the plate name and the criterion's
                            // description.
                            failedAssaysReasonTable[0].Add(match.Success && match.Groups["name"] != null
                                ? match.Groups["name"].Value
                                : criteria.Name);
                            failedAssaysReasonTable[1].Add(plate.Name);
                            failedAssaysReasonTable[2].Add(criteria.CriteriaDescription);
                        }

                        // For each assay with failed points on this plate, decides between one
                        // assay-level row and one row per failed data point.
                        foreach (var assay in failedAssayDict.Keys)
                        {
                            var datapoints = failedAssayDict[assay];
                            // All-failed test: the assay's failed points, counted from passed
                            // samples only, must equal the number of passed samples. Example: 8
                            // samples with 1 failed gives 7; 7 failed points make one assay row,
                            // while 3 make three data-point rows.
                            if (datapoints.Count == samples.Count(s => !s.Failed) && samples.Count > 0 /* check if all points failed, but not if sample count is 0 */)
                            {
                                // The first point's reason stands for the whole assay on this
                                // plate.
                                var reason = datapoints[0].FailedReason;
                                if (!assay.Obsolete)
                                {
                                    failedAssaysReasonTable[0].Add(assay.ShortName);
                                    failedAssaysReasonTable[1].Add(plate.Name);
                                    failedAssaysReasonTable[2].Add(reason);
                                }
                            }
                            else
                            {
                                // Partial failure: each failed point becomes a "sample / assay"
                                // row with its own reason.
                                foreach (var dp in datapoints)
                                {
                                    // Finds the owning sample by looking for this exact point
                                    // object among each sample's data point values.
                                    var fsample = samples.FirstOrDefault(s => s.Datapoints.Values.Contains(dp));
                                    failedDataPointReasonTable[0].Add(fsample.Name + " / " + assay.ShortName);
                                    failedDataPointReasonTable[1].Add(plate.Name);
                                    failedDataPointReasonTable[2].Add(dp.FailedReason);
                                }
                            }
                        }
                    }

                    // Add throws if a second panel has the same name. That surfaces through the
                    // catch as the generic report error.
                    totalNumberOfSamples.Add(panel.Name, add);
                    // Plate count per panel name. This is indexer assignment, so a repeated name
                    // overwrites the earlier count.
                    nrOfPlates[panel.Name] = usedPlates.Count(x => x.Panel == panel);

                    // Stores the panel's plates in visiting order. Later code reads element 0 of
                    // this list as the panel's representative plate for metric lookups.
                    allPanels.Add(panel, plates);
                }

                // QUANTIFIED PROTEINS TABLE CONVERSION
                tableRow = new List<string> { "\n\nLorlemex panel" };
                quantifiedProteinsTable.Add(tableRow);
                tableRow = new List<string> { "No. of quantified\nproteins / Tot no. of\nproteins" };
                quantifiedProteinsTable.Add(tableRow);
                tableRow = new List<string> { "Quantified\nproteins\n(%)" };
                quantifiedProteinsTable.Add(tableRow);

                // DETECTED PROTEINS TABLE CONVERSION
                tableRow = new List<string> { "\n\nLorlemex panel" };
                detectedProteinsTable.Add(tableRow);
                tableRow = new List<string> { "No. of detected\nproteins / Tot no. of\nproteins" };
                detectedProteinsTable.Add(tableRow);
                tableRow = new List<string> { "Detected proteins\n(%)" };
                detectedProteinsTable.Add(tableRow);
                // Flex and FlexFootprint projects get no expected-detectability column. The same
                // test guards the cell appends and the footnote, so the header and the cells stay
                // aligned.
                if (project.PanelType != PanelType.Flex && project.PanelType != PanelType.FlexFootprint)
                {
                    tableRow = new List<string> { "Expected\ndetectability in EDTA\nplasma* (%)" };
                    detectedProteinsTable.Add(tableRow);
                }

                tableRow = new List<string> { "Panel" };
                proteinsTable.Add(tableRow);
                tableRow = new List<string> { "Number of proteins (%)" };
                proteinsTable.Add(tableRow);
                // Alphabetical panel order used for every per-panel table, so columns and rows
                // line up across sections.
                var sortedPanels = allPanels.Keys.OrderBy(p => p.Name).ToList();
                foreach (var panel in sortedPanels)
                {
                    // The non-internal-control assays of the panel. Their count is the denominator
                    // shown when the panel has no samples.
                    var permittedAssays = panel.Assays.Where(assay => !assay.InternalControl).ToList();
                    var sum = 0.0;
                    var length = permittedAssays.Count;
                    var detectedSum = 0.0;
                    // sum is the number of Sample-type samples over the panel's plates. When it is
                    // zero, the cells switch to a "0 / length" fallback.
                    foreach (var plate in allPanels[panel])
                        sum = sum + plate.Samples.Values.Count(s => s.Type == SampleType.Sample);

                    // Metrics for the panel come from the NPX display type, picked by matching the
                    // display name of the first plate's normalisation method. First throws when
                    // nothing matches, which ends in the generic report error.
                    var panelRunMetrics = project.RunMetrics[panel][DisplayType.NPXValue].First(rm => rm.NormalizationMethod == EnumExtensions.GetDisplayName(allPanels[panel][0].NormalisationMethod));
                    // Example: 69 detected out of 92 gives 75. A TotalAssays of zero yields NaN or
                    // infinity here, but that value reaches the table only when sum is non-zero.
                    var ratioOfDetectedProteins = (double)panelRunMetrics.ProteinsDetected.AssayCount / (double)panelRunMetrics.ProteinsDetected.TotalAssays * 100;

                    // The panel label is the name with a fixed name prefix and its trailing space
                    // removed. The same label is used in every per-panel table.
                    detectedProteinsTable[0].Add(panel.Name.Replace("Lorlemex ", ""));
                    // With samples, the cell shows AssayCount / TotalAssays from the metrics.
                    // Without samples, it shows 0 over the local assay count, for example "0 /
                    // 92".
                    detectedProteinsTable[1].Add(sum != 0 ? $"{panelRunMetrics.ProteinsDetected.AssayCount} / {panelRunMetrics.ProteinsDetected.TotalAssays}" : $"{0} / {length}");
                    // The "0" format rounds to a whole number, so 74.6 prints as 75.
                    detectedProteinsTable[2].Add(sum != 0 ? $"{ratioOfDetectedProteins:0}" : $"{0.0:0}");

                    if (project.PanelType != PanelType.Flex && project.PanelType != PanelType.FlexFootprint)
                    {
                        // The expected-detectability text comes directly from the panel.
                        detectedProteinsTable[3].Add(panel.Detection);
                    }

                    // Same lookup as above, but under the Quantified display type, which supplies
                    // the within-LOQ counts.
                    var panelRunMetricsQuantified = project.RunMetrics[panel][DisplayType.Quantified].First(rm => rm.NormalizationMethod == EnumExtensions.GetDisplayName(allPanels[panel][0].NormalisationMethod));

                    quantifiedProteinsTable[0].Add(panel.Name.Replace("Lorlemex ", ""));
                    quantifiedProteinsTable[1].Add(
                        sum != 0
                            ? $"{panelRunMetricsQuantified.ProteinsWithinLOQ.AssayCount} / {panelRunMetricsQuantified.ProteinsWithinLOQ.TotalAssays}"
                            : $"{0} / {length}");
                    // Example: 40 of 92 within LOQ gives 43.47…, which prints as 43.
                    var ratioOfQuantifiedProteins = (double)panelRunMetricsQuantified.ProteinsWithinLOQ.AssayCount / (double)panelRunMetricsQuantified.ProteinsWithinLOQ.TotalAssays * 100;
                    quantifiedProteinsTable[2].Add(
                        sum != 0
                            ? $"{ratioOfQuantifiedProteins:0}"
                            : $"{0.0:0}");

                    proteinsTable[0].Add(panel.Name.Replace("Lorlemex ", ""));
                    proteinsTable[1].Add($"{detectedSum / (sum * length):0%}");
                }

                // AVERAGE CV TABLE CONVERSION
                tableRow = new List<string> { "\nLorlemex panel" };
                averageCvTable.Add(tableRow);
                tableRow = new List<string> { "Intra-Assay %CV\nReference intra CV <15%" };
                averageCvTable.Add(tableRow);
                tableRow = new List<string> { "Inter-Assay %CV\nReference inter CV <25%" };
                averageCvTable.Add(tableRow);

                // Count the panels whose intra or inter average is NaN. When both counters reach
                // the panel count, all three CV sections print "Not applicable.".
                var intraNAs = 0;
                var interNAs = 0;
                // One list of counts per panel, taken from the project. They are added in
                // sortedPanels order so that they line up with the panel header column built
                // later.
                var intraDistributions = new List<List<int>>();
                var interDistributions = new List<List<int>>();
                foreach (var panel in sortedPanels)
                {
                    var panelPlates = allPanels[panel];
                    intraDistributions.Add(project.IntraCVDistribution(panel));
                    interDistributions.Add(project.InterCVDistribution(panel));

                    // The last matching Quantified metric supplies both averages. plateInter holds
                    // InterCV, while assayInter holds IntraCV and feeds the intra column.
                    var plateInter = project.RunMetrics[panel][DisplayType.Quantified].Last(rm => rm.NormalizationMethod == EnumExtensions.GetDisplayName(panelPlates[0].NormalisationMethod)).InterCV;
                    var assayInter = project.RunMetrics[panel][DisplayType.Quantified].Last(rm => rm.NormalizationMethod == EnumExtensions.GetDisplayName(panelPlates[0].NormalisationMethod)).IntraCV;

                    averageCvTable[0].Add(panel.Name.Replace("Lorlemex ", ""));

                    // NaN means no CV could be computed. It prints as N/A and counts toward the
                    // intra N/A total.
                    if (double.IsNaN(assayInter))
                    {
                        averageCvTable[1].Add("N/A");
                        intraNAs++;
                    }
                    else
                    {
                        // Rounded to a whole number, so 7.4 prints as 7.
                        averageCvTable[1].Add($"{assayInter:0}");
                    }

                    if (double.IsNaN(plateInter))
                    {
                        averageCvTable[2].Add("N/A");
                        interNAs++;
                    }
                    else
                    {
                        averageCvTable[2].Add($"{plateInter:0}");
                    }
                }

                // First column of the distribution table: the header, then one panel name per
                // position. allPanels.Count equals the length of sortedPanels.
                tableRow = new List<string> { "Lorlemex panel" };
                for (int i = 0; i < allPanels.Count; i++)
                {
                    tableRow.Add(sortedPanels.ElementAt(i).Name.Replace("Lorlemex ", ""));
                }
                intraCvDistributionTable.Add(tableRow);
                // Columns 1 to 4 hold counts for the four CV ranges, and column 5 holds the assays
                // whose CV could not be computed.
                tableRow = new List<string> { "<5%" };
                intraCvDistributionTable.Add(tableRow);
                tableRow = new List<string> { "≥5 - <10%" };
                intraCvDistributionTable.Add(tableRow);
                tableRow = new List<string> { "≥10 - <15%" };
                intraCvDistributionTable.Add(tableRow);
                tableRow = new List<string> { "≥15%" };
                intraCvDistributionTable.Add(tableRow);
                tableRow = new List<string> { "N/A*" };
                intraCvDistributionTable.Add(tableRow);
                var overallIntra_NAcount = 0;
                // Cell i of each interval column belongs to panel i. An empty list fills that
                // panel's cells with N/A. Example: [50, 20, 10, 5, 7] puts 50 under <5% and 7
                // under N/A*.
                foreach (var panelList in intraDistributions)
                {
                    // A non-empty list must hold at least five counts, because entries 0 to 4 are
                    // read.
                    if (panelList.Any())
                    {
                        intraCvDistributionTable[1].Add(panelList[0].ToString());
                        intraCvDistributionTable[2].Add(panelList[1].ToString());
                        intraCvDistributionTable[3].Add(panelList[2].ToString());
                        intraCvDistributionTable[4].Add(panelList[3].ToString());
                        intraCvDistributionTable[5].Add(panelList[4].ToString());
                    }
                    else
                    {
                        intraCvDistributionTable[1].Add("N/A");
                        intraCvDistributionTable[2].Add("N/A");
                        intraCvDistributionTable[3].Add("N/A");
                        intraCvDistributionTable[4].Add("N/A");
                        intraCvDistributionTable[5].Add("N/A");
                    }
                    overallIntra_NAcount++;
                }

                // Inter distribution header column, built the same way with the panel names in
                // sorted order.
                tableRow = new List<string> { "Lorlemex panel" };
                for (int i = 0; i < allPanels.Count; i++)
                {
                    tableRow.Add(sortedPanels.ElementAt(i).Name.Replace("Lorlemex ", ""));
                }
                interCvDistributionTable.Add(tableRow);
                tableRow = new List<string> { "<10%" };
                interCvDistributionTable.Add(tableRow);
                tableRow = new List<string> { "≥10 - <20%" };
                interCvDistributionTable.Add(tableRow);
                tableRow = new List<string> { "≥20 - <30%" };
                interCvDistributionTable.Add(tableRow);
                tableRow = new List<string> { "≥30%" };
                interCvDistributionTable.Add(tableRow);
                tableRow = new List<string> { "N/A*" };
                interCvDistributionTable.Add(tableRow);
                var overallInter_NAcount = 0;
                // Same filling as the intra loop, written with an index: entry i goes into column
                // i + 1.
                foreach (var panelList in interDistributions)
                {
                    if (panelList.Any())
                    {
                        for (var i = 0; i < 5; i++)
                        {
                            interCvDistributionTable[i + 1].Add(panelList[i].ToString());
                        }
                    }
                    else
                    {
                        interCvDistributionTable[1].Add("N/A");
                        interCvDistributionTable[2].Add("N/A");
                        interCvDistributionTable[3].Add("N/A");
                        interCvDistributionTable[4].Add("N/A");
                        interCvDistributionTable[5].Add("N/A");
                    }
                    overallInter_NAcount++;
                }

                // QC SUMMARY CONVERSION
                tableRow = new List<string> { "\nLorlemex panel" };
                qcSummaryTable.Add(tableRow);
                tableRow = new List<string> { "No. of samples that passed\nQC / Tot no. of samples" };
                qcSummaryTable.Add(tableRow);
                tableRow = new List<string> { "Passed samples\n(%)" };
                qcSummaryTable.Add(tableRow);
                foreach (var panel in sortedPanels)
                {
                    // numberOfPassed starts as the total sample count. The passed figure is worked
                    // out when printing by subtracting the flagged and failed counts.
                    var numberOfPassed = 0;
                    var nrOfFlagged = 0;
                    var flaggedSamples = new List<Sample>();
                    qcSummaryTable[0].Add(panel.Name.Replace("Lorlemex ", ""));
                    foreach (var plate in allPanels[panel])
                    {
                        // Flagged samples come from each plate's FlaggedSamples list, restricted
                        // to type Sample. Failed samples are counted separately from Samples on
                        // the next lines.
                        var flaggedSamplesInPlate = plate.FlaggedSamples.Where(s => s.Type == SampleType.Sample).ToList();
                        flaggedSamples.AddRange(flaggedSamplesInPlate);
                        numberOfPassed = numberOfPassed + plate.Samples.Values.Count(s => s.Type == SampleType.Sample);
                        nrOfFlagged = nrOfFlagged + plate.Samples.Values.Count(s => s.Type == SampleType.Sample && s.Failed);
                    }

                    // Example: 90 samples, 4 flagged and 2 failed gives "84 / 90". When IgnoreQc
                    // is set, both cells show N/A.
                    qcSummaryTable[1].Add(!project.IgnoreQc ? $"{numberOfPassed - flaggedSamples.Count - nrOfFlagged} / {numberOfPassed}" : "N/A");
                    // The same example gives 93.33…, which prints as 93. A panel with zero samples
                    // divides 0 by 0, which yields NaN.
                    qcSummaryTable[2].Add(!project.IgnoreQc ? $"{((double)(numberOfPassed - flaggedSamples.Count - nrOfFlagged)) / ((double)numberOfPassed) * 100:0}" : "N/A");
                }

                // ASSAY QC SUMMARY CONVERSION
                tableRow = new List<string> { "\nLorlemex panel" };
                assayQcSummaryTable.Add(tableRow);
                tableRow = new List<string> { "\nPlate" };
                assayQcSummaryTable.Add(tableRow);
                tableRow = new List<string> { "No. of assays that passed\nQC / Tot no. of assays" };
                assayQcSummaryTable.Add(tableRow);
                tableRow = new List<string> { "Passed assays\n(%)" };
                assayQcSummaryTable.Add(tableRow);
                foreach (var panel in sortedPanels)
                {
                    foreach (var plate in allPanels[panel])
                    {
                        // Internal-control and obsolete assays are left out of the assay count.
                        var assays = plate.Panel.Assays.Where(assay => !assay.InternalControl && !assay.Obsolete).ToList();
                        var nrOfFailedAssays = 0;
                        // This is a deferred query, so it is enumerated again for every assay and
                        // for the count.
                        var samples = plate.Samples.Values.Where(s => s.Type == SampleType.Sample);
                        foreach (var assay in assays)
                        {
                            // An assay counts as failed on the plate when at least as many of its
                            // sample points are assay-failed or assay-flagged as there are
                            // samples. With zero samples, 0 >= 0 holds and every assay counts as
                            // failed. Example: 12 assays with 1 failed gives "11 / 12" and 92.
                            if (samples.Select(s => s.DataPointForAssay(assay)).Count(dp => dp.AssayFailed || dp.AssayFlagged) >= samples.Count())
                            {
                                nrOfFailedAssays++;
                            }
                        }

                        assayQcSummaryTable[0].Add(plate.Panel.Name.Replace("Lorlemex ", ""));
                        assayQcSummaryTable[1].Add(plate.Name);
                        assayQcSummaryTable[2].Add(
                            !project.IgnoreQc ?
                            $"{assays.Count - nrOfFailedAssays} / {assays.Count}" : "N/A");

                        assayQcSummaryTable[3].Add(
                            !project.IgnoreQc ?
                            $"{((double)(assays.Count - nrOfFailedAssays)) / ((double)(assays.Count)) * 100:0}" : "N/A");
                    }
                }

                // Groups flagged samples by name, so a name flagged on plates of two panels maps
                // to both panels. If a name is flagged twice in one panel, that panel is listed
                // twice, which only matters to the Contains test below.
                foreach (var sample in allSamples)
                {
                    if (failedSamplesReason.ContainsKey(sample.Name))
                    {
                        failedSamplesReason[sample.Name].Add(sample.Panel);
                    }
                    else
                    {
                        var panelList = new List<Panel> { sample.Panel };
                        failedSamplesReason.Add(sample.Name, panelList);
                    }
                }

                // Section 4 table: a Sample ID column plus one column per sorted panel, so column
                // index 1 matches sortedPanels[0].
                var tableRowHeader = new List<string> { "Sample ID" };
                samplesNotPassedTable.Add(tableRowHeader);
                foreach (var panel in sortedPanels)
                {
                    var panelRow = new List<string> { panel.Name.Replace("Lorlemex ", "") };
                    samplesNotPassedTable.Add(panelRow);
                }

                // One row per flagged sample name, in dictionary insertion order. Each panel
                // column gets " x" where the sample was flagged in that panel and an empty cell
                // otherwise.
                foreach (var kvp in failedSamplesReason)
                {
                    samplesNotPassedTable[0].Add(kvp.Key);
                    var index = 1;

                    foreach (var panel in sortedPanels)
                    {
                        samplesNotPassedTable[index].Add(kvp.Value.Contains(panel) ? " x" : "");
                        index++;
                    }
                }

                // With no flagged samples the table would hold headers only. Instead, one "-" row
                // with empty panel cells is added.
                if (samplesNotPassedTable[0].Count < 2)
                {
                    samplesNotPassedTable[0].Add("-");
                    var index = 1;

                    foreach (var panel in sortedPanels)
                    {
                        samplesNotPassedTable[index].Add("");
                        index++;
                    }
                }

                // The cover page is the first item of the report and carries the project contact
                // fields as a dictionary.
                var projectDict = CreateProjectInformationDictionary(project);
                printTask.Add(new PrintItem(type: PrintItems.CoverPage, content: projectDict));

                // The section 1 table is added here with header cells only. Its panel cells are
                // appended further down, after the optional sample-type and comment items.
                var infoContent = new List<List<string>>();
                var tableRow1 = new List<string> { "Lorlemex panel" };
                infoContent.Add(tableRow1);
                var tableRow2 = new List<string> { "No. of Samples" };
                infoContent.Add(tableRow2);
                var tableRow3 = new List<string> { "No. of Plates" };
                infoContent.Add(tableRow3);
                var tableRow4 = new List<string> { "Normalization Method" };
                infoContent.Add(tableRow4);
                printTask.Add(new PrintItem("1. " + projectType + " information", PrintItems.Table, infoContent));

                // When project.SampleType is set, it becomes section 1.1 and the comments become
                // 1.2. Otherwise the comments take number 1.1.
                var comments = project.SampleType;
                var section = "1.2";
                if (!string.IsNullOrEmpty(comments))
                {
                    printTask.Add(new PrintItem("1.1 Sample type", PrintItems.Line, comments));
                }
                else
                {
                    section = "1.1";
                }

                // A null or empty ReportComment means no comments item is added.
                if (project.ReportComment?.Length > 0)
                {
                    var projectReportComments = project.ReportComment;

                    printTask.Add(new PrintItem(section + " Project specific comments", PrintItems.Line, projectReportComments));
                }

                // Fills the section 1 columns in sortedPanels order. All three dictionaries were
                // keyed by panel name in the collection pass, so each lookup finds its entry.
                foreach (var panel in sortedPanels)
                {
                    infoContent[0].Add(panel.Name.Replace("Lorlemex ", ""));
                    infoContent[1].Add(totalNumberOfSamples[panel.Name].ToString());
                    infoContent[2].Add(nrOfPlates[panel.Name].ToString());
                    infoContent[3].Add(normalizationMethods[panel.Name]);
                }

                // A non-empty project name gives "<name> Analysis Report". A null or empty name
                // uses the application name instead, with a leading space in front of it.
                printTask.Add(!string.IsNullOrEmpty(project.Name)
                                  ? new PrintItem(type: PrintItems.Title, content: project.Name + " Analysis Report")
                                  : new PrintItem(
                                      type: PrintItems.Title,
                                      content: project.Name + " " + applicationName + " Analysis Report"));

                // Reads the user name from project.User. A null User would throw here and be
                // rewrapped by the catch.
                printTask.Add(new PrintItem(type: PrintItems.UserInfo, content: project.User.UserName));

                // Section 2 opens with fixed text describing the internal and external controls.
                // The numbered criteria follow as KeyValue items.
                var qualityControlParagraph =
                    "Three internal controls are added to each sample, the Incubation control, the Extension control and the Detection control. The Extension control is used for the data normalization of each sample but is not used as a quality control measure. The Incubation control and the Detection control are used to monitor the quality of assay performance, as well as the performance of individual samples. Three external controls are included in the kit and analyzed on each sample plate, Negative Control, Sample Control and Calibrator. Negative controls are analyzed in duplicates and Sample control and Calibrator are analyzed in triplicates on each plate. The Calibrator is used for data normalization and both Calibrator and Sample Control are used to monitor the quality of assay performance.";

                printTask.Add(new PrintItem(type: PrintItems.Line, content: qualityControlParagraph, header: "2. Quality control"));

                // KeyValue items pair a label with its text. Labels restart at "1." for each list,
                // and the embedded \n sequences force line breaks in the text.
                var qcList = new List<KeyValuePair<string, string>>
                                 {
                                     new KeyValuePair<string, string>(
                                         "1.",
                                         "Each run (individual sample plate) is evaluated on the standard deviation of the NPX* values for\nIncubation- and Detection controls. This should be below 0.2 in samples and 0.5 in external controls."),
                                     new KeyValuePair<string, string>(
                                         "2.",
                                         "The quality of each sample is assessed by evaluating the deviation of the Incubation- and Detection\ncontrols from the plate median for each of those two controls. Samples that deviate less than 0.3 NPX*\nfrom the plate median pass the quality control, samples that deviate more than 0.3 NPX get a QC Warning.\nData from samples that do not pass QC should be treated with caution.")
                                 };

                printTask.Add(new PrintItem(type: PrintItems.Line, content: "Quality control of run and samples:"));
                printTask.Add(new PrintItem(type: PrintItems.KeyValue, content: qcList));

                printTask.Add(new PrintItem(type: PrintItems.Line, content: "Data from samples and datapoints that failed in the analysis are reported as \"No data\"."));
                printTask.Add(new PrintItem(type: PrintItems.SmallLine, content: "*NPX is Lorlemex's relative protein quantification unit on log2 scale."));

                printTask.Add(new PrintItem(type: PrintItems.Line, content: "Quality control of assays:"));

                // Assay criteria 1 to 4 share one list. Criterion 5 follows in its own list
                // because a different outcome sentence applies to it.
                qcList = new List<KeyValuePair<string, string>>
                             {
                                 new KeyValuePair<string, string>(
                                     "1.",
                                     "The accuracy of the calculated mean concentration for the Sample Control for each assay is evaluated\nand must fall within +/- 30% of the known concentration."),
                                 new KeyValuePair<string, string>(
                                     "2.",
                                     "The precision of the calculated concentration for the Sample Control is evaluated and must have an\nIntra-CV <30%."),
                                 new KeyValuePair<string, string>(
                                     "3.",
                                     "A minimum of 2 Sample Control data points must be valid for each assay. I.e. maximum one of the\nSample Control replicates can fall outside of limits of quantification (LOQ) (see section 3.3 for specification\nof LOQ), be manually failed or failed by the instrument."),
                                 new KeyValuePair<string, string>(
                                     "4.",
                                     "The precision of the calculated concentration for the Calibrator is evaluated and should have an\nIntra-CV <30%.")
                             };

                printTask.Add(new PrintItem(type: PrintItems.KeyValue, content: qcList));
                printTask.Add(new PrintItem(type: PrintItems.Line, content: "If any of the four criteria above is not fulfilled, the assay will be reported as Assay warning: Warning. Data from assays that do not pass QC should be treated with caution."));

                qcList = new List<KeyValuePair<string, string>> {
                    new KeyValuePair<string, string>(
                        "5.",
                        "A minimum of 2 Calibrator data points must be valid for each assay. I.e. maximum one of the Calibrator\nreplicates can fall outside of limits of quantification (LOQ) (see section 3.3 for specification of LOQ), be\nmanually failed or failed by the instrument.")
                };

                printTask.Add(new PrintItem(type: PrintItems.KeyValue, content: qcList));
                printTask.Add(new PrintItem(type: PrintItems.Line, content: "Data from assays where the Calibrators do not pass QC according to criteria 5 above is reported as \"No data\" in the output file and the assay is reported as Assay warning: Fail."));

                // The summary tables are appended after the criteria text. Their contents were
                // fully built before any print item was added.
                printTask.Add(new PrintItem(header: "2.1 Summary of Quality Control of samples", type: PrintItems.Table, content: qcSummaryTable));
                printTask.Add(new PrintItem(header: "2.2 Summary of Quality Control of assays", type: PrintItems.Table, content: assayQcSummaryTable));

                var intracvParagraph =
                        "The Intra- and Inter-CVs reported below are based on the Sample controls that are analyzed on each plate in triplicate. Calculations are made using the calculated concentration values within limits of quantification in pg/mL. Average %CV for all assays on a panel is presented in section 2.3.1. The number of assays with CVs within defined intervals are presented in sections 2.3.2 and 2.3.3.";

                printTask.Add(new PrintItem(header: "2.3 Intra- and Inter-Assay Coefficient of Variance (%CV)", type: PrintItems.Line, content: intracvParagraph));

                // All three CV sections use this same test. Only when every panel has NaN for both
                // averages is the text "Not applicable." printed; otherwise the tables appear,
                // with N/A cells where no value exists.
                if (interNAs == allPanels.Count && intraNAs == allPanels.Count)
                {
                    printTask.Add(new PrintItem(header: "2.3.1 Average %CV", type: PrintItems.Line, content: "Not applicable."));
                }
                else
                {
                    printTask.Add(new PrintItem(header: "2.3.1 Average %CV", type: PrintItems.Table, content: averageCvTable));
                }

                if (interNAs == allPanels.Count && intraNAs == allPanels.Count)
                {
                    printTask.Add(new PrintItem(header: "2.3.2 Intra-Assay %CV Distribution", type: PrintItems.Line, content: "Not applicable."));
                }
                else
                {
                    printTask.Add(new PrintItem(header: "2.3.2 Intra-Assay %CV Distribution", type: PrintItems.Table, content: intraCvDistributionTable));
                }
                // Footnote for the N/A* column. It is added whether the table or the "Not
                // applicable." line was printed.
                printTask.Add(new PrintItem(type: PrintItems.SmallLine, content: "* Assays where CV is not possible to calculate"));

                if (interNAs == allPanels.Count && intraNAs == allPanels.Count)
                {
                    printTask.Add(new PrintItem(header: "2.3.3 Inter-Assay %CV Distribution", type: PrintItems.Line, content: "Not applicable."));
                }
                else
                {
                    printTask.Add(new PrintItem(header: "2.3.3 Inter-Assay %CV Distribution", type: PrintItems.Table, content: interCvDistributionTable));
                }

                printTask.Add(new PrintItem(type: PrintItems.SmallLine, content: "* Assays where CV is not possible to calculate"));

                // A NoPageBreak item that carries only the section 3 heading.
                printTask.Add(new PrintItem(header: "3. Protein quantification and detection results", type: PrintItems.NoPageBreak));

                printTask.Add(new PrintItem(header: "3.1 Number of proteins detected within LOQ in >50% of the samples", type: PrintItems.Table, content: quantifiedProteinsTable));
                printTask.Add(new PrintItem(header: "3.2 Number of proteins detected above LOD in >75% of the samples", type: PrintItems.Table, content: detectedProteinsTable));

                // Footnote for the asterisked expected-detectability column, so it is left out for
                // Flex projects, which have no such column.
                if (project.PanelType != PanelType.Flex && project.PanelType != PanelType.FlexFootprint)
                {
                    printTask.Add(new PrintItem(type: PrintItems.SmallLine, content: "*The expected detectability is based on EDTA plasma from healthy donors. These values are intended as guidelines only and protein levels may vary depending on different pathological conditions, sample matrices, or sample preparation methods."));
                }

                var dataOutput = "Data is reported in standard units (pg/mL) as default and as NPX values upon request. A four-parameter logistic (4PL) curve is generated for the standard curve during the product development. The 4PL-curve is used to calculate the concentration corresponding to the measured NPX values in analyzed samples in each run. Within limits of quantification (LOQ) the 4PL fitting describes the standard curve well with high precision and accuracy and the concentration can be correctly estimated. Outside LOQ the precision and accuracy of the 4PL fitting decreases. The lower and upper limits of quantification (LLOQ and ULOQ) for each assay are defined during the development of the panel. Limit of detection (LOD) for each plate is defined as three fixed standard deviations above average for the negative controls and is indicated as \"Plate LOD\" in the default results file. ";

                // Target48 projects get one closing reference sentence, and all other panel types
                // get another.
                if (project.PanelType == PanelType.Target48)
                {
                    dataOutput += "For more detailed information see panel specific Validation data and the Lorlemex NPX Signature Manual available at the Lorlemex website (www.vendor.example).";
                }
                else
                {
                    dataOutput +=
                        "For more detailed information see the Panel Certificate of Analysis, Flex Validation data and the Lorlemex NPX Signature Manual available at the Lorlemex website (www.vendor.example).";
                }

                printTask.Add(new PrintItem(header: "3.3 Data output", type: PrintItems.Line, content: dataOutput));
                printTask.Add(new PrintItem(type: PrintItems.Line, content: "The data values are reported in standard concentration units (pg/mL). The data is reported as default in a separate file as follows:"));

                var dataList = new List<KeyValuePair<string, string>>
                                   {
                                       new KeyValuePair<string, string>(
                                           "•",
                                           "Data between LQL* and ULOQ is reported as pg/mL value."),
                                       new KeyValuePair<string, string>(
                                           "•",
                                           "Data >ULOQ is indicated as >ULOQ. Values above ULOQ are not reported in pg/mL due\nto high risk of misinterpreting hooking data."),
                                        new KeyValuePair<string, string>(
                                           "•",
                                           "Data below LQL* is presented in pg/mL value. Values below LQL should be treated with caution\ndue to decreased precision and accuracy in the lower range and should not be used for individual\ncomparison to reference values."),
                                       new KeyValuePair<string, string>(
                                           "•",
                                           "Data below lowest fitting parameter in the 4PL curve fit model cannot be calculated and is indicated as NaN."),
                                       new KeyValuePair<string, string>(
                                           "•",
                                           "Samples and assays that do not pass QC are indicated with QC warning in the data file\nand should be treated with caution."),
                                       new KeyValuePair<string, string>(
                                           "•",
                                           "Failed data points (either because of assay failure, sample failure or chip failure) are indicated as No data."),
                                       new KeyValuePair<string, string>(
                                           "•",
                                           "For each plate and assay, values for LQL, LOD, LLOQ and ULOQ as well as \"Assay warning\" (with results\nfor assay QC) are presented in the data export.")
                                   };

                printTask.Add(new PrintItem(type: PrintItems.KeyValue, content: dataList));
                printTask.Add(new PrintItem(type: PrintItems.SmallLine, content: "* Lowest Quantifiable Level (LQL) is defined as the value used as lower limit, LLOQ (default) or plate LOD (when plate LOD > LLOQ)"));
                printTask.Add(new PrintItem(type: PrintItems.Line, content: "Upon request, export of additional data will be presented in a separate file as follows:"));

                dataList = new List<KeyValuePair<string, string>>
                               {
                                   new KeyValuePair<string, string>("•", "NPX values"),
                                   new KeyValuePair<string, string>(
                                       "•",
                                       "Data for samples and assays that did not pass QC are indicated with QC Warning. Data from samples and\nassays that do not pass QC should be treated with caution."),
                                   new KeyValuePair<string, string>("•", "Plate LOD value for each assay is presented in the file."),
                                   new KeyValuePair<string, string>("•", "Missing data frequency is presented for each assay.")
                               };

                printTask.Add(new PrintItem(type: PrintItems.KeyValue, content: dataList));
                printTask.Add(new PrintItem(type: PrintItems.Space));

                // Section 4 is always printed. The "-" placeholder row stands in when nothing was
                // flagged.
                printTask.Add(new PrintItem(header: "4. Samples that did not pass QC", type: PrintItems.Table, content: samplesNotPassedTable));

                // Section 5 appears when any of the three reason tables holds more than its header
                // cell, and each table is added only if it has rows. Otherwise a single "-" line
                // follows section 4.
                if (failedSamplesReasonTable[0].Count > 1
                    || failedAssaysReasonTable[0].Count > 1
                    || failedDataPointReasonTable[0].Count > 1)
                {
                    printTask.Add(
                        new PrintItem(
                            header: "5. Observed deviations",
                            type: PrintItems.Line,
                            content: "Data for failed samples/assays is set to \"No data\" in the results output file. Assays which did not pass QC are\nindicated with Assay warning in the results output file."));

                    if (failedSamplesReasonTable[0].Count > 1)
                    {
                        printTask.Add(new PrintItem(type: PrintItems.Table, content: failedSamplesReasonTable));
                    }

                    if (failedAssaysReasonTable[0].Count > 1)
                    {
                        printTask.Add(new PrintItem(type: PrintItems.Table, content: failedAssaysReasonTable));
                    }

                    if (failedDataPointReasonTable[0].Count > 1)
                    {
                        printTask.Add(new PrintItem(type: PrintItems.Table, content: failedDataPointReasonTable));
                    }
                }
                else
                {
                    printTask.Add(new PrintItem(type: PrintItems.Line, content: "-"));
                }
            }
            catch (Exception ex)
            {
                // Only the message text survives. The original exception's type, stack trace and
                // inner exception are not carried over.
                throw new Exception("Could not print report: \n" + ex.Message);
            }

            // Reached only when every step succeeded. The list starts with the cover page.
            return printTask;
        }

        /// <summary>
        /// Creates a collection of objects representing the contents of the certificate of analysis.
        /// This method is suitable for the EGNDataParser.
        /// </summary>
        /// <param name="project"></param>
        /// <param name="includedPanels"></param>
        /// <param name="projectType"></param>
        /// <param name="applicationName"></param>
        /// <returns></returns>
        public static List<PrintItem> CreateCertificateOfAnalysis(
            this Project project,
            IEnumerable<Guid>? includedPanels = null,
            string projectType = "Project",
            string applicationName = "Lorlemex NPX Manager")
        {
            // Set during the collection pass when any used panel carries one of the listed assays
            // marked obsolete. Each flag adds a sentence to the project comments.
            bool failedBDNF = false;
            bool failedNRCAM = false;
            bool failedncdskx = false;
            // Set when any assay of a used panel has NoIntensityNormalization. It adds its own
            // note after the other comments.
            bool warnedtdgf1 = false;

            // Same bookkeeping as the first builder. This builder has no quantified-proteins or
            // assay-QC tables, and its CV averages come from a different display type.
            var allPanels = new Dictionary<Panel, List<Plate>>();
            var passedSamples = new Dictionary<string, Sample>();
            var allSamples = new List<Sample>();
            var totalNumberOfSamples = new Dictionary<string, int>();
            var nrOfPlates = new Dictionary<string, int>();
            var normalizationMethods = new Dictionary<string, string>();

            var failedSamplesReason = new Dictionary<string, List<Panel>>(); // required for sample failures
            var assayDict = new Dictionary<Assay, List<DataPoint>>();

            var detectedProteinsTable = new List<List<string>>(); // number of proteins detected

            var proteinsTable = new List<List<string>>();

            var qcSummaryTable = new List<List<string>>();

            var averageCvTable = new List<List<string>>();
            var intraCvDistributionTable = new List<List<string>>();
            var interCvDistributionTable = new List<List<string>>();

            var samplesNotPassedTable = new List<List<string>>();
            var failedSamplesReasonTable = new List<List<string>>();
            var failedAssaysReasonTable = new List<List<string>>();
            var failedDataPointReasonTable = CertificateOfAnalysis.CreateFailedDataPointsTable();

            var printTask = new List<PrintItem>();

            // failed samples
            var tableRow = new List<string> { "Sample" };
            failedSamplesReasonTable.Add(tableRow);
            tableRow = new List<string> { "Plate" };
            failedSamplesReasonTable.Add(tableRow);
            tableRow = new List<string> { "Reason" };
            failedSamplesReasonTable.Add(tableRow);

            // failed assays
            tableRow = new List<string> { "Assay" };
            failedAssaysReasonTable.Add(tableRow);
            tableRow = new List<string> { "Plate" };
            failedAssaysReasonTable.Add(tableRow);
            tableRow = new List<string> { "Reason" };
            failedAssaysReasonTable.Add(tableRow);

            // A null project returns null, as in the other builders, even though the header tables
            // were already built.
            if (project == null)
            {
                return null;
            }

            // Plate selection matches the other builders: QC-failed and errored plates are
            // dropped, and a non-empty GUID filter limits the panels.
            var usedPlates = project.Plates.Where(x => !x.QCFailed
                && !x.PlateErrored)
                .ToList();

            if (includedPanels != null && includedPanels.Any())
            {
                usedPlates = project.Plates
                    .Where(x => includedPanels.Contains(x.Panel.GUID)
                        && !x.PlateErrored
                        && !x.QCFailed)
                    .ToList();
            }

            // Any exception inside, including the export exception for unanalysed plates, is
            // rethrown as a plain Exception that carries only its message.
            try
            {
                foreach (var commonPanel in usedPlates.Select(x => x.Panel).Distinct())
                {
                    // Looks up assays by fixed identifier and sets the matching flag if one is
                    // obsolete. The flag stays set for the rest of the call, so one panel is
                    // enough to trigger it.
                    foreach (var assay in commonPanel.Assays.Where(
                        assay => assay.LorlemexID == "OID00473" || assay.LorlemexID == "OID00289") // BDNF assays
                        .ToArray())
                    {
                        if (assay.Obsolete)
                        {
                            failedBDNF = true;
                        }
                    }

                    // Same check for a second fixed identifier, with its own flag and note.
                    foreach (var assay in commonPanel.Assays.Where(
                        assay => assay.LorlemexID == "OID01435") // NRCAM assay
                        .ToArray())
                    {
                        if (assay.Obsolete)
                        {
                            failedNRCAM = true;
                        }
                    }

                    // Same check for a third fixed identifier. It shares the trailing reference
                    // sentence with the two flags above.
                    foreach (var assay in commonPanel.Assays.Where(
                        assay => assay.LorlemexID == "OID00607") // NCDSKX (CCL22) assay
                        .ToArray())
                    {
                        if (assay.Obsolete)
                        {
                            failedncdskx = true;
                        }
                    }

                    // Any assay with NoIntensityNormalization sets the flag. The inner test
                    // repeats the Where filter, so every assay visited sets it.
                    foreach (var assay in commonPanel.Assays.Where(
                        assay => assay.NoIntensityNormalization)
                        .ToArray())
                    {
                        if (assay.NoIntensityNormalization)
                        {
                            warnedtdgf1 = true;
                        }
                    }

                    int add = 0;
                    var plates = new List<Plate>();
                    Panel panel = commonPanel;
                    foreach (var plate in usedPlates.Where(x => x.Panel == commonPanel))
                    {
                        // panel follows the plate's Panel object. It is the key for the per-panel
                        // dictionaries written after the inner loop.
                        panel = plate.Panel;
                        var samples = plate.Samples.Values.Where(s => s.Type == SampleType.Sample).ToList();

                        // An unanalysed plate aborts the report here, before any counts for it are
                        // recorded.
                        if (plate.NormalisationMethod == NormalisationMethod.None)
                        {
                            throw new LorlemexException(
                                "Some runs have not been analyzed yet. Perform NPX calculation before continuing.", LorlemexExceptionType.ExportError);
                        }

                        // The first plate of each panel decides the normalisation name shown in
                        // section 1.
                        if (!normalizationMethods.ContainsKey(panel.Name))
                        {
                            normalizationMethods.Add(panel.Name, plate.NormalisationMethod.GetDisplayName());
                        }

                        plate.CalculateCV();
                        plates.Add(plate);

                        add = add + samples.Count();

                        // failed samples
                        foreach (var fs in samples.Where(s => s.Failed))
                        {
                            // One row per failed sample, with its plate and FailedReason.
                            failedSamplesReasonTable[0].Add(fs.Name);
                            failedSamplesReasonTable[1].Add(fs.Plate.Name);
                            failedSamplesReasonTable[2].Add(fs.FailedReason);
                        }

                        // flagged samples
                        allSamples.AddRange(samples.Where(s => s.Flagged));

                        // failed assays
                        var failedAssayDict = new Dictionary<Assay, List<DataPoint>>();

                        foreach (var sample in samples.Where(s => s.Type == SampleType.Sample))
                        {
                            // Same selection as in the first builder: points below MaxLOD, failed
                            // points, and points of a failed sample.
                            foreach (var dp in sample.Datapoints.Values.Where(dp => dp.NpxValue < dp.Assay.MaxLOD || dp.Failed || sample.Failed)
                                .ToList())
                            {
                                if (dp.Assay.InternalControl || dp.Assay.Obsolete)
                                {
                                    continue;
                                }

                                if (assayDict.ContainsKey(dp.Assay))
                                    assayDict[dp.Assay].Add(dp);
                                else
                                {
                                    var tempList = new List<DataPoint> { dp };
                                    assayDict.Add(dp.Assay, tempList);
                                }
                            }

                            // Collects, per plate, the failed points that belong to samples which
                            // passed.
                            foreach (var dp in sample.Datapoints.Values.Where(
                                dp => dp.Failed && !dp.Assay.InternalControl && !dp.Assay.Obsolete && !sample.Failed)) // add IOs that failed even if the sample passed QC
                            {
                                List<DataPoint>? tempDps;
                                if (failedAssayDict.ContainsKey(dp.Assay))
                                    tempDps = failedAssayDict[dp.Assay];
                                else
                                {
                                    tempDps = new List<DataPoint>();
                                    failedAssayDict.Add(dp.Assay, tempDps);
                                }
                                tempDps.Add(dp);
                            }

                            if (!passedSamples.ContainsKey(sample.Name))
                            {
                                passedSamples.Add(sample.Name, sample);
                            }
                        }

                        // assay related qc criteria
                        foreach (var criteria in plate.QCCriterias
                            .Where(qc => qc.AssayRelated))
                        {
                            // A criterion name loses a leading "number. " prefix when it has one,
                            // and is otherwise shown whole.
                            Regex nameReg = new Regex(@"\d+\. (?<name>.*)", RegexOptions.IgnoreCase);
                            Match match = nameReg.Match(criteria.Name);

                            failedAssaysReasonTable[0].Add(match.Success && match.Groups["name"] != null
                                ? match.Groups["name"].Value
                                : criteria.Name);
                            failedAssaysReasonTable[1].Add(plate.Name);
                            failedAssaysReasonTable[2].Add(criteria.CriteriaDescription);
                        }

                        foreach (var assay in failedAssayDict.Keys)
                        {
                            var datapoints = failedAssayDict[assay];
                            // One assay-level row when the failed points equal the number of
                            // passed samples, and per-point rows otherwise.
                            if (datapoints.Count == samples.Count(s => !s.Failed) && samples.Count > 0 /* check if all points failed, but not if sample count is 0 */)
                            {
                                var reason = datapoints[0].FailedReason;
                                if (!assay.Obsolete)
                                {
                                    failedAssaysReasonTable[0].Add(assay.ShortName);
                                    failedAssaysReasonTable[1].Add(plate.Name);
                                    failedAssaysReasonTable[2].Add(reason);
                                }
                            }
                            else
                            {
                                foreach (var dp in datapoints)
                                {
                                    // The owning sample is found by searching each sample's data
                                    // points for this exact point object.
                                    var fsample = samples.FirstOrDefault(s => s.Datapoints.Values.Contains(dp));
                                    failedDataPointReasonTable[0].Add(fsample.Name + " / " + assay.ShortName);
                                    failedDataPointReasonTable[1].Add(plate.Name);
                                    failedDataPointReasonTable[2].Add(dp.FailedReason);
                                }
                            }
                        }
                    }

                    // Indexer assignment: a second panel with the same name overwrites the earlier
                    // count instead of throwing, unlike the Add calls in the other two builders.
                    totalNumberOfSamples[panel.Name] = add;
                    nrOfPlates[panel.Name] = usedPlates.Count(x => x.Panel == panel);

                    // Also indexer assignment, so a repeated Panel key keeps the latest plate
                    // list.
                    allPanels[panel] = plates;
                }

                // DETECTED PROTEINS TABLE CONVERSION
                tableRow = new List<string> { "\n\nLorlemex panel" };
                detectedProteinsTable.Add(tableRow);
                tableRow = new List<string> { "No. of detected\nproteins / Tot no. of\nproteins" };
                detectedProteinsTable.Add(tableRow);
                tableRow = new List<string> { "Detected proteins\n(%)" };
                detectedProteinsTable.Add(tableRow);
                tableRow = new List<string> { "Expected\ndetectability in EDTA\nplasma* (%)" };
                detectedProteinsTable.Add(tableRow);

                tableRow = new List<string> { "Panel" };
                proteinsTable.Add(tableRow);
                tableRow = new List<string> { "Number of proteins (%)" };
                proteinsTable.Add(tableRow);
                var sortedPanels = allPanels.Keys.OrderBy(p => p.Name).ToList();
                // Record whether any panel has exactly three or exactly four internal-control
                // assays. Together the two flags choose the first word of the section 2 paragraph.
                var threeControlsPanelExists = false;
                var fourControlsPanelExists = false;
                foreach (var panel in sortedPanels)
                {
                    var permittedAssays = panel.Assays.Where(assay => !assay.InternalControl).ToList();
                    var sum = 0.0;
                    var length = permittedAssays.Count;
                    var detectedSum = 0.0;
                    foreach (var plate in allPanels[panel])
                        sum = sum + plate.Samples.Values.Count(s => s.Type == SampleType.Sample);

                    // Looks up the NPX display-type metrics that match the first plate's
                    // normalisation display name. If none match, First throws.
                    var panelRunMetrics = project.RunMetrics[panel][DisplayType.NPXValue].First(rm => rm.NormalizationMethod == EnumExtensions.GetDisplayName(allPanels[panel][0].NormalisationMethod));
                    var ratioOfDetectedProteins = (double)panelRunMetrics.ProteinsDetected.AssayCount / (double)panelRunMetrics.ProteinsDetected.TotalAssays * 100;

                    detectedProteinsTable[0].Add(panel.Name.Replace("Lorlemex ", ""));
                    detectedProteinsTable[1].Add(sum != 0 ? $"{panelRunMetrics.ProteinsDetected.AssayCount} / {panelRunMetrics.ProteinsDetected.TotalAssays}" : $"{0} / {length}");
                    detectedProteinsTable[2].Add(sum != 0 ? $"{ratioOfDetectedProteins:0}" : $"{0.0:0}");
                    // The panel's Detection text fills the expected-detectability column for every
                    // panel.
                    detectedProteinsTable[3].Add(panel.Detection);

                    proteinsTable[0].Add(panel.Name.Replace("Lorlemex ", ""));
                    proteinsTable[1].Add($"{detectedSum / (sum * length):0%}");

                    var internalControls = panel.Assays.Where(assay => assay.InternalControl).ToList();
                    // Panels with any other number of internal-control assays set neither flag.
                    if (internalControls.Count == 3)
                    {
                        threeControlsPanelExists = true;
                    }
                    else if (internalControls.Count == 4)
                    {
                        fourControlsPanelExists = true;
                    }
                }

                // AVERAGE CV TABLE CONVERSION
                tableRow = new List<string> { "\nLorlemex panel" };
                averageCvTable.Add(tableRow);
                tableRow = new List<string> { "Intra-Assay %CV\nReference intra CV <15%" };
                averageCvTable.Add(tableRow);
                tableRow = new List<string> { "Inter-Assay %CV\nReference inter CV <25%" };
                averageCvTable.Add(tableRow);

                // numberOfPanels counts panels with a numeric inter CV. The section 2.2.3 table
                // needs at least one.
                var numberOfPanels = 0;
                var intraNAs = 0;
                var interNAs = 0;
                var intraDistributions = new List<List<int>>();
                var interDistributions = new List<List<int>>();
                foreach (var panel in sortedPanels)
                {
                    var panelPlates = allPanels[panel];
                    intraDistributions.Add(project.IntraCVDistribution(panel));
                    interDistributions.Add(project.InterCVDistribution(panel));

                    // This builder reads the averages from the NPX display type. plateInter holds
                    // InterCV and assayInter holds IntraCV.
                    var plateInter = project.RunMetrics[panel][DisplayType.NPXValue].Last(rm => rm.NormalizationMethod == EnumExtensions.GetDisplayName(panelPlates[0].NormalisationMethod)).InterCV;
                    var assayInter = project.RunMetrics[panel][DisplayType.NPXValue].Last(rm => rm.NormalizationMethod == EnumExtensions.GetDisplayName(panelPlates[0].NormalisationMethod)).IntraCV;

                    averageCvTable[0].Add(panel.Name.Replace("Lorlemex ", ""));

                    if (double.IsNaN(assayInter))
                    {
                        averageCvTable[1].Add("N/A");
                        intraNAs++;
                    }
                    else
                    {
                        averageCvTable[1].Add($"{assayInter:0}");
                    }

                    if (double.IsNaN(plateInter))
                    {
                        averageCvTable[2].Add("N/A");
                        interNAs++;
                    }
                    else
                    {
                        averageCvTable[2].Add($"{plateInter:0}");
                        numberOfPanels++;
                    }
                }

                tableRow = new List<string> { "Lorlemex panel" };
                for (int i = 0; i < allPanels.Count; i++)
                {
                    tableRow.Add(sortedPanels.ElementAt(i).Name.Replace("Lorlemex ", ""));
                }
                intraCvDistributionTable.Add(tableRow);
                tableRow = new List<string> { "<5%" };
                intraCvDistributionTable.Add(tableRow);
                tableRow = new List<string> { "≥5 - <10%" };
                intraCvDistributionTable.Add(tableRow);
                tableRow = new List<string> { "≥10 - <15%" };
                intraCvDistributionTable.Add(tableRow);
                tableRow = new List<string> { "≥15%" };
                intraCvDistributionTable.Add(tableRow);
                // Here the last interval header is "N/A" without an asterisk, and this builder
                // adds no footnote for it.
                tableRow = new List<string> { "N/A" };
                intraCvDistributionTable.Add(tableRow);
                var intraIndex = 0;
                foreach (var panelList in intraDistributions)
                {
                    if (panelList.Any())
                    {
                        intraCvDistributionTable[1].Add(panelList[0].ToString());
                        intraCvDistributionTable[2].Add(panelList[1].ToString());
                        intraCvDistributionTable[3].Add(panelList[2].ToString());
                        intraCvDistributionTable[4].Add(panelList[3].ToString());
                        intraCvDistributionTable[5].Add(panelList[4].ToString());
                    }
                    else
                    {
                        intraCvDistributionTable[1].Add("N/A");
                        intraCvDistributionTable[2].Add("N/A");
                        intraCvDistributionTable[3].Add("N/A");
                        intraCvDistributionTable[4].Add("N/A");
                        intraCvDistributionTable[5].Add("N/A");
                    }
                    intraIndex++;
                }

                tableRow = new List<string> { "Lorlemex panel" };
                for (int i = 0; i < allPanels.Count; i++)
                {
                    tableRow.Add(sortedPanels.ElementAt(i).Name.Replace("Lorlemex ", ""));
                }
                interCvDistributionTable.Add(tableRow);
                tableRow = new List<string> { "<10%" };
                interCvDistributionTable.Add(tableRow);
                tableRow = new List<string> { "≥10 - <20%" };
                interCvDistributionTable.Add(tableRow);
                tableRow = new List<string> { "≥20 - <30%" };
                interCvDistributionTable.Add(tableRow);
                tableRow = new List<string> { "≥30%" };
                interCvDistributionTable.Add(tableRow);
                tableRow = new List<string> { "N/A" };
                interCvDistributionTable.Add(tableRow);
                var interIndex = 0;
                foreach (var panelList in interDistributions)
                {
                    if (panelList.Any())
                    {
                        for (var i = 0; i < 5; i++)
                        {
                            interCvDistributionTable[i + 1].Add(panelList[i].ToString());
                        }
                        // Also writes this panel's five counts to standard output as one
                        // comma-separated line. interIndex advances with panelList, so it points
                        // at the same list.
                        Console.WriteLine(String.Join(", ", interDistributions[interIndex]));
                    }
                    else
                    {
                        interCvDistributionTable[1].Add("N/A");
                        interCvDistributionTable[2].Add("N/A");
                        interCvDistributionTable[3].Add("N/A");
                        interCvDistributionTable[4].Add("N/A");
                        interCvDistributionTable[5].Add("N/A");
                    }
                    interIndex++;
                }

                // QC SUMMARY CONVERSION
                tableRow = new List<string> { "\nLorlemex panel" };
                qcSummaryTable.Add(tableRow);
                tableRow = new List<string> { "No. of samples that passed\nQC / Tot no. of samples" };
                qcSummaryTable.Add(tableRow);
                tableRow = new List<string> { "Passed samples\n(%)" };
                qcSummaryTable.Add(tableRow);
                // Section 2.1 uses the same arithmetic as the first builder. Example: 48 samples,
                // 3 flagged and 1 failed gives "44 / 48" and 92.
                foreach (var panel in sortedPanels)
                {
                    var numberOfPassed = 0;
                    var nrOfFlagged = 0;
                    var flaggedSamples = new List<Sample>();
                    qcSummaryTable[0].Add(panel.Name.Replace("Lorlemex ", ""));
                    foreach (var plate in allPanels[panel])
                    {
                        var flaggedSamplesInPlate = plate.FlaggedSamples.Where(s => s.Type == SampleType.Sample).ToList();
                        flaggedSamples.AddRange(flaggedSamplesInPlate);
                        numberOfPassed = numberOfPassed + plate.Samples.Values.Count(s => s.Type == SampleType.Sample);
                        nrOfFlagged = nrOfFlagged + plate.Samples.Values.Count(s => s.Type == SampleType.Sample && s.Failed);
                    }

                    qcSummaryTable[1].Add(!project.IgnoreQc ? $"{numberOfPassed - flaggedSamples.Count - nrOfFlagged} / {numberOfPassed}" : "N/A");
                    qcSummaryTable[2].Add(!project.IgnoreQc ? $"{((double)(numberOfPassed - flaggedSamples.Count - nrOfFlagged)) / ((double)numberOfPassed) * 100:0}" : "N/A");
                }

                // Groups flagged sample names by the panels they were flagged in, for section 4.
                foreach (var sample in allSamples)
                {
                    if (failedSamplesReason.ContainsKey(sample.Name))
                    {
                        failedSamplesReason[sample.Name].Add(sample.Panel);
                    }
                    else
                    {
                        var panelList = new List<Panel> { sample.Panel };
                        failedSamplesReason.Add(sample.Name, panelList);
                    }
                }

                var tableRowHeader = new List<string> { "Sample ID" };
                samplesNotPassedTable.Add(tableRowHeader);
                foreach (var panel in sortedPanels)
                {
                    var panelRow = new List<string> { panel.Name.Replace("Lorlemex ", "") };
                    samplesNotPassedTable.Add(panelRow);
                }

                // One row per flagged sample name, with " x" under each panel where it was
                // flagged.
                foreach (var kvp in failedSamplesReason)
                {
                    samplesNotPassedTable[0].Add(kvp.Key);
                    var index = 1;

                    foreach (var panel in sortedPanels)
                    {
                        samplesNotPassedTable[index].Add(kvp.Value.Contains(panel) ? " x" : "");
                        index++;
                    }
                }

                // The cover page is the first item, built from the project contact fields.
                var projectDict = CreateProjectInformationDictionary(project);
                printTask.Add(new PrintItem(type: PrintItems.CoverPage, content: projectDict));

                var infoContent = new List<List<string>>();
                var tableRow1 = new List<string> { "Lorlemex panel" };
                infoContent.Add(tableRow1);
                var tableRow2 = new List<string> { "No. of Samples" };
                infoContent.Add(tableRow2);
                var tableRow3 = new List<string> { "No. of Plates" };
                infoContent.Add(tableRow3);
                var tableRow4 = new List<string> { "Normalization Method" };
                infoContent.Add(tableRow4);
                printTask.Add(new PrintItem("1. " + projectType + " information", PrintItems.Table, infoContent));

                var comments = project.SampleType;
                var section = "1.2";
                if (!string.IsNullOrEmpty(comments))
                {
                    printTask.Add(new PrintItem("1.1 Sample type", PrintItems.Line, comments));
                }
                else
                {
                    section = "1.1";
                }

                // The comments item appears when there is a report comment or any assay flag is
                // set, so it can hold only generated notes.
                if (project.ReportComment?.Length > 0 || failedBDNF || failedNRCAM || failedncdskx || warnedtdgf1)
                {
                    // A null comment starts as an empty string so that the length checks and
                    // appends below work.
                    var projectReportComments = project.ReportComment ?? string.Empty;

                    // Each note is separated from earlier text by a blank line. A note added to an
                    // empty comment gets no leading break.
                    if (failedBDNF)
                    {
                        if (projectReportComments.Length > 0)
                        {
                            projectReportComments += "\n\n";
                        }

                        projectReportComments += "Due to technical issues recently identified with the BDNF assay, we are unable to report any data for this analyte.";
                    }

                    if (failedNRCAM)
                    {
                        if (projectReportComments.Length > 0)
                        {
                            projectReportComments += "\n\n";
                        }

                        projectReportComments += "Due to technical issues recently identified with the Neurofascin assay, we are unable to report any data for this analyte.";
                    }

                    if (failedncdskx)
                    {
                        if (projectReportComments.Length > 0)
                        {
                            projectReportComments += "\n\n";
                        }

                        projectReportComments += "Due to technical issues recently identified with the CCL22 assay, we are unable to report any data for this analyte.";
                    }

                    // A shared reference sentence follows once, after whichever of the three
                    // obsolete-assay notes were added.
                    if (failedBDNF || failedNRCAM || failedncdskx)
                    {
                        projectReportComments += "\n\n";
                        projectReportComments += "For more details, please visit the following link: www.vendor.example/bdnf-info";
                    }

                    // The note on assays without intensity normalisation comes last, after the
                    // shared reference sentence.
                    if (warnedtdgf1)
                    {
                        if (projectReportComments.Length > 0)
                        {
                            projectReportComments += "\n\n";
                        }

                        projectReportComments += "Please note that data for TDGF1 has been IPC normalized. For more info see https://www.vendor.example/faq/binominal-distribution-for-tdgf1.";
                    }

                    printTask.Add(new PrintItem(section + " Project specific comments", PrintItems.Line, projectReportComments));
                }

                // Fills the section 1 columns per sorted panel from the dictionaries built in the
                // collection pass.
                foreach (var panel in sortedPanels)
                {
                    infoContent[0].Add(panel.Name.Replace("Lorlemex ", ""));
                    infoContent[1].Add(totalNumberOfSamples[panel.Name].ToString());
                    infoContent[2].Add(nrOfPlates[panel.Name].ToString());
                    infoContent[3].Add(normalizationMethods[panel.Name]);
                }

                // The title uses the project name when it is set, and otherwise the application
                // name with a leading space.
                printTask.Add(!string.IsNullOrEmpty(project.Name)
                                  ? new PrintItem(type: PrintItems.Title, content: project.Name + " Analysis Report")
                                  : new PrintItem(
                                      type: PrintItems.Title,
                                      content: project.Name + " " + applicationName + " Analysis Report"));

                printTask.Add(new PrintItem(type: PrintItems.UserInfo, content: project.User.UserName));

                // The paragraph starts in lower case because a count word is put in front of it
                // below.
                var qualityControlParagraph = "internal controls are added to each sample to monitor the quality of assay performance, as well as the quality of individual samples. The quality control (QC) is performed in two steps:";

                // Three- and four-control panels together give "Three or four", and only
                // three-control panels give "Three". Every other case, including when neither flag
                // is set, gives "Four".
                if (threeControlsPanelExists && fourControlsPanelExists)
                {
                    qualityControlParagraph = "Three or four " + qualityControlParagraph;
                }
                else if (threeControlsPanelExists)
                {
                    qualityControlParagraph = "Three " + qualityControlParagraph;
                }
                else
                {
                    qualityControlParagraph = "Four " + qualityControlParagraph;
                }

                printTask.Add(new PrintItem(type: PrintItems.Line, content: qualityControlParagraph, header: "2. Quality control"));

                // Lists only two run and sample QC criteria. This builder has no assay QC criteria
                // list.
                var qcList = new List<KeyValuePair<string, string>>
                                 {
                                     new KeyValuePair<string, string>(
                                         "1.",
                                         "Each sample plate is evaluated on the standard deviation of the internal controls. This should be \nbelow 0.2 NPX. Only data from sample plate that pass this quality control will be reported."),
                                     new KeyValuePair<string, string>(
                                         "2.",
                                         "The quality of each sample is assessed by evaluating the deviation from the median value of the \ncontrols for each individual sample. Samples that deviate less than 0.3 NPX from the median pass the \nquality control.")
                                 };

                printTask.Add(new PrintItem(type: PrintItems.KeyValue, content: qcList));
                printTask.Add(new PrintItem(type: PrintItems.Line, content: "Data from all samples is included in the data output file. Samples that did not pass the QC are indicated in columns named \"QC Warning\". Data points from samples that do not pass QC should be treated with caution."));
                printTask.Add(new PrintItem(header: "2.1 Summary of Quality Control", type: PrintItems.Table, content: qcSummaryTable));

                var intracvParagraph =
                        "Intra and inter CVs are based on control samples (pooled plasma samples) included on each plate. Calculations are made using linear NPX-values. The number of assays with CVs within defined intervals are presented.";

                printTask.Add(new PrintItem(header: "2.2 Intra- and Inter-Assay Coefficient of Variance (%CV)", type: PrintItems.Line, content: intracvParagraph));

                // The average CV section falls back to text only when both intra and inter are N/A
                // for every panel.
                if (intraNAs == allPanels.Count && interNAs == allPanels.Count)
                {
                    printTask.Add(new PrintItem(header: "2.2.1 Average %CV", type: PrintItems.Line, content: "Not applicable."));
                }
                else
                {
                    printTask.Add(new PrintItem(header: "2.2.1 Average %CV", type: PrintItems.Table, content: averageCvTable));
                }

                // The intra distribution depends only on the intra N/A count.
                if (intraNAs == allPanels.Count)
                {
                    printTask.Add(new PrintItem(header: "2.2.2 Intra-Assay %CV Distribution", type: PrintItems.Line, content: "Not applicable."));
                }
                else
                {
                    printTask.Add(new PrintItem(header: "2.2.2 Intra-Assay %CV Distribution", type: PrintItems.Table, content: intraCvDistributionTable, subHeader: "No. of proteins with %CV within defined intervals"));
                }

                // The inter distribution needs at least one panel with a numeric inter CV.
                // numberOfPanels > 0 already means interNAs is below the panel count.
                if (interNAs != allPanels.Count && numberOfPanels > 0)
                {
                    printTask.Add(new PrintItem(header: "2.2.3 Inter-Assay %CV Distribution", type: PrintItems.Table, content: interCvDistributionTable, subHeader: "No. of proteins with %CV within defined intervals"));
                }
                else
                {
                    printTask.Add(new PrintItem(header: "2.2.3 Inter-Assay %CV Distribution", type: PrintItems.Line, content: "Not applicable."));
                }

                printTask.Add(new PrintItem(header: "3. Protein detection results", type: PrintItems.NoPageBreak));

                printTask.Add(new PrintItem(header: "3.1 Number of proteins detected in >75% of the samples", type: PrintItems.Table, content: detectedProteinsTable));
                printTask.Add(new PrintItem(type: PrintItems.SmallLine, content: "*The expected detectability is based on EDTA plasma from healthy donors. These values are intended as guidelines only and protein levels may vary depending on different pathological conditions, sample matrices, or sample preparation methods."));

                var dataOutput = "Data is presented as NPX values in a separate results file. NPX is Lorlemex's relative protein quantification unit on log2 scale. Please contact Lorlemex Support for any questions regarding computation, quality control or presentation of NPX values.";
                printTask.Add(new PrintItem(header: "3.2 Data output", type: PrintItems.Line, content: dataOutput));

                // Section 4 is printed, as a vertical table, only when at least one sample name
                // was flagged.
                if (samplesNotPassedTable[0].Count > 1)
                {
                    printTask.Add(new PrintItem(header: "4. Samples that did not pass QC", type: PrintItems.VerticalTable, content: samplesNotPassedTable));
                }

                // Deviations are listed when any reason table holds more than its header cell.
                if (failedSamplesReasonTable[0].Count > 1
                    || failedAssaysReasonTable[0].Count > 1
                    || failedDataPointReasonTable[0].Count > 1)
                {
                    // If section 4 was skipped because nothing was flagged, a heading-only section
                    // 4 item is added so that 4.1 still has a parent heading.
                    if (samplesNotPassedTable[0].Count < 2)
                    {
                        printTask.Add(new PrintItem(header: "4. Samples that did not pass QC", type: PrintItems.NoSpace));
                    }
                    printTask.Add(
                        new PrintItem(
                            header: "4.1 Observed deviations",
                            type: PrintItems.Line,
                            content: "Data for these samples/assays are set to \"No data\" in the results output file."));

                    if (failedSamplesReasonTable[0].Count > 1)
                    {
                        printTask.Add(new PrintItem(type: PrintItems.Table, content: failedSamplesReasonTable));
                    }

                    if (failedAssaysReasonTable[0].Count > 1)
                    {
                        printTask.Add(new PrintItem(type: PrintItems.Table, content: failedAssaysReasonTable));
                    }

                    if (failedDataPointReasonTable[0].Count > 1)
                    {
                        printTask.Add(new PrintItem(type: PrintItems.Table, content: failedDataPointReasonTable));
                    }
                }
            }
            catch (Exception ex)
            {
                // Rewraps any failure as a plain Exception with the message only.
                throw new Exception("Could not print report: \n" + ex.Message);
            }

            return printTask;
        }


        /// <summary>
        /// Extension for creation of a certificateOfAnalysis Document
        /// </summary>
        /// <param name="project"></param>
        /// <returns></returns>
        public static List<PrintItem> CreateCertificateOfAnalysisCustom(
            this Project project,
            IEnumerable<Guid>? includedPanels = null,
            string projectType = "Project",
            string applicationName = "Lorlemex NPX Manager")
        {
            // Same collection state as the other builders. This one builds per-control CV tables
            // from Statistics instead of reading CV averages from run metrics.
            var allPanels = new Dictionary<Panel, List<Plate>>();
            var passedSamples = new Dictionary<string, Sample>();
            var allSamples = new List<Sample>();
            var totalNumberOfSamples = new Dictionary<string, int>();
            var nrOfPlates = new Dictionary<string, int>();
            var normalizationMethods = new Dictionary<string, string>();

            var failedSamplesReason = new Dictionary<string, List<Panel>>(); // required for sample failures
            var assayDict = new Dictionary<Assay, List<DataPoint>>();

            var detectedProteinsTable = new List<List<string>>(); // number of proteins detected

            var proteinsTable = new List<List<string>>();

            var qcSummaryTable = new List<List<string>>();
            var assayQcSummaryTable = new List<List<string>>();

            var averageCvTable = new List<List<string>>();
            var intraCvDistributionTable = new List<List<string>>();
            var interCvDistributionTable = new List<List<string>>();

            var samplesNotPassedTable = new List<List<string>>();
            var failedSamplesReasonTable = new List<List<string>>();
            var failedAssaysReasonTable = new List<List<string>>();
            var failedDataPointReasonTable = CertificateOfAnalysis.CreateFailedDataPointsTable();

            var printTask = new List<PrintItem>();

            // failed samples
            var tableRow = new List<string> { "Sample" };
            failedSamplesReasonTable.Add(tableRow);
            tableRow = new List<string> { "Plate" };
            failedSamplesReasonTable.Add(tableRow);
            tableRow = new List<string> { "Reason" };
            failedSamplesReasonTable.Add(tableRow);

            // failed assays
            tableRow = new List<string> { "Assay" };
            failedAssaysReasonTable.Add(tableRow);
            tableRow = new List<string> { "Plate" };
            failedAssaysReasonTable.Add(tableRow);
            tableRow = new List<string> { "Reason" };
            failedAssaysReasonTable.Add(tableRow);

            if (project == null)
            {
                return null;
            }

            // Plate selection matches the other builders, including the optional GUID filter
            // below.
            var usedPlates = project.Plates.Where(x => !x.QCFailed
                && !x.PlateErrored)
                .ToList();

            if (includedPanels != null && includedPanels.Any())
            {
                usedPlates = project.Plates
                    .Where(x => includedPanels.Contains(x.Panel.GUID)
                        && !x.PlateErrored
                        && !x.QCFailed)
                    .ToList();
            }

            // Everything from here is wrapped, and any failure becomes the generic report error.
            try
            {
                // Collection pass, one iteration per distinct panel among the used plates.
                foreach (var commonPanel in usedPlates.Select(x => x.Panel).Distinct())
                {
                    int add = 0;
                    var plates = new List<Plate>();
                    Panel panel = commonPanel;
                    foreach (var plate in usedPlates.Where(x => x.Panel == commonPanel))
                    {
                        var samples = plate.Samples.Values.Where(s => s.Type == SampleType.Sample).ToList();

                        if (plate.NormalisationMethod == NormalisationMethod.None)
                        {
                            throw new LorlemexException(
                                "Some runs have not been analyzed yet. Perform NPX calculation before continuing.", LorlemexExceptionType.ExportError);
                        }

                        if (!normalizationMethods.ContainsKey(panel.Name))
                        {
                            // Maps the method to a fixed label instead of the enum display name
                            // used by the other builders. Any value not listed is labelled
                            // "Mixed"; None never gets here because of the throw above.
                            switch (plate.NormalisationMethod)
                            {
                                case NormalisationMethod.SampleIntensityNormalized:
                                    normalizationMethods.Add(panel.Name, "Intensity Normalized (v.2)");
                                    break;
                                case NormalisationMethod.IntensityNormalised:
                                    normalizationMethods.Add(panel.Name, "Intensity Normalized");
                                    break;
                                case NormalisationMethod.IPCNormalised:
                                    normalizationMethods.Add(panel.Name, "IPC Normalized");
                                    break;
                                case NormalisationMethod.CalibratorNormalized:
                                    normalizationMethods.Add(panel.Name, "Calibrator Normalized");
                                    break;
                                default:
                                    normalizationMethods.Add(panel.Name, "Mixed");
                                    break;
                            }
                        }

                        // CalculateCV is called on each used plate before it is stored.
                        plate.CalculateCV();
                        plates.Add(plate);

                        add = add + samples.Count();

                        // failed samples
                        foreach (var fs in samples.Where(s => s.Failed))
                        {
                            failedSamplesReasonTable[0].Add(fs.Name);
                            failedSamplesReasonTable[1].Add(fs.Plate.Name);
                            failedSamplesReasonTable[2].Add(fs.FailedReason);
                        }

                        // flagged samples
                        allSamples.AddRange(samples.Where(s => s.Flagged));

                        // failed assays
                        var failedAssayDict = new Dictionary<Assay, List<DataPoint>>();

                        foreach (var sample in samples.Where(s => s.Type == SampleType.Sample))
                        {
                            // Same point selection as the other builders: below MaxLOD, failed, or
                            // from a failed sample.
                            foreach (var dp in sample.Datapoints.Values.Where(dp => dp.NpxValue < dp.Assay.MaxLOD || dp.Failed || sample.Failed)
                                .ToList())
                            {
                                if (dp.Assay.InternalControl || dp.Assay.Obsolete)
                                {
                                    continue;
                                }

                                if (assayDict.ContainsKey(dp.Assay))
                                    assayDict[dp.Assay].Add(dp);
                                else
                                {
                                    var tempList = new List<DataPoint> { dp };
                                    assayDict.Add(dp.Assay, tempList);
                                }
                            }

                            // Failed points from passed samples, grouped per assay for this plate
                            // only.
                            foreach (var dp in sample.Datapoints.Values.Where(
                                dp => dp.Failed && !dp.Assay.InternalControl && !dp.Assay.Obsolete && !sample.Failed)) // add IOs that failed even if the sample passed QC
                            {
                                List<DataPoint>? tempDps;
                                if (failedAssayDict.ContainsKey(dp.Assay))
                                    tempDps = failedAssayDict[dp.Assay];
                                else
                                {
                                    tempDps = new List<DataPoint>();
                                    failedAssayDict.Add(dp.Assay, tempDps);
                                }
                                tempDps.Add(dp);
                            }

                            if (!passedSamples.ContainsKey(sample.Name))
                            {
                                passedSamples.Add(sample.Name, sample);
                            }
                        }

                        // assay related qc criteria
                        foreach (var criteria in plate.QCCriterias
                            .Where(qc => qc.AssayRelated))
                        {
                            // Strips a leading "number. " prefix from the criterion name when
                            // there is one.
                            Regex nameReg = new Regex(@"\d+\. (?<name>.*)", RegexOptions.IgnoreCase);
                            Match match = nameReg.Match(criteria.Name);

                            failedAssaysReasonTable[0].Add(match.Success && match.Groups["name"] != null
                                ? match.Groups["name"].Value
                                : criteria.Name);
                            failedAssaysReasonTable[1].Add(plate.Name);
                            failedAssaysReasonTable[2].Add(criteria.CriteriaDescription);
                        }

                        foreach (var assay in failedAssayDict.Keys)
                        {
                            var datapoints = failedAssayDict[assay];
                            // Example: 10 samples, none failed. If 10 points failed for an assay,
                            // one assay row is written; if 2 failed, two data-point rows are
                            // written.
                            if (datapoints.Count == samples.Count(s => !s.Failed) && samples.Count > 0 /* check if all points failed, but not if sample count is 0 */)
                            {
                                var reason = datapoints[0].FailedReason;
                                if (!assay.Obsolete)
                                {
                                    failedAssaysReasonTable[0].Add(assay.ShortName);
                                    failedAssaysReasonTable[1].Add(plate.Name);
                                    failedAssaysReasonTable[2].Add(reason);
                                }
                            }
                            else
                            {
                                foreach (var dp in datapoints)
                                {
                                    var fsample = samples.FirstOrDefault(s => s.Datapoints.Values.Contains(dp));
                                    failedDataPointReasonTable[0].Add(fsample.Name + " / " + assay.ShortName);
                                    failedDataPointReasonTable[1].Add(plate.Name);
                                    failedDataPointReasonTable[2].Add(dp.FailedReason);
                                }
                            }
                        }
                    }

                    // Add throws on a repeated panel name, which surfaces as the generic report
                    // error.
                    totalNumberOfSamples.Add(panel.Name, add);
                    nrOfPlates[panel.Name] = usedPlates.Count(x => x.Panel == panel);

                    allPanels.Add(panel, plates);
                }

                // DETECTED PROTEINS TABLE CONVERSION
                tableRow = new List<string> { "\n\nLorlemex panel" };
                detectedProteinsTable.Add(tableRow);
                tableRow = new List<string> { "No. of detected\nproteins / Tot no. of\nproteins" };
                detectedProteinsTable.Add(tableRow);
                tableRow = new List<string> { "Detected proteins\n(%)" };
                detectedProteinsTable.Add(tableRow);

                tableRow = new List<string> { "Panel" };
                proteinsTable.Add(tableRow);
                tableRow = new List<string> { "Number of proteins (%)" };
                proteinsTable.Add(tableRow);
                var sortedPanels = allPanels.Keys.OrderBy(p => p.Name).ToList();

                foreach (var panel in sortedPanels)
                {
                    var permittedAssays = panel.Assays.Where(assay => !assay.InternalControl).ToList();
                    var sum = 0.0;
                    var length = permittedAssays.Count;
                    var detectedSum = 0.0;
                    foreach (var plate in allPanels[panel])
                        sum = sum + plate.Samples.Values.Count(s => s.Type == SampleType.Sample);

                    // NPX metrics matched on the first plate's normalisation display name. If
                    // nothing matches, First throws.
                    var panelRunMetrics = project.RunMetrics[panel][DisplayType.NPXValue].First(rm => rm.NormalizationMethod == EnumExtensions.GetDisplayName(allPanels[panel][0].NormalisationMethod));
                    var ratioOfDetectedProteins = (double)panelRunMetrics.ProteinsDetected.AssayCount / (double)panelRunMetrics.ProteinsDetected.TotalAssays * 100;

                    detectedProteinsTable[0].Add(panel.Name.Replace("Lorlemex ", ""));
                    detectedProteinsTable[1].Add(sum != 0 ? $"{panelRunMetrics.ProteinsDetected.AssayCount} / {panelRunMetrics.ProteinsDetected.TotalAssays}" : $"{0} / {length}");
                    detectedProteinsTable[2].Add(sum != 0 ? $"{ratioOfDetectedProteins:0}" : $"{0.0:0}");

                    proteinsTable[0].Add(panel.Name.Replace("Lorlemex ", ""));
                    proteinsTable[1].Add($"{detectedSum / (sum * length):0%}");
                }

                // AVERAGE CV TABLE CONVERSION
                tableRow = new List<string> { "\nLorlemex panel" };
                averageCvTable.Add(tableRow);
                tableRow = new List<string> { "\nControl" };
                averageCvTable.Add(tableRow);
                tableRow = new List<string> { "Intra-Assay %CV\nReference intra CV <15%" };
                averageCvTable.Add(tableRow);
                tableRow = new List<string> { "Inter-Assay %CV\nReference inter CV <25%" };
                averageCvTable.Add(tableRow);

                // Here the N/A counters and numberOfPanels rise once per panel-control pair.
                var intraNAs = 0;
                var interNAs = 0;
                var numberOfPanels = 0;

                // INTRA CV DISTRIBUTION CONVERSION
                tableRow = new List<string> { "Plate" };
                intraCvDistributionTable.Add(tableRow);
                tableRow = new List<string> { "Control" };
                intraCvDistributionTable.Add(tableRow);
                tableRow = new List<string> { "<5%" };
                intraCvDistributionTable.Add(tableRow);
                tableRow = new List<string> { "≥5 - <10%" };
                intraCvDistributionTable.Add(tableRow);
                tableRow = new List<string> { "≥10 - <15%" };
                intraCvDistributionTable.Add(tableRow);
                tableRow = new List<string> { "≥15%" };
                intraCvDistributionTable.Add(tableRow);
                tableRow = new List<string> { "N/A*" };
                intraCvDistributionTable.Add(tableRow);

                // INTER CV DISTRIBUTION CONVERSION
                tableRow = new List<string> { "Lorlemex panel" };
                interCvDistributionTable.Add(tableRow);
                tableRow = new List<string> { "Control" };
                interCvDistributionTable.Add(tableRow);
                tableRow = new List<string> { "<10%" };
                interCvDistributionTable.Add(tableRow);
                tableRow = new List<string> { "≥10 - <20%" };
                interCvDistributionTable.Add(tableRow);
                tableRow = new List<string> { "≥20 - <30%" };
                interCvDistributionTable.Add(tableRow);
                tableRow = new List<string> { "≥30%" };
                interCvDistributionTable.Add(tableRow);
                tableRow = new List<string> { "N/A*" };
                interCvDistributionTable.Add(tableRow);

                foreach (var panel in sortedPanels)
                {
                    var panelPlates = allPanels[panel];
                    // Distinct control types found on the panel's plates, limited to
                    // SampleType.FocusControlTypes. Each type was found on at least one of these
                    // plates, so the lists indexed with [0] below have an element.
                    var panelControls = panelPlates
                        .SelectMany(pp => pp.Samples.Values.Where(s => SampleType.FocusControlTypes.Contains(s.Type)))
                        .Select(s => s.Type)
                        .Distinct()
                        .ToList();
                    foreach (var controlSample in panelControls)
                    {
                        // Per-plate intra CVs of this control. NaN results are left out, so the
                        // average covers only the plates where a CV could be computed.
                        var IntraCVList = new List<double>();
                        foreach (var plate in panelPlates)
                        {
                            var controlPlateSamples = plate.Samples.Values.Where(s => s.Type == controlSample).ToList();
                            // Stays null when the plate has no sample of this control type, so
                            // that plate's row prints N/A cells.
                            List<int>? LT5ICVcount = null;
                            if (controlPlateSamples.Any())
                            {
                                // Statistics.IntraCV is computed over this control's replicates on
                                // this one plate.
                                var IntraCV = Statistics.IntraCV(controlPlateSamples);

                                if (!double.IsNaN(IntraCV))
                                {
                                    IntraCVList.Add(IntraCV);
                                }

                                // The distribution comes from the first replicate's data points,
                                // excluding internal-control assays, using the IntraCV value each
                                // point carries.
                                LT5ICVcount = Statistics.IntraCVDistribution(controlPlateSamples[0].Datapoints.Values.Where(dp => !dp.Assay.InternalControl).Select(dp => dp.IntraCV).ToList());
                            }
                            intraCvDistributionTable[0].Add(plate.Name);
                            // The label is "Control " followed by the last character of the type
                            // name.
                            intraCvDistributionTable[1].Add("Control " + controlSample.TypeName.Last());
                            if (LT5ICVcount is null || !LT5ICVcount.Any())
                            {
                                intraCvDistributionTable[2].Add("N/A");
                                intraCvDistributionTable[3].Add("N/A");
                                intraCvDistributionTable[4].Add("N/A");
                                intraCvDistributionTable[5].Add("N/A");
                                intraCvDistributionTable[6].Add("N/A");
                            }
                            else
                            {
                                intraCvDistributionTable[2].Add(LT5ICVcount[0].ToString());
                                intraCvDistributionTable[3].Add(LT5ICVcount[1].ToString());
                                intraCvDistributionTable[4].Add(LT5ICVcount[2].ToString());
                                intraCvDistributionTable[5].Add(LT5ICVcount[3].ToString());
                                intraCvDistributionTable[6].Add(LT5ICVcount[4].ToString());
                            }
                        }
                        // Example: plate CVs of 4.2 and 5.8, with one NaN left out, give 5.0,
                        // which prints as "5". If no plate gives a value, the result is NaN and
                        // prints as N/A.
                        double averageIntraCV = IntraCVList.Count > 0 ? IntraCVList.Average() : double.NaN;
                        // All replicates of this control across the panel's plates feed the inter
                        // CV.
                        var controlPlateSamplesAll = panelPlates.SelectMany(pp => pp.Samples.Values.Where(s => s.Type == controlSample)).ToList();
                        var InterCV = Statistics.InterCV(controlPlateSamplesAll);
                        // The inter distribution likewise uses the first replicate's per-point
                        // InterCV values.
                        var LT10ICVcount = Statistics.InterCVDistribution(
                            controlPlateSamplesAll[0].Datapoints.Values
                                .Where(dp => !dp.Assay.InternalControl).Select(dp => dp.InterCV)
                                .ToList());
                        interCvDistributionTable[0].Add(panel.Name.Replace("Lorlemex ", ""));
                        interCvDistributionTable[1].Add("Control " + controlSample.TypeName.Last());
                        // If the panel has fewer than two plates or the distribution is empty, the
                        // row gets N/A cells.
                        if (!LT10ICVcount.Any() || panelPlates.Count < 2)
                        {
                            interCvDistributionTable[2].Add("N/A");
                            interCvDistributionTable[3].Add("N/A");
                            interCvDistributionTable[4].Add("N/A");
                            interCvDistributionTable[5].Add("N/A");
                            interCvDistributionTable[6].Add("N/A");
                        }
                        else
                        {
                            for (int i = 0; i < 5; i++)
                            {
                                interCvDistributionTable[i + 2].Add(LT10ICVcount[i].ToString());
                            }
                        }
                        // Average row for this panel-control pair, with the same label as in the
                        // distribution tables.
                        averageCvTable[0].Add(panel.Name.Replace("Lorlemex ", ""));
                        averageCvTable[1].Add("Control " + controlSample.TypeName.Last());
                        if (double.IsNaN(averageIntraCV))
                        {
                            averageCvTable[2].Add("N/A");
                            intraNAs++;
                        }
                        else
                        {
                            averageCvTable[2].Add($"{averageIntraCV:0}");
                        }

                        // The inter average is N/A when it is NaN or when the report as a whole
                        // has fewer than two used plates. This tests usedPlates, not the panel's
                        // own plates.
                        if (double.IsNaN(InterCV) || usedPlates.Count < 2)
                        {
                            averageCvTable[3].Add("N/A");
                            interNAs++;
                        }
                        else
                        {
                            averageCvTable[3].Add($"{InterCV:0}");
                            numberOfPanels++;
                        }
                    }
                }

                // QC SUMMARY CONVERSION
                tableRow = new List<string> { "\nLorlemex panel" };
                qcSummaryTable.Add(tableRow);
                tableRow = new List<string> { "No. of samples that passed\nQC / Tot no. of samples" };
                qcSummaryTable.Add(tableRow);
                tableRow = new List<string> { "Passed samples\n(%)" };
                qcSummaryTable.Add(tableRow);
                foreach (var panel in sortedPanels)
                {
                    var numberOfPassed = 0;
                    var nrOfFlagged = 0;
                    var flaggedSamples = new List<Sample>();
                    qcSummaryTable[0].Add(panel.Name.Replace("Lorlemex ", ""));
                    foreach (var plate in allPanels[panel])
                    {
                        var flaggedSamplesInPlate = plate.FlaggedSamples.Where(s => s.Type == SampleType.Sample).ToList();
                        flaggedSamples.AddRange(flaggedSamplesInPlate);
                        numberOfPassed += plate.Samples.Values.Count(s => s.Type == SampleType.Sample);
                        nrOfFlagged += plate.Samples.Values.Count(s => s.Type == SampleType.Sample && s.Failed);
                    }

                    // Example: 30 samples, 2 flagged and 0 failed gives "28 / 30" and 93. When
                    // IgnoreQc is set, N/A is shown.
                    qcSummaryTable[1].Add(!project.IgnoreQc ? $"{numberOfPassed - flaggedSamples.Count - nrOfFlagged} / {numberOfPassed}" : "N/A");
                    qcSummaryTable[2].Add(!project.IgnoreQc ? $"{((double)(numberOfPassed - flaggedSamples.Count - nrOfFlagged)) / ((double)numberOfPassed) * 100:0}" : "N/A");
                }

                // ASSAY QC SUMMARY CONVERSION
                tableRow = new List<string> { "\nLorlemex panel" };
                assayQcSummaryTable.Add(tableRow);
                tableRow = new List<string> { "\nPlate" };
                assayQcSummaryTable.Add(tableRow);
                tableRow = new List<string> { "No. of assays that passed\nQC / Tot no. of assays" };
                assayQcSummaryTable.Add(tableRow);
                tableRow = new List<string> { "Passed assays\n(%)" };
                assayQcSummaryTable.Add(tableRow);
                foreach (var panel in sortedPanels)
                {
                    foreach (var plate in allPanels[panel])
                    {
                        var assays = plate.Panel.Assays.Where(assay => !assay.InternalControl && !assay.Obsolete).ToList();
                        var nrOfFailedAssays = 0;
                        foreach (var assay in assays)
                        {
                            // Failed or flagged points are counted over every sample on the plate,
                            // of any type, but compared with the number of Sample-type samples
                            // only.
                            if (plate.Samples.Values.Select(s => s.DataPointForAssay(assay)).Count(dp => dp.AssayFailed || dp.AssayFlagged)
                                >= plate.Samples.Values.Count(s => s.Type == SampleType.Sample))
                            {
                                nrOfFailedAssays++;
                            }
                        }

                        assayQcSummaryTable[0].Add(plate.Panel.Name.Replace("Lorlemex ", ""));
                        assayQcSummaryTable[1].Add(plate.Name);
                        assayQcSummaryTable[2].Add(
                            !project.IgnoreQc ?
                            $"{assays.Count - nrOfFailedAssays} / {assays.Count}" : "N/A");

                        assayQcSummaryTable[3].Add(
                            !project.IgnoreQc ?
                            $"{((double)(assays.Count - nrOfFailedAssays)) / ((double)(assays.Count)) * 100:0}" : "N/A");
                    }
                }

                // Groups flagged samples by name, listing each panel where they were flagged.
                foreach (var sample in allSamples)
                {
                    if (failedSamplesReason.ContainsKey(sample.Name))
                    {
                        failedSamplesReason[sample.Name].Add(sample.Panel);
                    }
                    else
                    {
                        var panelList = new List<Panel> { sample.Panel };
                        failedSamplesReason.Add(sample.Name, panelList);
                    }
                }

                // Unlike the first builder, no "-" placeholder row is added, so with nothing
                // flagged the table holds headers only.
                var tableRowHeader = new List<string> { "Sample ID" };
                samplesNotPassedTable.Add(tableRowHeader);
                foreach (var panel in sortedPanels)
                {
                    var panelRow = new List<string> { panel.Name.Replace("Lorlemex ", "") };
                    samplesNotPassedTable.Add(panelRow);
                }

                foreach (var kvp in failedSamplesReason)
                {
                    samplesNotPassedTable[0].Add(kvp.Key);
                    var index = 1;

                    foreach (var panel in sortedPanels)
                    {
                        samplesNotPassedTable[index].Add(kvp.Value.Contains(panel) ? " x" : "");
                        index++;
                    }
                }

                // The cover page comes first, carrying the project contact dictionary.
                var projectDict = CreateProjectInformationDictionary(project);
                printTask.Add(new PrintItem(type: PrintItems.CoverPage, content: projectDict));

                var infoContent = new List<List<string>>();
                var tableRow1 = new List<string> { "Lorlemex panel" };
                infoContent.Add(tableRow1);
                var tableRow2 = new List<string> { "No. of Samples" };
                infoContent.Add(tableRow2);
                var tableRow3 = new List<string> { "No. of Plates" };
                infoContent.Add(tableRow3);
                var tableRow4 = new List<string> { "Normalization Method" };
                infoContent.Add(tableRow4);
                printTask.Add(new PrintItem("1. " + projectType + " information", PrintItems.Table, infoContent));

                var comments = project.SampleType;
                var section = "1.2";
                if (!string.IsNullOrEmpty(comments))
                {
                    printTask.Add(new PrintItem("1.1 Sample type", PrintItems.Line, comments));
                }
                else
                {
                    section = "1.1";
                }

                // The comments item appears only for a non-empty ReportComment. Its number depends
                // on whether a sample type was printed.
                if (project.ReportComment?.Length > 0)
                {
                    var projectReportComments = project.ReportComment;

                    printTask.Add(new PrintItem(section + " Project specific comments", PrintItems.Line, projectReportComments));
                }

                foreach (var panel in sortedPanels)
                {
                    infoContent[0].Add(panel.Name.Replace("Lorlemex ", ""));
                    infoContent[1].Add(totalNumberOfSamples[panel.Name].ToString());
                    infoContent[2].Add(nrOfPlates[panel.Name].ToString());
                    infoContent[3].Add(normalizationMethods[panel.Name]);
                }

                // The title uses the project name when it is set, and otherwise the application
                // name with a leading space.
                printTask.Add(!string.IsNullOrEmpty(project.Name)
                                  ? new PrintItem(type: PrintItems.Title, content: project.Name + " Analysis Report")
                                  : new PrintItem(
                                      type: PrintItems.Title,
                                      content: project.Name + " " + applicationName + " Analysis Report"));

                printTask.Add(new PrintItem(type: PrintItems.UserInfo, content: project.User.UserName));

                // Section 2 is built from several Line and KeyValue items, and
                // qualityControlParagraph is reused for each paragraph in turn.
                var qualityControlParagraph =
                    "Three internal controls are added to each sample, the Incubation control, the Extension control and the Detection control. The extension control is used for the data normalization of each sample but is not used as a quality control measure. The Incubation control and the Detection control are used to monitor the quality of assay performance, as well as the performance of individual samples. Three kinds of external controls are included in the kit and analyzed on each plate, Negative control, Control samples and Calibrators. The Calibrators are used for data normalization and both the Control samples and Calibrators are used to monitor the quality of assay performance.";

                printTask.Add(new PrintItem(type: PrintItems.Line, content: qualityControlParagraph, header: "2. Quality control"));

                qualityControlParagraph = "Quality control of run and samples:";
                printTask.Add(new PrintItem(type: PrintItems.Line, content: qualityControlParagraph));


                var qcList = new List<KeyValuePair<string, string>>
                                 {
                                     new KeyValuePair<string, string>(
                                         "1.",
                                         "Each run (individual sample plate) is evaluated on the standard deviation of the NPX* values\nfor Incubation- and Detection controls. This should be below 0.2 NPX in samples and 0.5 in\nexternal controls. Only data from runs that pass this quality control (QC) will be reported."),
                                     new KeyValuePair<string, string>(
                                         "2.",
                                         "The quality of each sample is assessed by evaluating the deviation of the Incubation- and Detection\ncontrols from the plate median for each of those two controls. Samples that deviate less than 0.3 NPX\nfrom the plate median pass the quality control, samples that deviate more than 0.3 NPX get a \nQC Warning and results will be reported written in red text. Data from samples that do not pass QC\nshould be treated with caution.")
                                 };

                printTask.Add(new PrintItem(type: PrintItems.KeyValue, content: qcList));

                printTask.Add(new PrintItem(type: PrintItems.Line, content: "Data from samples that failed in the analysis are reported as \"No data\"in Focus panel with absolute quantification and as empty cells for relative quantification."));

                qualityControlParagraph = "*NPX is Lorlemex's relative protein quantification unit on log2 scale.";
                printTask.Add(new PrintItem(type: PrintItems.SmallLine, content: qualityControlParagraph));

                qualityControlParagraph = "Quality control of assays:";
                printTask.Add(new PrintItem(type: PrintItems.Line, content: qualityControlParagraph));

                qcList = new List<KeyValuePair<string, string>>
                             {
                                 new KeyValuePair<string, string>(
                                     "1.",
                                     "The precision of the calculated concentration for the Control samples is evaluated and should have an\nIntra-CV <30%."),
                                 new KeyValuePair<string, string>(
                                     "2.",
                                     "The precision of the calculated concentration for the Calibrators is evaluated and should have an\nIntra-CV < 30%.")
                             };

                printTask.Add(new PrintItem(type: PrintItems.KeyValue, content: qcList));

                qualityControlParagraph = "For intra-CV calculations in Focus panels with absolute quantification calculations are made using the calculated concentration values within limits of quantification in pg/mL. In these panels Control Sample or Calibrator replicates outside of LOQ, or below LOD in cases where LOD is higher than LLOQ receive a QC warning for that sample and assay.";
                printTask.Add(new PrintItem(type: PrintItems.Line, content: qualityControlParagraph));

                qualityControlParagraph = "For Focus panels with relative quantification intra-CV calculations are made using linear NPX- values above LOD. In these panels Control Sample or Calibrator replicates below LOD receive a QC warning for that sample and assay.";
                printTask.Add(new PrintItem(type: PrintItems.Line, content: qualityControlParagraph));

                qualityControlParagraph = "Data from assays that do not pass the quality control is included in the data output file but receive an Assay warning. Data from these assays should be treated with caution.";
                printTask.Add(new PrintItem(type: PrintItems.Line, content: qualityControlParagraph));

                printTask.Add(new PrintItem(header: "2.1 Summary of Quality Control of samples", type: PrintItems.Table, content: qcSummaryTable));
                printTask.Add(new PrintItem(header: "2.2 Summary of Quality Control of assays", type: PrintItems.Table, content: assayQcSummaryTable));

                qualityControlParagraph =
                    "The Intra- and Inter-CVs reported below are based on the Control samples that are analyzed on each plate. For Focus panels with absolute quantification calculations are made using the calculated concentration values within limits of quantification in pg/mL. For Focus panels with relative quantification calculations are made using linear NPX- values above LOD. Average %CV for all assays in a panel is presented in section 2.3.1. The number of assays with CVs within defined intervals are presented in sections 2.3.2 and 2.3.3.";

                // A heading-only item for 2.3, followed by its paragraph as a separate Line item.
                printTask.Add(new PrintItem(header: "2.3 Intra- and Inter-Assay Coefficient of Variance (%CV)"));
                printTask.Add(new PrintItem(type: PrintItems.Line, content: qualityControlParagraph));

                // The average and intra sections print tables unless both counters equal the panel
                // count.
                if (interNAs != allPanels.Count || intraNAs != allPanels.Count)
                {
                    printTask.Add(new PrintItem(header: "2.3.1 Average %CV", type: PrintItems.Table, content: averageCvTable));
                }
                else
                {
                    printTask.Add(new PrintItem(header: "2.3.1 Average %CV", type: PrintItems.Line, content: "Not applicable."));
                }

                if (interNAs != allPanels.Count || intraNAs != allPanels.Count)
                {
                    printTask.Add(new PrintItem(header: "2.3.2 Intra-Assay %CV Distribution", type: PrintItems.Table, content: intraCvDistributionTable, subHeader: "No. of proteins with %CV within defined intervals"));
                }
                else
                {
                    printTask.Add(new PrintItem(header: "2.3.2 Intra-Assay %CV Distribution", type: PrintItems.Line, content: "Not applicable."));
                }

                printTask.Add(new PrintItem(type: PrintItems.SmallLine, content: "* Assays where CV is not possible to calculate"));

                // The inter table also needs at least one numeric inter average and more than one
                // used plate in the report.
                if ((interNAs != allPanels.Count || intraNAs != allPanels.Count) && numberOfPanels > 0 && usedPlates.Count > 1)
                {
                    printTask.Add(new PrintItem(header: "2.3.3 Inter-Assay %CV Distribution", type: PrintItems.Table, content: interCvDistributionTable, subHeader: "No. of proteins with %CV within defined intervals"));
                }
                else
                {
                    printTask.Add(new PrintItem(header: "2.3.3 Inter-Assay %CV Distribution", type: PrintItems.Line, content: "Not applicable."));
                }

                printTask.Add(new PrintItem(type: PrintItems.SmallLine, content: "* Assays where CV is not possible to calculate"));

                // A NoPageBreak item carrying the section 3 heading.
                printTask.Add(new PrintItem(header: "3. Protein detection results", type: PrintItems.NoPageBreak));

                qualityControlParagraph = "For absolute quantification number of proteins detected within LOQ in >50% of samples are presented in the table below. For relative quantification number of proteins above LOD detected in >75% of samples are presented.";
                printTask.Add(new PrintItem(type: PrintItems.Line, content: qualityControlParagraph));

                // The detected-proteins table has one row per sorted panel.
                printTask.Add(new PrintItem(header: "3.1 Number of proteins detected", type: PrintItems.Table, content: detectedProteinsTable));
                qualityControlParagraph = "The detectability and protein levels may vary depending on different pathological conditions, sample matrices, or sample preparation methods";
                printTask.Add(new PrintItem(type: PrintItems.SmallLine, content: qualityControlParagraph));

                qualityControlParagraph = "Data is reported in standard units (pg/mL) and/or as Normalized Protein eXpression (NPX) values.";
                // Data output is split into absolute (3.2.1) and relative (3.2.2) subsections,
                // each a heading-only item followed by text items.
                printTask.Add(new PrintItem(header: "3.2 Data output"));
                printTask.Add(new PrintItem(type: PrintItems.Line, content: qualityControlParagraph));

                qualityControlParagraph = "A four-parameter logistic (4PL) curve is generated for the standard curve during the product development. The 4-PL curve is used to calculate the concentration corresponding to the measured NPX values in analyzed samples in each run. Within limits of quantification (LOQ) the 4-PL fitting describes the standard curve well with high precision and accuracy and the concentration can be correctly estimated. Outside LOQ the precision and accuracy of the 4-PL fitting decreases. The lower and upper limits of quantification (LLOQ and ULOQ) for each assay are defined during the development of the panel. Limit of detection (LOD) for each plate is defined as three fixed standard deviations above average for the negative controls and is indicated as \"Plate LOD\" in the results file.";
                printTask.Add(new PrintItem(header: "3.2.1 Data output for absolute quantification"));
                printTask.Add(new PrintItem(type: PrintItems.Line, content: qualityControlParagraph));

                var dataList = new List<KeyValuePair<string, string>>
                                   {
                                       new KeyValuePair<string, string>(
                                           "•",
                                           "Data between LLOQ and ULOQ is reported as pg/mL value."),
                                       new KeyValuePair<string, string>(
                                           "•",
                                           "Data >ULOQ is indicated as >ULOQ . Values above ULOQ are not reported in pg/mL due\nto high risk of misinterpreting hooking data."),
                                        new KeyValuePair<string, string>(
                                           "•",
                                           "Data below LLOQ is presented in pg/mL value. Values below LLOQ should be treated\nwith caution due to decreased precision and accuracy in the lower range and should not be used for\nindividual comparison to reference values."),
                                       new KeyValuePair<string, string>(
                                           "•",
                                           "Data below lowest fitting parameter in the 4PL curve fit model cannot be calculated and is indicated as NaN."),
                                       new KeyValuePair<string, string>(
                                           "•",
                                           "Samples and assays that do not pass QC are indicated with QC warning in the data file\nand should be treated with caution."),
                                       new KeyValuePair<string, string>(
                                           "•",
                                           "Failed data points (either because of assay failure, sample failure or chip failure) are indicated as No data."),
                                       new KeyValuePair<string, string>(
                                           "•",
                                           "For each plate and assay, values for LOD, LLOQ and ULOQ as well as \"Assay warning\" (with results\nfor assay QC) are presented together with the data for the samples.")
                                   };

                printTask.Add(new PrintItem(type: PrintItems.KeyValue, content: dataList));
                printTask.Add(new PrintItem(type: PrintItems.Space));

                qualityControlParagraph = "Data is presented in concentration unit or as NPX values in a separate results file. NPX is Lorlemex's relative protein quantification unit on log2 scale.";
                printTask.Add(new PrintItem(header: "3.2.2 Data output for relative quantification"));
                printTask.Add(new PrintItem(type: PrintItems.Line, content: qualityControlParagraph));

                qualityControlParagraph = "The NPX values are presented in a separate data file. Data points for samples that did not pass QC are indicated with QC warning. Data values for measurements below limit of detection are reported in the file. The plate Limit of detection (plate LOD) is defined as three fixed standard deviations above average for the negative controls, and is included in the results file.";
                printTask.Add(new PrintItem(type: PrintItems.Line, content: qualityControlParagraph));

                qualityControlParagraph = "The data will be presented in a separate file as follows:";
                printTask.Add(new PrintItem(type: PrintItems.Line, content: qualityControlParagraph));

                dataList = new List<KeyValuePair<string, string>>
                               {
                                   new KeyValuePair<string, string>("•", "NPX values"),
                                   new KeyValuePair<string, string>(
                                       "•",
                                       "Data for samples and assays that did not pass QC are indicated with QC warning. Data from samples and\nassays that do not pass QC should be treated with caution."),
                                   new KeyValuePair<string, string>("•", "Plate LOD value for each assay is included in the file.")
                               };

                printTask.Add(new PrintItem(type: PrintItems.KeyValue, content: dataList));
                printTask.Add(new PrintItem(type: PrintItems.Space));

                // Section 4 is always printed, possibly with headers only.
                printTask.Add(new PrintItem(header: "4. Samples that did not pass QC", type: PrintItems.Table, content: samplesNotPassedTable));

                // Section 5 and its reason tables appear only when at least one table has rows.
                // Otherwise a "-" line is added.
                if (failedSamplesReasonTable[0].Count > 1
                    || failedAssaysReasonTable[0].Count > 1
                    || failedDataPointReasonTable[0].Count > 1)
                {
                    printTask.Add(
                        new PrintItem(
                            header: "5. Observed deviations",
                            type: PrintItems.Line,
                            content: "Data for failed samples/assays is set to \"No data\" in the results output file in Focus panel with absolute quantification and as empty cells for relative quantification. Assays which did not pass QC are\nindicated with Assay warning in the results output file."));

                    if (failedSamplesReasonTable[0].Count > 1)
                    {
                        printTask.Add(new PrintItem(type: PrintItems.Table, content: failedSamplesReasonTable));
                    }

                    if (failedAssaysReasonTable[0].Count > 1)
                    {
                        printTask.Add(new PrintItem(type: PrintItems.Table, content: failedAssaysReasonTable));
                    }

                    if (failedDataPointReasonTable[0].Count > 1)
                    {
                        printTask.Add(new PrintItem(type: PrintItems.Table, content: failedDataPointReasonTable));
                    }
                }
                else
                {
                    printTask.Add(new PrintItem(type: PrintItems.Line, content: "-"));
                }
            }
            catch (Exception ex)
            {
                // Only the message of the caught exception is carried into the new Exception.
                throw new Exception("Could not print report: \n" + ex.Message);
            }

            return printTask;
        }


        // Not Used
        private static IEnumerable<PrintItem> NumberOfProteinsDetectedSection(NgsContent content)
        {
            // Four columns, each with a header. Each NumberOfProteins entry adds one already
            // formatted cell to every column.
            List<List<string>> table = new List<List<string>>
                                   {
                                       new List<string> { "Lorlemex Panel" },
                                       new List<string> { "No. of detected\nproteins / Total no. of\nproteins" },
                                       new List<string> { "Detected proteins\n(%)" },
                                       new List<string> { "Expected\ndetectability in EDTA\nplasma* (%)" }
                                   };
            foreach (var numberOfProteins in content.NumberOfProteins)
            {
                table[0].Add(numberOfProteins.Panel);
                table[1].Add(numberOfProteins.RatioDetectedProteins);
                table[2].Add(numberOfProteins.DetectedProteinsPercent);
                table[3].Add(numberOfProteins.ExpectedDetectability);
            }

            // The table item followed by its expected-detectability footnote.
            List<PrintItem> outputList = new List<PrintItem>
                                         {
                                             new PrintItem(header: "3.1 Number of proteins detected in >50% of the samples", type: PrintItems.Table, content: table),
                                             new PrintItem(type: PrintItems.SmallLine, content: "*The expected detectability is based on EDTA plasma from healthy donors. These values are intended as guidelines only and protein levels may vary depending on different pathological conditions, sample matrices, or sample preparation methods.")
                                         };

            return outputList;
        }

        // Not used
        private static PrintItem ProteinDetectionResultsSection()
        {
            // A heading-only item for section 3.
            return new PrintItem("3. Protein detection results", PrintItems.NoPageBreak);
        }

        // Not used
        private static List<PrintItem> IntraAssayPercentCVDistributionSection(NgsContent content)
        {
            // Six columns: the panel plus the five intra intervals, filled field by field from
            // IntraDistribution.
            var intraDistTable = new List<List<string>>
                            {
                                new List<string> { "Lorlemex Panel" },
                                new List<string> { "<5%" },
                                new List<string> { "≥5-<10%" },
                                new List<string> { "≥10-<15%" },
                                new List<string> { "≥15%" },
                                new List<string> { "N/A*" }
                            };

            foreach (var d in content.CoefficientOfVariance)
            {
                intraDistTable[0].Add(d.Panel);
                intraDistTable[1].Add(d.IntraDistribution.LessThan5);
                intraDistTable[2].Add(d.IntraDistribution.Between5And10);
                intraDistTable[3].Add(d.IntraDistribution.Between10And15);
                intraDistTable[4].Add(d.IntraDistribution.MoreThan15);
                intraDistTable[5].Add(d.IntraDistribution.NotPossibleToCalculate);
            }

            List<PrintItem> outputList = new List<PrintItem>
                                         {
                                             new PrintItem("2.2.2 Intra-assay %CV distribution", PrintItems.Table, intraDistTable),
                                             new PrintItem(type: PrintItems.SmallLine, content: "*Assays where CV is not possible to calculate")
                                         };

            return outputList;
        }

        // Not used
        private static List<PrintItem> InterAssayPercentCVDistributionSection(NgsContent content)
        {
            // Six columns: the panel plus the five inter intervals, filled from InterDistribution.
            var interDistTable = new List<List<string>>
                            {
                                new List<string> { "Lorlemex Panel" },
                                new List<string> { "<10%" },
                                new List<string> { "≥10-<20%" },
                                new List<string> { "≥20-<30%" },
                                new List<string> { "≥30%" },
                                new List<string> { "N/A*" }
                            };

            foreach (var d in content.CoefficientOfVariance)
            {
                interDistTable[0].Add(d.Panel);
                interDistTable[1].Add(d.InterDistribution.LessThan10);
                interDistTable[2].Add(d.InterDistribution.Between10And20);
                interDistTable[3].Add(d.InterDistribution.Between20And30);
                interDistTable[4].Add(d.InterDistribution.MoreThan30);
                interDistTable[5].Add(d.InterDistribution.NotPossibleToCalculate);
            }

            List<PrintItem> outputList = new List<PrintItem>
                                         {
                                             new PrintItem("2.2.3 Inter-assay %CV distribution", PrintItems.Table, interDistTable),
                                             new PrintItem(type: PrintItems.SmallLine, content: "*Assays where CV is not possible to calculate")
                                         };

            return outputList;
        }

        // Not used
        private static PrintItem AveragePercentCvSection(NgsContent content)
        {
            // Three columns: the panel plus the intra and inter averages, as strings from each
            // CoefficientOfVariance entry.
            var averageCvTable = new List<List<string>>
                                        {
                                            new List<string> { "Lorlemex Panel" },
                                            new List<string> { "Intra-assay %CV" },
                                            new List<string> { "Inter-assay %CV" }
                                        };

            foreach (var cv in content.CoefficientOfVariance)
            {
                averageCvTable[0].Add(cv.Panel);
                averageCvTable[1].Add(cv.IntraAssayCv);
                averageCvTable[2].Add(cv.InterAssayCv);
            }

            return new PrintItem("2.2.1 Average %CV", PrintItems.Table, averageCvTable);
        }

        // Not used
        private static PrintItem IntraAndInterCVsSection()
        {
            // Fixed paragraph text for section 2.2, put together from four string literals.
            var intraInterParagraph =
                        "Intra - and inter - CVs are based on the Sample Controls(pooled plasma samples)"
                        + " included on each sample plate. Calculations are made for each assay using NPX - values."
                        + "Average % CV for all assays on a panel is presented in section 2.2.1."
                        + "The number of assays with CVs within defined intervals are presented in section 2.2.2.";

            return new PrintItem("2.2 Intra - and Inter - assay Coefficient of Variance(% CV)", PrintItems.Line, intraInterParagraph);
        }

        // Not used
        private static PrintItem QcSummarySection(NgsContent content)
        {
            // One row per QcSummaries entry: panel, passed ratio and percentage.
            var qcSummaryTable = new List<List<string>>
                                     {
                                         new List<string> { "Lorlemex Panel" },
                                         new List<string> { "No. of samples that passed\nQC / Total no. of samples" },
                                         new List<string> { "Passed samples (%)" }
                                     };

            foreach (var sample in content.QcSummaries)
            {
                qcSummaryTable[0].Add(sample.Panel);
                qcSummaryTable[1].Add(sample.RatioPassed);
                qcSummaryTable[2].Add(sample.PassedPercent);
            }

            return new PrintItem("2.1 QC summary", PrintItems.Table, qcSummaryTable);
        }

        // Not used
        private static PrintItem PageBreak()
        {
            // An item of type PageBreak with no heading or content.
            return new PrintItem(type: PrintItems.PageBreak);
        }

        // Not used
        private static IEnumerable<PrintItem> QualityControlSection()
        {
            // Paragraphs and a three-item criteria list. The superscript marker in criterion 1
            // refers to footnoteText1.
            var qualityControlParagraph =
                "Three internal controls are added to each sample, the Incubation control, the Extension "
                + "Control and the Amplification control.The Extension Control is used for the generation of "
                + "the NPX values. The Incubation Control and the Amplification Control are used to "
                + "monitor the quality of assay performance, as well as the quality of individual samples.";

            var qualityControlParagraph2 =
                "Three external controls are included in each run, the Plate Control (healthy pooled plasma), "
                + "Sample Control (healthy pooled plasma) and Negative Control.The Plate Control is used for data normalization, "
                + "the Sample Control is used to assess potential variation between runs and plates, and the Negative Control is used to calculate "
                + "Limit of Detection for each assay and to assess potential contamination of assays.";

            var qualityControlParagraph3 = "The following parameters are evaluated in the Quality Control(QC) :";

            var qcList = new List<KeyValuePair<string, string>>
                             {
                                 new KeyValuePair<string, string>(
                                     "1.",
                                     $"The average matched counts{superscriptOne} for each sample." + "To pass QC, there should be at least 500 counts, otherwise\n"
                                                                    + "the sample receives a QC warning status."),
                                 new KeyValuePair<string, string>(
                                     "2.",
                                     "The deviation from the median value of the Incubation- and Amplification Controls for each individual\n"
                                                                + "sample.To pass QC, the deviation should not exceed +/-0.3 NPX for either of the internal controls,\n"
                                                                + "otherwise the sample will receive a QC warning status."),
                                 new KeyValuePair<string, string>(
                                     "3.",
                                     "The deviation of the median value of the Negative Controls from a predefined value set for each assay. To\n"
                                                                + "pass QC, the deviation of the median of the Negative Controls must be ≤5 standard deviations from the set\n"
                                                                + "predefined value, otherwise the assay will receive a warning status.")
                             };

            // The footnote begins with the same superscript marker as criterion 1.
            var footnoteText1 = $"{superscriptOne}The number of reads for each specific combination of sample and assay";

            var footnoteText = "All samples included in the project are presented in the data output file. Samples that do not "
                               + "pass the QC are indicated with “WARN” in columns named \"QC_warning\".Data points from samples "
                               + "that do not pass QC should be treated with caution.Samples that are failed are indicated with "
                               + "FAIL in the column named \"QC_warning\". Data points from failed samples are not included in "
                               + "the results file, the cells in the NPX column are empty. Assays that do not pass the QC are indicated"
                               + " with WARN in the column named “Assay_warning”. Data points from assays that do not pass QC should "
                               + "be treated with caution.";

            // The items appear in this order: heading with the first paragraph, the second and
            // third paragraphs, the criteria, the footnote and the closing text.
            List<PrintItem> outputList = new List<PrintItem>
                                         {
                                             new PrintItem(
                                                 header: "2. Quality control",
                                                 type: PrintItems.Line,
                                                 content: qualityControlParagraph),
                                             new PrintItem(
                                                 type: PrintItems.Line,
                                                 content: qualityControlParagraph2),
                                             new PrintItem(
                                                 type: PrintItems.Line,
                                                 content: qualityControlParagraph3),
                                             new PrintItem(
                                                 type: PrintItems.KeyValue,
                                                 content: qcList),
                                             new PrintItem(
                                                 type: PrintItems.SmallLine,
                                                 content: footnoteText1),
                                             new PrintItem(
                                                 type: PrintItems.Line,
                                                 content: footnoteText)
                                         };
            return outputList;
        }

        // Not used
        private static PrintItem ProjectSpecificCommentsSection(NgsContent coaContent)
        {
            // Always numbered 1.2, whether or not a sample-type section is present.
            return new PrintItem(
                "1.2 Project specific comments", PrintItems.Line, coaContent.Comments);
        }

        private static PrintItem SampleTypeSection(NgsContent coaContent)
        {
            // Always numbered 1.1 and takes its text from the content's SampleType.
            return new PrintItem("1.1 Sample type", PrintItems.Line, coaContent.SampleType);
        }

        private static PrintItem DataOutputSection()
        {
            // Fixed text for section 3.2 describing NPX values measured with sequencing readout.
            var dataOutput =
                "Data is presented as NPX (Normalized Protein eXpression) values. NPX is Lorlemex’s relative protein quantification " +
                "unit on log2 scale. NPX values are calculated from the number of matched counts, using NGS " +
                "(Next Generation Sequencing) as readout. Data values for measurements below limit of " +
                "detection (LOD) are reported for all samples.";

            return new PrintItem(header: "3.2 Data output", type: PrintItems.Line, content: dataOutput);
        }

        private static PrintItem ProjectInformationSection(NgsContent content)
        {
            // Unlike the builders' tables, each inner list here is a label followed by one value.
            // The normalisation method gets " normalization" appended.
            List<List<string>> table = new List<List<string>>
                                   {
                                       new List<string> { "No. of samples", content.NumberOfSamples },
                                       new List<string> { "No. of plates", Convert.ToString(content.NumberOfPlates) },
                                       new List<string> { "Normalization method", content.NormalizationMethod + " normalization" }
                                   };
            return new PrintItem("1. Project information", PrintItems.Table, table);
        }

        // Not used
        private static PrintItem CoverPage(string header, Project project)
        {
            // Same cover-page item as the builders add, but with a caller-given heading.
            return new PrintItem(header: header, type: PrintItems.CoverPage, content: CreateProjectInformationDictionary(project));
        }

        private static List<List<string>> CreateFailedDataPointsTable()
        {
            // New lists on every call, so each builder fills its own data-point table.
            List<List<string>> failedDataPointReasonTable = new List<List<string>>
                                                            {
                                                                new List<string>
                                                                {
                                                                    "Datapoint"
                                                                },
                                                                new List<string>
                                                                {
                                                                    "Plate"
                                                                },
                                                                new List<string>
                                                                {
                                                                    "Reason"
                                                                }
            };
            return failedDataPointReasonTable;
        }

        private static Dictionary<string, string> CreateProjectInformationDictionary(Project project)
        {
            // The keys are the fixed placeholders carried by the cover-page item, and the values
            // come directly from project properties. All nine keys differ, so the initializer's
            // Add calls do not collide.
            return new Dictionary<string, string>()
            {
                { "BDM", project.BusinessDeveloperManagerName },
                { "BDM_MAIL", project.BusinessDeveloperManagerEmail },
                { "LAB", project.AnalysisLabName },
                { "LAB_MAIL", project.AnalysisLabEmail },
                { "PROJECT", project.Name },
                { "CUSTOMER", project.CustomerName },
                { "CUSTOMER_MAIL", project.CustomerEmail },
                { "PERFORMED_BY", project.PerformedBy },
                { "REVIEWER", project.Reviewer }
            };
        }

        #endregion
    }
}
