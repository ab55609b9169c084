/*
 * Converts a loaded project's plates, samples, data points and signal summaries into view-model
 * objects through extension methods. GetRunVMsFromOlink maps each plate through GetRunVMFromOlink.
 * That method fills the plate-level fields, derives the replicate name lists, the LOD values and
 * the QC criteria rows, and then maps every sorted sample with GetSampleVMFromOlink.
 * GetSampleVMFromOlink in turn maps data points with GetDataPointVMFromOnlink when asked to.
 * Non-finite numbers are replaced by fallback values through GetValidValue. Sample annotations
 * come from the plate's sample manifest, matched by well column and row.
 */
using Pelmemex.Blackberry.Helpers;
using Pelmemex.Blackberry.ViewModels;
using PrilaLix;
using PrilaLix.Common;
using PrilaLix.DataModel;
using System.Collections.Generic;
using System.Linq;
namespace Pelmemex.Blackberry.Translation
{
    public static class RunTranslator
    {
        /// <summary>
        /// Returns an empty list when no plate has the given name, and uses only the first plate
        /// when several share it. This path passes true for includeDatapoints, while
        /// GetRunVMFromOlink takes it as a flag.
        /// </summary>
        public static IEnumerable<SampleVM> GetSampleVMsFromOlink(this Project proj, string plateName)
        {
            List<SampleVM> ret = new List<SampleVM>();

            Plate plate = proj.Plates.FirstOrDefault(x => x.Name == plateName);

            if (plate != null)
            {
                // The manifest is null when none matches the plate's GUID; GetSampleVMFromOlink
                // then skips annotations.
                SamplePlateManifest manifest = proj.SamplePlateManifests.FirstOrDefault(x => x.GUID == plate.SamplePlateManifestGUID);
                foreach (Sample sample in plate.GetSortedSamples(proj.SortSamplesByRow)) ret.Add(sample.GetSampleVMFromOlink(manifest, true, proj.IsRnD));
            }
            return ret;
        }

        private static SampleVM GetSampleVMFromOlink(this Sample sample, SamplePlateManifest manifest, bool includeDatapoints, bool isRnd)
        {
            SampleVM ret = new SampleVM();
            ret.Guid = sample.GUID;
            ret.Name = sample.Name;
            ret.OriginalName = sample.OriginalName;
            ret.SampleType = sample.Type.TypeName;
            ret.Flagged = sample.Flagged;
            ret.RemovedFlagged = sample.RemovedFlagged;
            ret.UserFailed = sample.UserFailed;

            // Each listed control type gets a short ID. NotUsed gets an empty string, and every
            // other type, ordinary samples included, falls through to "S".
            if (sample.Type == SampleType.IPC) ret.Id = "IPC";
            else if (sample.Type == SampleType.NegCtrl) ret.Id = "Neg";
            else if (sample.Type == SampleType.Control) ret.Id = "CS";
            else if (sample.Type == SampleType.Control1) ret.Id = "CS1";
            else if (sample.Type == SampleType.Control2) ret.Id = "CS2";
            else if (sample.Type == SampleType.Control3) ret.Id = "CS3";
            else if (sample.Type == SampleType.Control4) ret.Id = "CS4";
            else if (sample.Type == SampleType.ReferenceControl) ret.Id = "Ref";
            else if (sample.Type == SampleType.NotUsed) ret.Id = "";
            else ret.Id = "S";

            ret.PlateColumn = sample.PlatePosition.Column;
            ret.PlateRow = sample.PlatePosition.Row;
            ret.PlateWell = sample.PlatePosition.WellId;
            ret.ChipChamber = sample.IFCChamberIndex;
            ret.IFCInlet = sample.IFCInlet;
            ret.Failed = sample.Failed;
            ret.FailedReason = sample.FailedReason;

            // Data points are copied only when requested and present; otherwise ret.DataPoints is
            // left untouched.
            if (includeDatapoints && sample.Datapoints != null)
            {
                // One settings object is shared by all data points of this sample, fixing two
                // decimal places and the current number format.
                DisplaySettings ds = new DisplaySettings()
                {
                    DecimalPrecision = 2,
                    NumberFormatInfo = Common.NumberFormatInfoCurrent(),
                    IsRnD = isRnd
                };

                // Ordering by the assay's Index rather than by the dictionary key yields the data
                // points in assay order.
                foreach (KeyValuePair<int, DataPoint> kvp in sample.Datapoints.OrderBy(x => x.Value.Assay.Index))
                    ret.DataPoints.Add(kvp.Value.GetDataPointVMFromOnlink(ds));
            }

            if (manifest != null)
            {
                // The first definition at the same column and row wins; with no match, Annotations
                // keeps its default.
                SampleManifestAnnotation man = manifest.SampleDefinitions.FirstOrDefault(x => x.WellColumn == sample.PlatePosition.Column && x.WellRow == sample.PlatePosition.Row);

                if (man != null) ret.Annotations = man.CustomAnnotations;
            }

            return ret;
        }

