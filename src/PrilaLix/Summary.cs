/*
 * Builds per-panel report summaries of passing samples, detected proteins and
 * coefficient-of-variation distributions, all returned as preformatted strings. NgsContent keeps
 * distinct sample names, plate names and a map from panel name to PanelSummary, and its three
 * enumerable properties project each panel through the matching PanelSummary method. A
 * PanelSummary starts from the panel's full assay list and accumulates sample counts, measured and
 * detected tallies and NPX replicates through the constructor and later Aggregate calls. CV values
 * turn the spread of NPX replicates into a percentage: intra-assay within each assay and plate,
 * inter-assay across plates.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrilaLix
{
    public class NgsContent
    {
        /// <summary>
        /// A set, so a sample name added more than once counts once in NumberOfSamples.
        /// </summary>
        private readonly HashSet<string> _samples = new HashSet<string>();
        private readonly HashSet<string> _plates = new HashSet<string>();
        private readonly Dictionary<string, PanelSummary> _panels = new Dictionary<string, PanelSummary>();

        public string NumberOfSamples => Convert.ToString(_samples.Count);
        public int NumberOfPlates => _plates.Count;
        public string NormalizationMethod { get; }
        public string SampleType { get; }
        public string Comments { get; }

        /// <summary>
        /// ToList snapshots the panel entries; the projection is lazy, so each enumeration rebuilds
        /// the summaries from the counts current at that time.
        /// </summary>
        public IEnumerable<QcSummary> QcSummaries => _panels.ToList().Select(p => p.Value.AsQcSummary(p.Key));

        public IEnumerable<NumberOfProteinsDetected> NumberOfProteins =>
            _panels.ToList().Select(p => p.Value.AsNumberOfProteinsDetected(p.Key));

        /// <summary>
        /// The overall plate count decides whether inter-assay CV is computed at all.
        /// </summary>
        public IEnumerable<CoefficientOfVariance> CoefficientOfVariance =>
            _panels.ToList().Select(p => p.Value.AsCoefficientOfVariance(p.Key, _plates.Count));

        public NgsContent(string normalizationMethod, Project project)
        {
            NormalizationMethod = normalizationMethod;
            // A null or empty sample type, and a null or empty comment, both become "N/A".
            SampleType = string.IsNullOrEmpty(project.SampleType) ? "N/A" : project.SampleType;
            Comments = project.ReportComment?.Length > 0 ? project.ReportComment : "N/A";
        }

        public void AddSamples(IEnumerable<Sample> samples)
        {
            // Only samples whose type SampleRule.IsSample accepts are counted.
            foreach (var sample in samples.Where(s => SampleRule.IsSample(s.Type)))
                _samples.Add(sample.Name);
        }
    }

    public class PanelSummary
    {
        /// <summary>
        /// Keyed by every assay of the panel; both aggregation helpers drop names not already in
        /// this map, so later batches cannot add assays.
        /// </summary>
        private readonly Dictionary<string, AssayCounter> _totalNumberOfAssays;

        /// <summary>
        /// Raw NPX readings from every aggregated batch; the CV method filters by panel name, so
        /// readings of other panels are ignored.
        /// </summary>
        private readonly List<IntraAssay> _cvAssays;

        public int NumberOfSamples { get; private set; }
        public int NumberOfPassed { get; private set; }

        public PanelSummary(
            int numberOfSamples, int numberOfPassed,
            List<string> totalNumberOfAssays,
            List<string> detectedAssays,
            List<string> numberOfAssays,
            List<IntraAssay> cvAssays)
        {
            NumberOfSamples = numberOfSamples;
            NumberOfPassed = numberOfPassed;
            // Each assay starts at zero measured and zero detected; a duplicate name in the list
            // makes ToDictionary throw.
            _totalNumberOfAssays = totalNumberOfAssays.ToDictionary(a => a, _ => new AssayCounter { Total = 0, Detected = 0 });
            AggregateDetectedAssays(detectedAssays);
            AggregateAssays(numberOfAssays);
            // The caller's list object is kept as is, so later Aggregate calls append to that same
            // list.
            _cvAssays = cvAssays;
        }

        /// <summary>
        /// Adds another batch to the running sample, pass, assay and replicate totals.
        /// </summary>
        public void Aggregate(int numberOfSamples, int numberOfPassed, List<string> detectedAssays,
            List<string> numberOfAssays, List<IntraAssay> cvAssays)
        {
            NumberOfSamples += numberOfSamples;
            NumberOfPassed += numberOfPassed;
            AggregateDetectedAssays(detectedAssays);
            AggregateAssays(numberOfAssays);
            _cvAssays.AddRange(cvAssays);
        }

        private void AggregateDetectedAssays(List<string> detectedAssays)
        {
            foreach (var detectedAssay in detectedAssays)
            {
                if (_totalNumberOfAssays.ContainsKey(detectedAssay))
                {
                    var current = _totalNumberOfAssays[detectedAssay];
                    current.Detected++;
                    // AssayCounter is a struct, so the changed copy must be written back into the
                    // dictionary or the increment is lost.
                    _totalNumberOfAssays[detectedAssay] = current;
                }
            }
        }

        private void AggregateAssays(List<string> numberOfAssays)
        {
            foreach (var assay in numberOfAssays)
            {
                if (_totalNumberOfAssays.ContainsKey(assay))
                {
                    var current = _totalNumberOfAssays[assay];
                    current.Total++;
                    // Same write-back as for Detected, since the counter is a value copy.
                    _totalNumberOfAssays[assay] = current;
                }
            }
        }

        public QcSummary AsQcSummary(string panelName)
        {
            var ratioPassed = $"{NumberOfPassed} / {NumberOfSamples}";
            // Example: 45 passed of 48 gives "45 / 48" and 94 (93.75 rounded). Math.Round rounds
            // halves to even, so 62.5 becomes 62; with zero samples 0/0 is NaN and the text reads
            // NaN.
            var passedPercent = $"{Math.Round((double)NumberOfPassed / NumberOfSamples * 100, 0)}";

            return new QcSummary(AsExplorePanelName(panelName), ratioPassed, passedPercent);
        }

        public CoefficientOfVariance AsCoefficientOfVariance(string panelName, int numberOfPlates)
        {
            // One CV per assay and plate of this panel that has at least two replicates; single
            // readings add no value.
            var intraCv = _cvAssays
                .GroupBy(a => new { a.Id, a.PanelName, a.PlateName })
                .Where(group => group.Count() > 1 && group.Key.PanelName == panelName)
                .Select(group => CvValue(group.Select(g => g.Npx).ToArray()));

            var meanIntraCv = $"{Math.Round(Statistics.Mean(intraCv.ToArray()), 0)}";

            // Bins are half-open, so a CV of exactly 5 falls in 5–10 and exactly 15 in the top
            // bin.
            var lessThan5 = intraCv.Count(cv => cv < 5);
            var between5And10 = intraCv.Count(cv => cv is >= 5 and < 10);
            var between10And15 = intraCv.Count(cv => cv is >= 10 and < 15);
            var moreThan15 = intraCv.Count(cv => cv is >= 15);
            // Assays with fewer than two replicates on any plate add no CV value, so they fall
            // into this remainder. Each assay-plate group counts once, so the remainder is taken
            // over every assay on every plate of this panel.
            var platesInPanel = Math.Max(1, _cvAssays.Where(a => a.PanelName == panelName)
                .Select(a => a.PlateName).Distinct().Count());
            // Example: 92 assays on 2 plates with 150 binned CVs leaves 92 × 2 − 150 = 34 not
            // calculable; with no readings for the panel the plate count is taken as 1.
            var notPossibleToCalculate = _totalNumberOfAssays.Count * platesInPanel -
                                         lessThan5 - between5And10 - between10And15 - moreThan15;

            var intraDistribution = new IntraAssayPercentCVDistribution(panelName,
                lessThan5, between5And10, between10And15, moreThan15, notPossibleToCalculate);

            // With one plate or none, the inter-assay mean stays "N/A" and every inter-assay bin
            // is zero.
            var meanInterCv = "N/A";
            var noCalculationDistribution = new InterAssayPercentCVDistribution(panelName, 0, 0, 0, 0, 0);
            if (numberOfPlates > 1)
            {
                // Groups by assay across all plates, so every reading of an assay in this panel
                // feeds one inter-assay CV.
                var interCv = _cvAssays
                    .GroupBy(a => new { a.Id, a.PanelName })
                    .Where(group => group.Count() > 1 && group.Key.PanelName == panelName)
                    .Select(group => CvValue(group.Select(g => g.Npx).ToArray()));

                meanInterCv = $"{Math.Round(Statistics.Mean(interCv.ToArray()), 0)}";

                var lTen = interCv.Count(cv => cv < 10);
                var ten2Twenty = interCv.Count(cv => cv is >= 10 and < 20);
                var twenty2Thirty = interCv.Count(cv => cv is >= 20 and < 30);
                var moreThirty = interCv.Count(cv => cv >= 30);
                // Here the remainder is per assay, not per assay and plate, since each assay
                // yields at most one inter-assay value.
                var uncomputed = _totalNumberOfAssays.Count - lTen - ten2Twenty - twenty2Thirty - moreThirty;
                noCalculationDistribution =
                    new InterAssayPercentCVDistribution(panelName, lTen, ten2Twenty, twenty2Thirty, moreThirty,
                        uncomputed);
            }

            return new CoefficientOfVariance(AsExplorePanelName(panelName),
                meanIntraCv, meanInterCv, intraDistribution, noCalculationDistribution);
        }

        public NumberOfProteinsDetected AsNumberOfProteinsDetected(string panelName)
        {
            var detectedNumber = DetectedAssays();
            var ratioDetectedProteins = $"{detectedNumber} / {_totalNumberOfAssays.Count}";
            // Example: 80 detected of 92 gives "80 / 92" and 87 (86.96 rounded); with no assays
            // the division gives NaN.
            var detectedProteinsPercent =
                $"{Math.Round((double)detectedNumber / _totalNumberOfAssays.Count * 100, 0)}";

            return new NumberOfProteinsDetected(AsExplorePanelName(panelName),
                ratioDetectedProteins, detectedProteinsPercent);
        }

        private int DetectedAssays()
        {
            var detectedAssays = 0;
            foreach (var assay in _totalNumberOfAssays)
            {
                // Detected means detected in more than half the measurements: 4 of 6 counts, 3 of
                // 6 does not. Zero measured and zero detected gives NaN, which fails the test;
                // detections with zero measured give infinity, which passes.
                if ((double)assay.Value.Detected / assay.Value.Total > .5)
                    detectedAssays++;
            }

            return detectedAssays;
        }

        private string AsExplorePanelName(string panelName) => $"Explore 384 {panelName}";

        internal static double CvValue(double[] npxValues)
        {
            // Treats NPX as log2 values: ln 2 × standard deviation is the natural-log spread s,
            // and CV = 100·√(e^(s²) − 1). Example: a standard deviation of 0.1 gives s ≈ 0.0693
            // and a CV of about 6.9.
            var scaledStdDev = Math.Log(2) * Statistics.StdDev(npxValues);
            return 100 * Math.Sqrt(Math.Exp(scaledStdDev * scaledStdDev) - 1);
        }

        /// <summary>
        /// Total counts measurements and Detected counts detections for one assay.
        /// </summary>
        internal struct AssayCounter
        {
            internal int Total;
            internal int Detected;
        }
    }

    /// <summary>
    /// Immutable row of preformatted text for the QC table.
    /// </summary>
    public class QcSummary
    {
        public string Panel { get; }
        public string RatioPassed { get; }
        public string PassedPercent { get; }

        public QcSummary(string panelName, string ratioPassed, string passedPercent)
        {
            Panel = panelName;
            RatioPassed = ratioPassed;
            PassedPercent = passedPercent;
        }
    }

    public class CoefficientOfVariance
    {
        public string Panel { get; }
        public string IntraAssayCv { get; }
        public string InterAssayCv { get; }
        public IntraAssayPercentCVDistribution IntraDistribution { get; }
        public InterAssayPercentCVDistribution InterDistribution { get; }

        public CoefficientOfVariance(string panelName, string intraAssayPercentCv, string interAssayPercentCv,
            IntraAssayPercentCVDistribution intraDistribution, InterAssayPercentCVDistribution interDistribution)
        {
            Panel = panelName;
            IntraAssayCv = intraAssayPercentCv;
            InterAssayCv = interAssayPercentCv;
            IntraDistribution = intraDistribution;
            InterDistribution = interDistribution;
        }
    }

    public class IntraAssayPercentCVDistribution
    {
        public string Panel { get; }
        /// <summary>
        /// Counts are held as text ready for output; internal setters let other code in the
        /// assembly overwrite them.
        /// </summary>
        public string LessThan5 { get; internal set; }
        public string Between5And10 { get; internal set; }
        public string Between10And15 { get; internal set; }
        public string MoreThan15 { get; internal set; }
        public string NotPossibleToCalculate { get; internal set; }

        public IntraAssayPercentCVDistribution(string panelName, int lessThan5,
            int between5And10, int between10And15, int moreThan15,
            int notPossibleToCalculate)
        {
            Panel = panelName;
            LessThan5 = Convert.ToString(lessThan5);
            Between5And10 = Convert.ToString(between5And10);
            Between10And15 = Convert.ToString(between10And15);
            MoreThan15 = Convert.ToString(moreThan15);
            NotPossibleToCalculate = Convert.ToString(notPossibleToCalculate);
        }
    }

    public class InterAssayPercentCVDistribution
    {
        public string Panel { get; }
        /// <summary>
        /// Inter-assay bins are twice as wide as the intra-assay ones: under 10, 10–20, 20–30 and
        /// 30 or more.
        /// </summary>
        public string LessThan10 { get; internal set; }
        public string Between10And20 { get; internal set; }
        public string Between20And30 { get; internal set; }
        public string MoreThan30 { get; internal set; }
        public string NotPossibleToCalculate { get; internal set; }

        public InterAssayPercentCVDistribution(string panelName, int lessThan10,
            int between10And20, int between20And30, int moreThan30,
            int notPossibleToCalculate)
        {
            Panel = panelName;
            LessThan10 = Convert.ToString(lessThan10);
            Between10And20 = Convert.ToString(between10And20);
            Between20And30 = Convert.ToString(between20And30);
            MoreThan30 = Convert.ToString(moreThan30);
            NotPossibleToCalculate = Convert.ToString(notPossibleToCalculate);
        }
    }

    public class NumberOfProteinsDetected
    {
        public string Panel { get; }
        public string RatioDetectedProteins { get; }
        public string DetectedProteinsPercent { get; }
        /// <summary>
        /// Always "N/A"; no expected detectability is computed.
        /// </summary>
        public string ExpectedDetectability => "N/A";

        public NumberOfProteinsDetected(string panelName, string ratioDetectedProteins, string detectedProteinsPercent)
        {
            Panel = panelName;
            RatioDetectedProteins = ratioDetectedProteins;
            DetectedProteinsPercent = detectedProteinsPercent;
        }
    }

    /// <summary>
    /// One NPX reading of an assay on a plate; readings sharing Id, panel and plate are the
    /// replicates grouped for intra-assay CV.
    /// </summary>
    public class IntraAssay
    {
        public string Id { get; }
        public string PanelName { get; }
        public string PlateName { get; }
        public double Npx { get; }

        public IntraAssay(string shortName, string panelName, string plateName, double npxValue)
        {
            Id = shortName;
            PanelName = panelName;
            PlateName = plateName;
            Npx = npxValue;
        }
    }
}
