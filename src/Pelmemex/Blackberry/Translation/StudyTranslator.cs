/*
 * Builds a study view model, its event log and a sample dataset listing from a loaded project.
 * GetStudyVMFromOlink copies project metadata and settings, converts UTC times to local time,
 * gathers plate warnings, and derives counts and QC review progress from the plates. It also
 * changes the project itself: it sorts each sample manifest and clears StoreChipRunData.
 * GetSampleDatasetFromOlink walks the plates in parallel, gathers a row for each sample in the
 * project's dataset, and returns the rows ordered by run name.
 */
using Pelmemex.Blackberry.FileFormats;
using Pelmemex.Blackberry.ViewModels;
using PrilaLix;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Pelmemex.Blackberry.Translation
{
    public static class StudyTranslator
    {
        public static StudyVM GetStudyVMFromOlink(this Project proj, StudyFile archive)
        {
            // A null project yields null; a null archive only leaves FilePath null.
            if (proj == null) return null;

            StudyVM ret = new StudyVM
            {
                Guid = proj.GUID,
                IsPart11 = proj.IsPart11,
                IsSaved = proj.IsSaved,
                FilePath = archive?.FilePath,

                StudyName = proj.Name,
                PanelType = proj.PanelType,
                SampleType = proj.SampleType,
                CustomerName = proj.CustomerName,
                CustomerEmail = proj.CustomerEmail,
                AnalysisLabName = proj.AnalysisLabName,
                AnalysisLabEmail = proj.AnalysisLabEmail,
                BizDevManagerName = proj.BusinessDeveloperManagerName,
                BizDevManagerEmail = proj.BusinessDeveloperManagerEmail,
                Comments = proj.Comment,
                ReportComments = proj.ReportComment,
                ReviewerQC = proj.Reviewer,
                PerformerQC = proj.PerformedBy,

                ChipRuns = proj.GetChipRunVMFromOlink(),
                Events = proj.GetEventVMsFromOlink()
            };

            // Optional times stay unset when the project has none.
            if (proj.CreationTimeUTC.HasValue) ret.CreationTime = proj.CreationTimeUTC.Value.ToLocalTime();
            if (proj.ModificationTimeUTC.HasValue) ret.ModificationTime = proj.ModificationTimeUTC.Value.ToLocalTime();
            if (proj.ReportGenerationTimeUTC.HasValue) ret.ReportGenerationTime = proj.ReportGenerationTimeUTC.Value.ToLocalTime();

            // Distinct user names across all audit items.
            ret.Users = proj.AuditItems.Select(x => x.User.UserName).Distinct().ToList();

            ret.IsModified = proj.IsModified;
            ret.SuppressQC = proj.IgnoreQc;
            ret.SamplesRandomized = proj.RandomizedSamples;
            ret.DataDisplayNPX = proj.NPXDataDisplayOption.ToString();
            ret.DefaultNormalizationMethod = proj.DefaultNormalizationMethod.ToString();
            // Anonymization is taken to be on whenever the password checksum is non-blank.
            ret.SampleIDsAnonymized = !string.IsNullOrWhiteSpace(proj.AnonymizePasswordChecksum);
            ret.SortSamplesByRow = proj.SortSamplesByRow;
            ret.ValidNormalizationMethods = proj.ValidNormalizationMethods;

            StringBuilder plateWarnings = new StringBuilder();
            foreach (Plate p in proj.Plates)
            {
                // Warnings longer than one character are appended, one per line.
                if (p.GetPlateWarning().Length > 1)
                {
                    plateWarnings.AppendLine(p.GetPlateWarning());
                }
            }
            ret.ProjectWarnings = plateWarnings.ToString();

            ret.RunCount = proj.Plates.Count();
            if (ret.RunCount > 0)
            {
                // Progress is the floored percentage of plates whose QC review is complete.
                // Example: 2 of 3 gives 66.67, which is stored as 66. With no plates the else
                // branch gives 0 and avoids dividing by zero.
                double d = (double)proj.Plates.Count(x => x.QCReviewComplete) / (double)ret.RunCount * 100;
                ret.StudyProgress = (int)Math.Floor(d);
            }
            else
                ret.StudyProgress = 0;

            // Panels are counted by distinct panel GUID, and plates by distinct manifest GUID
            // across runs.
            ret.PanelCount = proj.Plates.Select(x => x.Panel.GUID).Distinct().Count();
            ret.PlateCount = proj.Plates.Select(x => x.SamplePlateManifestGUID).Distinct().Count();
            // Sorts the manifests in place, changing the project before they are handed to the
            // view model.
            proj.SamplePlateManifests.ForEach(x => x.SortSamples(proj.SortSamplesByRow));

            ret.SamplePlateManifests = proj.SamplePlateManifests;
            ret.SampleDataset = proj.SampleDataset;

            // Read before the reset below, so the returned model keeps the value that was set.
            ret.StoreChipRunData = proj.StoreChipRunData;
            proj.StoreChipRunData = false; //reset because use to toggle

            ret.NotifyNormalization = proj.NotifyNormalization;

            return ret;
        }

        public static IEnumerable<EventLogVM> GetEventVMsFromOlink(this Project proj)
        {
            // The query is lazy: it runs when enumerated and converts each timestamp to local time
            // then.
            return proj.AuditItems.Select(x => new EventLogVM { Event = x.AuditReason, TimeStamp = x.TimeStamp.ToLocalTime(), User = x.User.UserName });
        }

        public static IEnumerable<SampleDatasetVM> GetSampleDatasetFromOlink(this Project proj)
        {
            // Parallel.ForEach adds from several threads, so a ConcurrentBag collects the rows.
            // Its order is not fixed, which is why the result is sorted at the end.
            ConcurrentBag<SampleDatasetVM> ret = new ConcurrentBag<SampleDatasetVM>();
            Parallel.ForEach(proj.Plates, plate =>
            {
                // Only samples whose GUID is in the project's sample dataset are included.
                foreach (Sample sample in plate.Samples.Values.Where(x => proj.SampleDataset.Contains(x.GUID)))
                {
                    SampleDatasetVM tmp = new SampleDatasetVM
                    {
                        SampleGuid = sample.GUID,
                        SampleName = sample.Name,
                        SampleType = sample.Type.TypeName,
                        RunName = plate.Name,
                        RunGuid = plate.GUID,
                        PlateName = plate.SamplePlateManifestName,
                        PlateGuid = plate.SamplePlateManifestGUID,
                        PanelName = plate.Panel.Name,
                        PanelVersion = plate.Panel.Version,
                        PanelGuid = plate.Panel.GUID,
                        PlateWell = sample.PlatePosition.WellId
                    };

                    // Annotations come from the plate's manifest, matched by well column and row;
                    // with no manifest or no match they stay unset.
                    SamplePlateManifest spm = proj.SamplePlateManifests.FirstOrDefault(x => x.GUID == plate.SamplePlateManifestGUID);
                    if (spm != null)
                    {
                        SampleManifestAnnotation man = spm.SampleDefinitions.FirstOrDefault(x => x.WellColumn == sample.PlatePosition.Column && x.WellRow == sample.PlatePosition.Row);

                        if (man != null) tmp.Annotations = man.CustomAnnotations;
                    }

                    ret.Add(tmp);
                }
            });

            // Rows are sorted by run name; the order among rows of the same run is not fixed.
            return ret.OrderBy(x => x.RunName);
        }
    }
}