        /// <summary>
        /// Returns checkval when it is finite, else fallbackval. Example: NaN with fallback -999
        /// gives -999, while 3.5 gives 3.5.
        /// </summary>
        private static double GetValidValue(double checkval, double fallbackval)
        {
            if (!double.IsNaN(checkval) && !double.IsInfinity(checkval)) return checkval; else return fallbackval;
        }

        private static DataPointVM GetDataPointVMFromOnlink(this DataPoint dp, DisplaySettings displaySettings)
        {
            DataPointVM ret = new DataPointVM();

            // The assay index is stored one-based, so index 0 becomes 1. Without an assay,
            // AssayIndex keeps its default.
            if (dp.Assay != null) ret.AssayIndex = dp.Assay.Index + 1;

            // NaN or infinite raw values become -999 here and in the other numeric fields below.
            ret.CtValue = GetValidValue(dp.CtValue, -999);
            ret.MedianCorrectedNPX = GetValidValue(dp.MedianCorrectedNPX, -999);
            ret.NpxValue = GetValidValue(dp.NpxValue, -999);
            ret.LODStatus = dp.LODStatus();
            ret.Failed = dp.Failed;
            ret.FailedReason = dp.FailedReason;
            ret.AssayFailed = dp.AssayFailed;
            ret.AssayFlagged = dp.AssayFlagged;
            ret.Flagged = dp.Flagged;
            ret.LinearNpxValue = GetValidValue(dp.LinearNPXValue, -999);
            ret.QuantifiedValue = GetValidValue(dp.QuantifiedValue, -999);
            ret.Guid = dp.GUID;
            ret.AmplificationCurve = dp.AmplificationCurve;
            ret.UserFailed = dp.UserFailed;

            ret.NpxDisplayValue = dp.GetNpxDisplayValue(displaySettings);
            ret.QuantifiedDisplayValue = dp.GetQuantifiedDisplayValue(displaySettings);
            ret.NpxLinearDisplayValue = dp.GetNpxLinearDisplayValue(displaySettings);
            ret.CtDisplayValue = dp.GetCtDisplayValue(displaySettings);

            // IntensityValue1 takes the fifth raw value, so it needs at least five entries.
            // IntensityValue2 takes the last entry. A list of exactly five entries therefore sets
            // both from index 4.
            if (dp.RawData != null && dp.RawData.Count > 4) ret.IntensityValue1 = dp.RawData[4];
            if (dp.RawData != null && dp.RawData.Count > 0) ret.IntensityValue2 = dp.RawData.Last();

            return ret;
        }

