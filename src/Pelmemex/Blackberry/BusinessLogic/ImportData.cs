using Pelmemex.Blackberry.Controllers;
using Pelmemex.Blackberry.Helpers;
using Pelmemex.Blackberry.Interfaces;
using Pelmemex.Blackberry.Utils;
using Pelmemex.Blackberry.ViewModels;
using PrilaLix;
using PrilaLix.Import;
using PrilaLix.NPXSig.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Pelmemex.Blackberry.BusinessLogic
{
    /// <summary>
    /// Imports a run data file (.csv, .csvx, .zip/.q100) into the open study and matches plates
    /// with sample plate manifests.
    /// </summary>
    public static class ImportData
    {
        /// <summary>
        /// Imports the run file the user chose after the preload, adds its plate(s) to the study,
        /// applies the chosen (or matching) layout and manifest and normalizes the panel. A refusal
        /// (file not allowed for this study, checksum failure, data that does not fit the panel)
        /// comes back in problem with a null plate; the first imported plate is returned otherwise.
        /// </summary>
        public static Plate ImportDataFile(ImportRunFileData fd, IStudyData studyData, IBlackberryAppData appData, AuditHelper auditHelper, out string problem)
        {
            problem = string.Empty;
            var project = studyData.CurrentProject;

            if (!File.Exists(fd.FilePath))
            {
                throw new FileNotFoundException("Could not locate file " + fd.FilePath);
            }

            var fileType = Path.GetExtension(fd.FilePath).ToLower();
            if (fileType != ".csv" && fileType != ".csvx" && fileType != ".zip" && fileType != ".q100")
            {
                problem = "Invalid data file extension";
                return null;
            }

            // The panel is taken from the study's own panel list (by short name and version), so
            // plates share the panel objects the study normalizes with.
            var panel = project.AllPanels?.SelectMany(x => x.Value).Select(x => x.Value).FirstOrDefault(x => x.GUID == fd.PanelGUID)
                ?? appData.AllPanels.FirstOrDefault(x => x.GUID == fd.PanelGUID);
            if (panel == null)
            {
                problem = "Could not locate panel " + fd.PanelGUID;
                return null;
            }
            if (project.PanelType != PanelType.None && panel.PanelType != project.PanelType)
            {
                problem = $"Panel {panel.Name} is of type {panel.PanelType}, the study is of type {project.PanelType}";
                return null;
            }

            var sampleMapping = fd.SamplePlateIFCMappingGuid == null ? null :
                (project.SamplePlateIFCMappings ?? appData.SamplePlateMappings).FirstOrDefault(x => x.GUID == fd.SamplePlateIFCMappingGuid);
            var assayMapping = fd.AssayPlateIFCMappingGuid == null ? null :
                (project.AssayPlateIFCMappings ?? appData.AssayPlateMappings).FirstOrDefault(x => x.GUID == fd.AssayPlateIFCMappingGuid);

            // A run split in two is imported one half at a time; the right half is the one mapped
            // through a "... RIGHT" IFC mapping.
            var isRightAnnotated = fd.runSplitedIn2 && sampleMapping?.Name != null && sampleMapping.Name.ToUpper().Contains("RIGHT");

            var parameters = new StudyImportParameters
            {
                RunInfo = new RunInfo(fd.FilePath, fd.Run1Name, fd.Run2Name, fd.runSplitedIn2, isRightAnnotated),
                SelectedPanel = panel,
                SamplePlateMapping = sampleMapping,
                AssayPlateMapping = assayMapping,
                Project = project,
                UserSession = appData.UserSession,
                IntegrityPassword = DefaultController.IntegrityPassword
            };

            List<Plate> plates;
            bool verified;
            try
            {
                var importService = new StudyImportFactory(parameters).Create(fileType);
                var specificationResult = importService.ImportSpecification.Validate();
                if (specificationResult != SpecificationResult.Success)
                {
                    problem = specificationResult.ErrorMessage;
                    return null;
                }

                verified = importService.Verify();
                // The data file inside an archive is read only when its checksum is verified.
                if (!verified && (fileType == ".zip" || fileType == ".q100"))
                {
                    problem = "File checksum failure";
                    return null;
                }

                plates = auditHelper.LogImport(project, fd.FilePath).Execute(() => importService.Import());
            }
            catch (Exception ex) when (ex is LorlemexException || ex is IOException || ex is InvalidDataException)
            {
                problem = ex.Message;
                return null;
            }

            for (int i = 0; i < plates.Count; i++)
            {
                var plate = plates[i];
                if (!string.IsNullOrWhiteSpace(fd.RunNotes))
                {
                    plate.ReviewComments = fd.RunNotes;
                }

                // A new plate is normalized with the study's default method.
                plate.NormalisationMethod = project.DefaultNormalizationMethod;
                project.Plates.Add(plate);

                var layoutGuid = i == 0 ? fd.SamplePlate1LayoutGuid : fd.SamplePlate2LayoutGuid;
                var layout = appData.AllPlateSampleTemplates.FirstOrDefault(x => x.Guid == layoutGuid);
                if (layout != null)
                {
                    plate.ApplySampleTypeLayout(layout);
                }
                else if (appData.AllPlateSampleTemplates.Any())
                {
                    PlateUtils.AutoAssignPlateLayout(plate, appData);
                }

                var manifestGuid = i == 0 ? fd.SamplePlate1ManifestGuid : fd.SamplePlate2ManifestGuid;
                var manifest = project.SamplePlateManifests.FirstOrDefault(x => x.GUID == manifestGuid);
                if (manifest != null)
                {
                    auditHelper.LogApplySamplePlateManifest(project, manifest.PlateID, plate.ChipBarcode).Execute(() =>
                    {
                        plate.ApplySamplePlateManifest(manifest);
                        plate.SamplePlateLayoutGUID = Guid.Empty;
                    });
                }
                else
                {
                    CommonUtils.AutoAssignPlateManifest(project, plate);
                }

                if (!string.IsNullOrEmpty(plate.RunDataID))
                {
                    project.ImportedRunIds = string.IsNullOrEmpty(project.ImportedRunIds) ? plate.RunDataID : project.ImportedRunIds + "," + plate.RunDataID;
                }

                LogReplicates(project, plate, auditHelper);
                HistoryLog.LogMessage(project, studyData.OlinkUser, $"Imported run {plate.Name} from {fd.FilePath}");
            }

            auditHelper.LogImportDataVerified(project, verified, fd.FilePath).Execute();
            project.IsModified = true;

            studyData.SelectedPanel = panel.GUID;
            studyData.SelectedRun[panel.GUID] = plates[0].GUID;

            CommonUtils.RefreshDataForPanel(studyData, plates[0].Panel, auditHelper);

            return plates[0];
        }

        /// <summary>
        /// Scores how well a manifest fits the plate, by the rule PlateUtils uses for layouts:
        /// each regular sample with a name must find its name in the manifest well at the same
        /// position (else -1, the manifest does not fit); each match adds one. A plate whose
        /// samples have no names scores 0. Only reads, so it may run in parallel.
        /// </summary>
        public static int PlateMatchesManifest(Plate plate, SamplePlateManifest manifest)
        {
            var count = 0;

            foreach (var sample in plate.Samples.Values)
            {
                if (sample.Type != SampleType.Sample || string.IsNullOrWhiteSpace(sample.OriginalName))
                {
                    continue;
                }
                var definition = manifest.SampleDefinitions.FirstOrDefault(x => x.Well == sample.PlatePosition.WellId);
                if (definition == null || definition.SampleID != sample.OriginalName)
                {
                    return -1;
                }
                count++;
            }

            return count;
        }

        /// <summary>
        /// Logs sample IDs repeated within the plate and sample IDs the plate shares with other
        /// plates of the study.
        /// </summary>
        private static void LogReplicates(Project project, Plate plate, AuditHelper auditHelper)
        {
            var names = plate.Samples.Values
                .Where(x => x.Type == SampleType.Sample && !string.IsNullOrWhiteSpace(x.OriginalName))
                .Select(x => x.OriginalName).ToList();

            var samplePlateReplicates = names.GroupBy(x => x).Where(x => x.Count() > 1).Select(x => x.Key).ToList();
            if (samplePlateReplicates.Count > 0)
            {
                auditHelper.LogImportSampleReplicates(project, plate.Name, samplePlateReplicates).Execute();
            }

            var otherNames = project.Plates.Where(x => x != plate)
                .SelectMany(x => x.Samples.Values).Where(x => x.Type == SampleType.Sample).Select(x => x.OriginalName);
            var crossPlateReplicates = names.Distinct().Intersect(otherNames).ToList();
            if (crossPlateReplicates.Count > 0)
            {
                auditHelper.LogImportPlateReplicates(project, plate.Name, crossPlateReplicates).Execute();
            }
        }
    }
}