        /// <summary>
        /// Builds one plate's run view model; project supplies panel type, sorting, manifests,
        /// selected QC controls and the other plates used for replicate detection.
        /// </summary>
        public static RunVM GetRunVMFromOlink(this Plate plate, Project project, bool includeDatapoints)
        {
            RunVM ret = new RunVM
            {
                Guid = plate.GUID,
                PlateManifestGuid = plate.SamplePlateManifestGUID,
                PlateManifestName = plate.SamplePlateManifestName,
                PlateLayoutGuid = plate.SamplePlateLayoutGUID,
                Name = plate.Name,
                RerunOfName = plate.RerunOfName,
                PanelLotID = plate.PanelLotID,
                ChipBarcode = plate.ChipBarcode,
                PanelName = plate.Panel.Name,
                PlateType = plate.PlateType.ToString(),
                QcFailed = plate.QCFailed,
                QcFailedReason = plate.QCFailedReason,
                Panel = plate.Panel.GetPanelVMFromOlink(project),
                ChipRun = plate.GetChipRunVMFromOlink(),
                QcReviewComplete = plate.QCReviewComplete,
                QcReviewCompletedBy = plate.QCReviewCompletedBy,
                NormalizationMethod = plate.NormalisationMethod.ToString(),
                AssayIFCChambers = plate.AssayIFCChambers,
                ReagentPlateName = plate.ReagentPlateName,
                ReagentPlateBarcode = plate.ReagentPlateBarcode,
                ReviewComments = plate.ReviewComments,
                SamplePlateLotID = plate.SamplePlateLotID,
                SamplePlateBarcode = plate.SamplePlateBarcode,
                SampleFootprint = plate.GetSampleFootprint(),
                PlateError = plate.PlateError,
                PlateErrored = plate.PlateErrored,
                PlateWarning = plate.GetPlateWarning()
            };

            // A signal summary is only built for FlexFootprint projects, and only when the plate
            // has one.
            if (project.PanelType == PanelType.FlexFootprint && plate.Signal != null) ret.Signal = GetSignalVMFromOlink(plate);

            // QC control rows are only filled for Focus panels. Selected controls are looked up
            // by the upper-cased panel short name.
            if (plate.Panel.PanelType == PanelType.Focus)
            {
                ret.QcControlRows = PlateHelper.FocusQCContolDataForTable(plate, project);

                // The ContainsKey check avoids the KeyNotFoundException the indexer throws for
                // panels with no selected control.
                if (project.SelectedQCControls.ContainsKey(plate.Panel.ShortName.ToUpper()))
                {
                    ret.QCControl = project.SelectedQCControls[plate.Panel.ShortName.ToUpper()].GetQCControlInfoVMFromOlink();
                }
            }

            // Collects the original names of ordinary samples on other plates of the same panel;
            // the current plate is excluded by GUID.
            var existingSampleNames = project.Plates
                .Where(x => x.GUID != plate.GUID && x.Panel.GUID == plate.Panel.GUID)
                .SelectMany(x => x.Samples.Values)
                .Where(x => x.Type == SampleType.Sample)
                .Select(x => x.OriginalName)
                .Distinct();

            // Keeps this plate's sample names that also occur in that set. Intersect yields
            // distinct names, so a name repeated on this plate appears once.
            ret.CrossPlateReplicates = plate.Samples.Values
                .Where(x => x.Type == SampleType.Sample)
                .Select(x => x.OriginalName)
                .Intersect(existingSampleNames).ToList();

            // Lists names that occur more than once on this plate. Example: samples named A, A and
            // B give [A].
            ret.SamplePlateReplicates = plate.Samples.Values
                .Where(x => x.Type == SampleType.Sample)
                .GroupBy(x => x.OriginalName)
                .Where(x => x.Count() > 1)
                .Select(x => x.Key).ToList();

            // Non-finite LOD values are stored as 0, not as the -999 used for data points.
            if (plate.LOD != null) foreach (var lod in plate.LOD) ret.Lod[lod.Key] = GetValidValue(lod.Value, 0);

            var manifest = project.SamplePlateManifests.FirstOrDefault(x => x.GUID == plate.SamplePlateManifestGUID);

            foreach (Sample s in plate.GetSortedSamples(project.SortSamplesByRow)) ret.Samples.Add(s.GetSampleVMFromOlink(manifest, includeDatapoints, project.IsRnD));

            // This is computed from all samples regardless of includeDatapoints, so it holds even
            // when Samples carry no data points.
            ret.HasAmplificationData = plate.Samples.Any(x => x.Value.Datapoints != null && x.Value.Datapoints.Any(y => y.Value.AmplificationCurve != null));

            if (plate.QCCriterias != null)
            {
                foreach (PrilaLix.QCCriteria c in plate.QCCriterias)
                {
                    // Recommended is empty when NaN. It is formatted in the invariant culture when
                    // the criterion's Type is double, otherwise by interpolation in the current
                    // culture. Example: 0.5 of type double gives "0.5" in any locale.
                    string recommended = !double.IsNaN(c.Recommended) ? c.Type == typeof(double) ? c.Recommended.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "" : $"{c.Recommended}" : string.Empty;

                    // PostfixResult is blanked when the formatted result is the text NaN, so no
                    // suffix follows it.
                    ret.QCCriterias.Add(new QCCriteriaVM
                    {
                        TooltipText = c.CriteriaDescription,
                        Name = c.Name,
                        Result = c.FormattedResult,
                        PrefixRecommendedValue = c.PrefixRecommendedValue,
                        PostfixResult = c.FormattedResult.Equals("NaN") ? "" : c.PostfixResult,
                        PostfixRecommendedValue = c.PostfixRecommendedValue,
                        Description = c.DescriptionShort,
                        Recommended = recommended,
                        Failed  = c.Failed,
                        AssayRelated = c.AssayRelated
                    });
                }
            }

            return ret;
        }

        public static IEnumerable<RunVM> GetRunVMsFromOlink(this Project proj, bool includeDatapoints)
        {
            return proj.GetRunVMsFromOlink(proj.Plates, includeDatapoints);
        }

        /// <summary>
        /// Plates are mapped in the order given; the project supplies settings and the cross-plate
        /// context for each.
        /// </summary>
        public static IEnumerable<RunVM> GetRunVMsFromOlink(this Project project, IEnumerable<Plate> plates, bool includeDatapoints)
        {
            List<RunVM> ret = new List<RunVM>();

            foreach (Plate p in plates) ret.Add(p.GetRunVMFromOlink(project, includeDatapoints));

            return ret;
        }
        /// <summary>
        /// Callers need a non-null plate.Signal; GetRunVMFromOlink checks this before calling.
        /// </summary>
        public static SignalVM GetSignalVMFromOlink(this Plate plate)
        {
            SignalVM ret = new SignalVM()
            {
                ExpectedSignals = plate.Signal.ExpectedSignals,
                CorrectDetectedSignals = plate.Signal.CorrectDetectedSignals,
                ExpectedNegSignals = plate.Signal.ExpectedNegSignals,
                CorrectDetectedNegSignals = plate.Signal.CorrectDetectedNegSignals,
                CorrectSignals = plate.Signal.CorrectSignals,
                CorrectNegSignals = plate.Signal.CorrectNegSignals,
                AssaySignals = plate.Signal.AssaySignals.GetAssaySignalVMsFromOlink()
            };
            return ret;
        }
        public static List<AssaySignalVM> GetAssaySignalVMsFromOlink(this List<AssaySignal> assaySignals)
        {
            var ret = new List<AssaySignalVM>();
            foreach (AssaySignal assaySignal in assaySignals)
            {
                var assaySignalVM = new AssaySignalVM();
                assaySignalVM.DetectedSignal = assaySignal.DetectedSignal;
                assaySignalVM.ExpectedSignal = assaySignal.ExpectedSignal;
                // A NaN mean Ct becomes an empty string; other values use ToString in the current
                // culture.
                assaySignalVM.MeanCtValue = double.IsNaN(assaySignal.MeanCtValue)
                    ? string.Empty
                    : assaySignal.MeanCtValue.ToString();
                assaySignalVM.AssayIndexName = assaySignal.AssayIndexName;
                ret.Add(assaySignalVM);
            }
            return ret;
        }
    }
}
