/*
 * Runs every operation on the study held in an IStudyData: creating, loading, saving and closing
 * studies, editing study fields, normalization, panel versions and QC controls, removing plates or
 * manifests, anonymizing samples, and reading or setting dataset selections and run metrics. Most
 * mutating methods first check that a study is open, lock on the IStudyData instance, change
 * CurrentProject, write a HistoryLog message and run an AuditHelper entry, set IsModified and
 * refresh affected panels through CommonUtils.RefreshDataForPanel. Callers get view models from
 * StudyTranslator, or ReturnClass wrappers whose Problem string reports a recoverable failure
 * instead of an exception. Saving writes to a temp file beside the study file and only then moves
 * it over the original. IsPart11 studies also raise SaveVersion, which LoadStudy later compares
 * with the version the audit service recorded.
 */
using Pelmemex.Blackberry.FileFormats;
using Pelmemex.Blackberry.Helpers;
using Pelmemex.Blackberry.Interfaces;
using Pelmemex.Blackberry.Translation;
using Pelmemex.Blackberry.Utils;
using Pelmemex.Blackberry.ViewModels;
using Pelmemex.Core.Integrity;
using PrilaLix;
using PrilaLix.Import;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Pelmemex.Blackberry.BusinessLogic
{
    /// <summary>
    /// Holds no state of its own: all state lives in the IStudyData passed in, and the lock taken
    /// on that object orders the calls that take it against one another.
    /// </summary>
    public static class StudyUtils
    {
        #region Methods
        /// <summary>
        /// Packs the application-wide catalogs (panels, QC controls, plate sample templates, sample
        /// and assay plate mappings) and the RnDEnabled flag into the AppData that study loading
        /// and creation need. The first argument is a lambda, not a value, so the session's
        /// authentication status is read each time AppData invokes it rather than fixed when it is
        /// built.
        /// </summary>
        private static AppData CreateAppData(IBlackberryAppData appData)
        {
            return new AppData(() =>
            {
                return appData.UserSession.Status == AuthenticationLibrary.Session.Status.Authenticated;
            },
                appData.AllPanels,
                appData.AllQCControls,
                appData.AllPlateSampleTemplates,
                appData.SamplePlateMappings,
                appData.AssayPlateMappings,
                appData.RnDEnabled);
        }

        /// <summary>
        /// Fills the list in place only when it is empty, so a list already stored in the loaded
        /// project is kept as is. Target96 gets two methods, Target48, Flex, FlexFootprint and
        /// Focus get only CalibratorNormalized, and any other panel type leaves the list empty.
        /// Entries are stored as enum member names through ToString, for example the name of
        /// NormalisationMethod.IPCNormalised.
        /// </summary>
        private static void SetValidNormalizationMethods(PanelType panelType, List<string> validNormMethods)
        {
            if (validNormMethods.Count < 1)
            {
                if (panelType == PanelType.Target96)
                {
                    validNormMethods.Add(NormalisationMethod.IPCNormalised.ToString());
                    validNormMethods.Add(NormalisationMethod.SampleIntensityNormalized.ToString());
                }
                else if (panelType == PanelType.Target48 || panelType == PanelType.Flex ||
                    panelType == PanelType.FlexFootprint || panelType == PanelType.Focus)
                {
                    validNormMethods.Add(NormalisationMethod.CalibratorNormalized.ToString());
                }
            }
        }

        /// <summary>
        /// Thin pass-through to the project; LoadStudy and ChangeQCControl set the related
        /// selection fields themselves before calling it.
        /// </summary>
        private static void ChangeSelectedQCControl(IStudyData studyData,
            QCControl selectedQCControl)
        {
            studyData.CurrentProject.ChangeSelectedQCControl(selectedQCControl);
        }

        /// <summary>
        /// Never returns normally: it tries to delete the temp file of the failed save, then throws
        /// a new Exception whose message joins the fixed explanation with the innermost exception
        /// message and keeps ex as InnerException. If the delete itself fails, the message also
        /// names the leftover temp path so the user can remove it by hand. Because it always
        /// throws, SavePart11Study never reaches its MoveStudyFile call after a failure.
        /// </summary>
        private static void HandleP11SaveRelatedExceptions(string tempFilePathForP11, Exception ex)
        {

            string message = "Save could not be performed, the orignal studyfile is untouched and if the " +
                "auditlog was in sync before the save, it still is. The changes are not saved. You can try " +
                "to save again.";
            // Any error from File.Delete is swallowed and replaced by the message below; only the
            // original save exception is attached, not the delete error.
            try
            {
                if (File.Exists(tempFilePathForP11))
                {
                    File.Delete(tempFilePathForP11);
                }
            }
            catch
            {
                string innerExMessage = GetInnerException(ex);
                throw new Exception(message +
                    " There exists also a tempfile " + tempFilePathForP11 + " that the application failed to remove, please remove it. " +
                    "The problem was: " + innerExMessage, ex);
            }
            var innerMessage = GetInnerException(ex);
            throw new Exception(message +
                    " The problem was: " + innerMessage + " ", ex);

        }

        /// <summary>
        /// Returns a message string, not an exception: it follows InnerException links to the
        /// deepest one and returns its Message, or ex.Message when there is no inner exception.
        /// Example: Exception("A") wrapping IOException("B") wrapping another exception with
        /// message "C" gives "C" after two loop passes.
        /// </summary>
        private static string GetInnerException(Exception ex)
        {
            string innerExMessage = ex.Message;
            bool hasInnerException = ex.InnerException is not null;
            var currEx = ex.InnerException;
            while (hasInnerException)
            {
                innerExMessage = currEx.Message;
                hasInnerException = currEx.InnerException is not null;
                currEx = currEx.InnerException;
            }

            return innerExMessage;
        }

        /// <summary>
        /// Applies a normalization method to every panel used by the study's plates, or only to the
        /// panel named by data.PanelGUID. With a blank Method nothing is changed and the panels are
        /// only recomputed; otherwise Method must parse, case-sensitively, as a
        /// NormalisationMethod, and Enum.Parse throws ArgumentException for anything else. Plates
        /// whose method differs are logged before the project-wide ChangeNormalization call, then
        /// the panel's data are refreshed.
        /// </summary>
        public static void PerformNormalization(NormalizationData data, IStudyData studyData, AuditHelper auditHelper)
        {
            if (studyData == null || studyData.CurrentProject == null)
            {
                throw new ArgumentException("No study opened");
            }

            // Distinct uses Panel's default equality, so plates sharing one panel yield it once.
            // The query is lazy and runs again each time it is enumerated below.
            var panels = studyData.CurrentProject.Plates.Select(x => x.Panel).Distinct();

            // A null GUID means all panels; a GUID that matches no panel in use throws instead of
            // doing nothing.
            if (data.PanelGUID != null)
            {
                panels = panels.Where(x => x.GUID == data.PanelGUID);

                if (!panels.Any())
                {
                    throw new ArgumentException($"No panel for GUID {data.PanelGUID}");
                }
            }

            // Blank method: recompute only, without any history or audit entries.
            if (string.IsNullOrWhiteSpace(data.Method))
            {
                foreach (var p in panels)
                {
                    CommonUtils.RefreshDataForPanel(studyData, p, auditHelper);
                }
            }
            else
            {
                var normMethod = (NormalisationMethod)Enum.Parse(typeof(NormalisationMethod), data.Method);

                foreach (var panel in panels)
                {
                    foreach (var plate in studyData.CurrentProject.Plates.Where(x => x.Panel == panel))
                    {
                        // Only plates whose method actually changes get log entries, so reapplying
                        // the current method records nothing, although ChangeNormalization and the
                        // refresh still run.
                        if (plate.NormalisationMethod != normMethod)
                        {
                            // Both log entries use data.Display, so the label recorded is whatever
                            // text the caller sent, not the parsed enum name.
                            HistoryLog.LogMessage(studyData.CurrentProject, studyData.OlinkUser, "Changed plate " + plate.Name + " normalization to " + data.Display);
                            auditHelper.LogPlateNormalization(studyData.CurrentProject, plate, data.Display).Execute();
                        }
                    }

                    // Runs for every targeted panel, even when no plate's method changed, and is
                    // always followed by a refresh of that panel.
                    studyData.CurrentProject.ChangeNormalization(panel, normMethod);
                    CommonUtils.RefreshDataForPanel(studyData, panel, auditHelper);
                }
            }
        }

        /// <summary>
        /// Removes plates by any mix of three selectors in one call: all plates of a panel
        /// (PanelGUID), one plate (PlateGUID), and every plate carrying each listed chip barcode.
        /// The selectors run in that order against the already shortened plate list; each removed
        /// plate is logged with fd.Reason and affected panels are refreshed. Only the barcode path
        /// also drops the plate's sample GUIDs from SampleDataset. An exception midway leaves
        /// earlier removals in place, and IsModified is set only when every selector completes.
        /// </summary>
        public static StudyVM RemoveStudyPlates(RemoveStudyPlatesData fd, IStudyData studyData, AuditHelper auditHelper)
        {
            if (studyData == null || studyData.CurrentProject == null)
            {
                throw new ArgumentException("No study opened");
            }

            lock (studyData)
            {
                // An unknown panel GUID is silently ignored here, whereas an unknown plate GUID or
                // barcode throws below.
                if (fd.PanelGUID is not null && (fd.PanelGUID != Guid.Empty))
                {
                    // ToList takes a snapshot of the matches so the loop can remove from Plates
                    // without changing the collection it is enumerating.
                    var list = studyData.CurrentProject.Plates.Where(x => x.Panel.GUID == fd.PanelGUID).ToList();

                    foreach (var plate in list)
                    {
                        studyData.CurrentProject.Plates.Remove(plate);
                        HistoryLog.LogMessage(studyData.CurrentProject, studyData.OlinkUser, "Removed plate " + plate.Name + " - " + fd.Reason);
                        auditHelper.LogRemovedPlate(studyData.CurrentProject, plate.Name, fd.Reason).Execute();
                    }

                    // Every plate in the list has the same panel GUID, so refreshing the first
                    // plate's panel covers them all.
                    if (list.Any())
                    {
                        CommonUtils.RefreshDataForPanel(studyData, list[0].Panel, auditHelper);
                    }
                }

                // If PlateGUID names a plate already removed by the panel selector above, it is no
                // longer found and this throws.
                if (fd.PlateGUID is not null && (fd.PlateGUID != Guid.Empty))
                {
                    var plate = studyData.CurrentProject.Plates.FirstOrDefault(x => x.GUID == fd.PlateGUID);

                    if (plate == null)
                    {
                        throw new ArgumentException($"No plate for GUID {fd.PlateGUID}");
                    }

                    studyData.CurrentProject.Plates.Remove(plate);
                    HistoryLog.LogMessage(studyData.CurrentProject, studyData.OlinkUser, "Removed plate " + plate.Name + " - " + fd.Reason);
                    auditHelper.LogRemovedPlate(studyData.CurrentProject, plate.Name, fd.Reason).Execute();
                    CommonUtils.RefreshDataForPanel(studyData, plate.Panel, auditHelper);
                }

                // ChipBarcodes starts as an empty list in RemoveStudyPlatesData, so leaving it out
                // skips this loop; a null assigned explicitly fails here.
                foreach (var barcode in fd.ChipBarcodes)
                {
                    // One barcode can match several plates; ToList again takes a snapshot before
                    // removal.
                    var plates = studyData.CurrentProject.Plates.Where(x => x.ChipBarcode == barcode).ToList();

                    if (!plates.Any())
                    {
                        throw new ArgumentException("No plate for chip barcode " + barcode);
                    }

                    // Panels are collected per barcode so each affected panel is refreshed once,
                    // after all of this barcode's plates are gone, not once per plate.
                    List<Panel> panels = new();

                    foreach (var plate in plates)
                    {
                        var sampleGUIDs = plate.Samples.Values.Select(x => x.GUID);

                        // Drops this plate's samples from the dataset selection so it holds no
                        // GUIDs of samples that no longer belong to the study.
                        studyData.CurrentProject.SampleDataset.RemoveAll(x => sampleGUIDs.Contains(x));
                        studyData.CurrentProject.Plates.Remove(plate);
                        HistoryLog.LogMessage(studyData.CurrentProject, studyData.OlinkUser, "Removed plate " + plate.Name + " - " + fd.Reason);
                        auditHelper.LogRemovedPlate(studyData.CurrentProject, plate.Name, fd.Reason).Execute();

                        if (!panels.Contains(plate.Panel))
                        {
                            panels.Add(plate.Panel);
                        }
                    }

                    foreach (var panel in panels)
                    {
                        CommonUtils.RefreshDataForPanel(studyData, panel, auditHelper);
                    }
                }

                studyData.CurrentProject.IsModified = true;

                // The view model is built after all removals and refreshes, so it shows the final
                // plate list.
                return StudyTranslator.GetStudyVMFromOlink(studyData.CurrentProject, studyData.CurrentArchive);
            }
        }

        /// <summary>
        /// For each name, writes the history message and then hands the removal of every manifest
        /// whose PlateID equals that name to the audit entry's Execute as a callback. A name with
        /// no matching manifest still produces both log entries. IsModified is set even when the
        /// list is empty.
        /// </summary>
        public static void RemoveSampleManifests(RemovePlateManifestData fd, IStudyData studyData, AuditHelper auditHelper)
        {
            if (studyData == null || studyData.CurrentProject == null)
            {
                throw new ArgumentException("No study opened");
            }

            lock (studyData)
            {
                foreach (var plate in fd.PlateManifestNames)
                {
                    HistoryLog.LogMessage(studyData.CurrentProject, studyData.OlinkUser, "Remove sample plate manifest " + plate + " : " + fd.Reason);
                    auditHelper.LogRemovePlateManifest(studyData.CurrentProject, plate, fd.Reason).Execute(() =>
                    {
                        // The lambda captures the loop variable; a C# foreach gives each iteration
                        // its own variable, so each callback removes its own name.
                        studyData.CurrentProject.SamplePlateManifests.RemoveAll(x => x.PlateID == plate);
                    });
                }
                studyData.CurrentProject.IsModified = true;
            }
        }

        /// <summary>
        /// Parses the manifest at filePath, applies its sample annotations to the current project
        /// and marks it modified, all inside the callback given to the import-manifest audit entry
        /// together with the project's ImportedRunIds. The value returned is what Execute returns
        /// from that callback. The history message is written before the import runs, so it is
        /// written even when parsing then throws.
        /// </summary>
        public static SamplePlateManifestFile ImportSampleManifestFile(string filePath, IStudyData studyData, AuditHelper auditHelper)
        {
            if (studyData == null || studyData.CurrentProject == null)
            {
                throw new ArgumentException("No study opened");
            }

            SamplePlateManifestFile manifest;

            lock (studyData)
            {
                HistoryLog.LogMessage(studyData.CurrentProject, studyData.OlinkUser, "Imported sample manifest file " + filePath);
                manifest = auditHelper.LogImportManifest(studyData.CurrentProject, filePath, studyData.CurrentProject.ImportedRunIds).Execute(() =>
                {
                    manifest = ProjectImport.ImportSampleManifestFile(filePath);
                    ProjectImport.ImportSampleAnnotations(studyData.CurrentProject, manifest);
                    studyData.CurrentProject.IsModified = true;
                    return manifest;
                });
                return manifest;
            }
        }

        /// <summary>
        /// Copies each editable view-model field onto the study through the CommonUtils helpers,
        /// one call per property, each with the label used for it in the logs (for example
        /// "Internal Notes" for Project.Comment, "QC Notes" for ReportComment). This method takes
        /// no lock on studyData, unlike most writers here.
        /// </summary>
        public static StudyVM UpdateStudy(StudyVM studyVM, IStudyData studyData, AuditHelper auditHelper)
        {
            if (studyData == null || studyData.CurrentProject == null)
            {
                throw new ArgumentException("No study opened");
            }

            // This call updates CurrentArchive, typed as StudyFile, rather than the project, and
            // passes a null label.
            CommonUtils.UpdateString<StudyFile>(studyData.CurrentProject, studyData.OlinkUser, studyData.CurrentArchive, "Study file", nameof(StudyFile.FilePath), studyVM.FilePath, null, auditHelper);
            CommonUtils.UpdateString<Project>(studyData.CurrentProject, studyData.OlinkUser, studyData.CurrentProject, "Study", nameof(Project.Name), studyVM.StudyName, nameof(studyData.CurrentProject.Name), auditHelper);
            CommonUtils.UpdateString<Project>(studyData.CurrentProject, studyData.OlinkUser, studyData.CurrentProject, "Study", nameof(Project.SampleType), studyVM.SampleType, "Sample Type", auditHelper);
            CommonUtils.UpdateString<Project>(studyData.CurrentProject, studyData.OlinkUser, studyData.CurrentProject, "Study", nameof(Project.Comment), studyVM.Comments, "Internal Notes", auditHelper);
            CommonUtils.UpdateString<Project>(studyData.CurrentProject, studyData.OlinkUser, studyData.CurrentProject, "Study", nameof(Project.AnalysisLabName), studyVM.AnalysisLabName, "Analysis Lab Name", auditHelper);
            CommonUtils.UpdateString<Project>(studyData.CurrentProject, studyData.OlinkUser, studyData.CurrentProject, "Study", nameof(Project.AnalysisLabEmail), studyVM.AnalysisLabEmail, "Analysis Lab Email", auditHelper);
            CommonUtils.UpdateString<Project>(studyData.CurrentProject, studyData.OlinkUser, studyData.CurrentProject, "Study", nameof(Project.CustomerName), studyVM.CustomerName, "Customer Name", auditHelper);
            CommonUtils.UpdateString<Project>(studyData.CurrentProject, studyData.OlinkUser, studyData.CurrentProject, "Study", nameof(Project.CustomerEmail), studyVM.CustomerEmail, "Customer Email", auditHelper);
            CommonUtils.UpdateString<Project>(studyData.CurrentProject, studyData.OlinkUser, studyData.CurrentProject, "Study", nameof(Project.PerformedBy), studyVM.PerformerQC, "Performed By", auditHelper);
            CommonUtils.UpdateString<Project>(studyData.CurrentProject, studyData.OlinkUser, studyData.CurrentProject, "Study", nameof(Project.Reviewer), studyVM.ReviewerQC, "Reviewer", auditHelper);
            CommonUtils.UpdateString<Project>(studyData.CurrentProject, studyData.OlinkUser, studyData.CurrentProject, "Study", nameof(Project.BusinessDeveloperManagerName), studyVM.BizDevManagerName, "Business Developer Manager Name", auditHelper);
            CommonUtils.UpdateString<Project>(studyData.CurrentProject, studyData.OlinkUser, studyData.CurrentProject, "Study", nameof(Project.BusinessDeveloperManagerEmail), studyVM.BizDevManagerEmail, "Business Developer Manager Email", auditHelper);
            CommonUtils.UpdateString<Project>(studyData.CurrentProject, studyData.OlinkUser, studyData.CurrentProject, "Study", nameof(Project.ReportComment), studyVM.ReportComments, "QC Notes", auditHelper);
            CommonUtils.UpdateBoolean<Project>(studyData.CurrentProject, studyData.OlinkUser, studyData.CurrentProject, "Study", nameof(Project.IgnoreQc), studyVM.SuppressQC, "Ignore QC", auditHelper);
            CommonUtils.UpdateBoolean<Project>(studyData.CurrentProject, studyData.OlinkUser, studyData.CurrentProject, "Study", nameof(Project.SortSamplesByRow), studyVM.SortSamplesByRow, "Sort Samples", auditHelper);
            CommonUtils.UpdateBoolean<Project>(studyData.CurrentProject, studyData.OlinkUser, studyData.CurrentProject, "Study", nameof(Project.RandomizedSamples), studyVM.SamplesRandomized, "Randomized Samples", auditHelper);
            // Enum fields arrive as strings from the view model; PanelType is turned into a string
            // with ToString so it goes through the same string-based helper.
            CommonUtils.UpdateEnum<Project, DataDisplayOption>(studyData.CurrentProject, studyData.OlinkUser, studyData.CurrentProject, "Study", nameof(Project.NPXDataDisplayOption), studyVM.DataDisplayNPX, "NPX values below LOD", auditHelper);
            CommonUtils.UpdateEnum<Project, NormalisationMethod>(studyData.CurrentProject, studyData.OlinkUser, studyData.CurrentProject, "Study", nameof(Project.DefaultNormalizationMethod), studyVM.DefaultNormalizationMethod, "Default normalization method", auditHelper);
            CommonUtils.UpdateEnum<Project, PanelType>(studyData.CurrentProject, studyData.OlinkUser, studyData.CurrentProject, "Study", nameof(Project.PanelType), studyVM.PanelType.ToString(), null, auditHelper);

            return StudyTranslator.GetStudyVMFromOlink(studyData.CurrentProject, studyData.CurrentArchive);
        }


        /// <summary>
        /// Parses the manifest only to see that it can be read; the project is not touched and no
        /// history or audit entry is written. There is no null check, so a null studyData fails at
        /// the lock.
        /// </summary>
        public static SamplePlateManifestFile ValidateSampleManifestFile(string filePath, IStudyData studyData)
        {
            lock (studyData)
            {
                SamplePlateManifestFile samplePlateManifestFile = ProjectImport.ImportSampleManifestFile(filePath);
                return samplePlateManifestFile;
            }
        }

        /// <summary>
        /// Either-or result: on success RunVM is set and Problem stays null; on a recoverable
        /// failure only Problem is set.
        /// </summary>
        public class ReturnClassRunVM
        {
            public RunVM? RunVM { get; set; }
            public string? Problem { get; set; }
        }

        /// <summary>
        /// Same pattern for study operations: SaveStudy, NewStudy and LoadStudy return either a
        /// StudyVM or a Problem message, so callers test Problem first.
        /// </summary>
        public class ReturnClassStudyVM
        {
            public StudyVM? StudyVM { get; set; }
            public string? Problem { get; set; }
        }

        /// <summary>
        /// Parsing and inserting the run file are left to ImportData.ImportDataFile under the study
        /// lock; a non-empty out problem becomes a Problem result, otherwise the imported plate is
        /// translated into a RunVM.
        /// </summary>
        public static ReturnClassRunVM ImportDataFile(ImportRunFileData fd, IStudyData studyData, IBlackberryAppData appData, AuditHelper auditHelper)
        {
            if (studyData == null || studyData.CurrentProject == null)
            {
                throw new ArgumentException("No study opened");
            }

            lock (studyData)
            {
                // Recoverable import failures come back through the out parameter rather than as
                // exceptions.
                var olinkPlate = ImportData.ImportDataFile(fd, studyData, appData, auditHelper, out var problem);

                if (!string.IsNullOrEmpty(problem))
                {
                    return new ReturnClassRunVM { Problem = problem };
                }

                var runVM = RunTranslator.GetRunVMFromOlink(olinkPlate, studyData.CurrentProject, false);
                return new ReturnClassRunVM { RunVM = runVM };
            }
        }

        /// <summary>
        /// Request for RemoveSampleManifests: each name is compared with SamplePlateManifest
        /// PlateID values, and Reason goes into both the history and audit messages.
        /// </summary>
        public class RemovePlateManifestData
        {
            public List<string> PlateManifestNames { get; set; }
            public string Reason { get; set; }
        }

        /// <summary>
        /// PanelGUID may name any version of the panel; NewVersion picks the version stored under
        /// the same ShortName in AllPanels.
        /// </summary>
        public class ChangePanelVersionData
        {
            public Guid? PanelGUID { get; set; }
            public int NewVersion { get; set; }
        }

        /// <summary>
        /// ChangeQCControl returns early only when a GUID equals Guid.Empty; a null GUID is not
        /// treated as empty there.
        /// </summary>
        public class ChangeQCControlData
        {
            public Guid? OldQCControlGUID { get; set; }
            public Guid? NewQCControlGuid
            {
                get;
                set;
            }
        }

        /// <summary>
        /// Carries the password for both AnonymizeSampleIDs and DeanonymizeSampleIDs; a blank value
        /// is rejected by both.
        /// </summary>
        public class AnonymizeSamplesData
        {
            public string Password
            {
                get;
                set;
            }
        }

        /// <summary>
        /// Method is a NormalisationMethod name or blank for recompute only; Display is the label
        /// written to the logs; a null PanelGUID applies the change to all panels.
        /// </summary>
        public class NormalizationData
        {
            public Guid? PanelGUID
            {
                get;
                set;
            }
            public string Method
            {
                get;
                set;
            }
            public string Display
            {
                get;
                set;
            }
        }

        /// <summary>
        /// A blank FilePath makes NewStudy create a randomly named .npx file under TempDataPath;
        /// ManifestFiles entries that do not exist on disk are skipped.
        /// </summary>
        public class NewStudyData
        {
            public string? StudyName { get; set; }
            public PanelType PanelType { get; set; }
            public string? SampleType { get; set; }
            public string? Comments { get; set; }
            public string? FilePath { get; set; }
            public bool SaveChipRuns { get; set; }
            public bool SortSamplesByRow { get; set; }
            public List<string>? ManifestFiles { get; set; }
        }

        /// <summary>
        /// The three selectors are independent and may be combined; a null or Guid.Empty GUID
        /// switches its selector off.
        /// </summary>
        public class RemoveStudyPlatesData
        {
            public Guid? PlateGUID { get; set; }
            public Guid? PanelGUID { get; set; }
            public List<string> ChipBarcodes { get; set; } = new List<string>();
            public string Reason { get; set; }
        }

        public class SaveStudyFileData
        {
            public StudyVM Study { get; set; }
            public string FilePath { get; set; }
        }

        /// <summary>
        /// Validates the save against the user session through SaveStudySpecification, then writes
        /// the study by the IsPart11 path (audited and versioned) or the plain path. On a failed
        /// validation the Problem result is returned and nothing is written. On success IsModified
        /// is cleared and a fresh StudyVM is returned; exceptions from either save routine reach
        /// the caller.
        /// </summary>
        public static ReturnClassStudyVM SaveStudy(
            SaveStudyFileData fd,
            IStudyData studyData,
            IBlackberryAppData appData,
            AuditHelper auditHelper,
            bool savingAnalyseReport = false)
        {
            if (studyData?.CurrentProject == null)
            {
                throw new ArgumentException("No study opened");
            }

            // Captured before any change of target: for IsPart11 studies this earlier file is
            // copied into the temp file, so a save under a new name starts from the existing
            // content.
            var savedFilePath = studyData.CurrentArchive.FilePath;

            // A blank path or the current path keeps the target; any other path becomes the
            // archive's path, and the save below writes there.
            if (!string.IsNullOrEmpty(fd.FilePath) && fd.FilePath != studyData.CurrentArchive.FilePath)
            {
                studyData.CurrentArchive.FilePath = fd.FilePath;
            }

            lock (studyData)
            {
                var specification = new SaveStudySpecification(studyData.CurrentProject, studyData.CurrentArchive, appData.UserSession);
                // The specification sees the project, archive and session; any result other than
                // Success carries the message returned to the caller.
                var res = specification.Validate();

                if (res == SpecificationResult.Success)
                {
                    if (studyData.CurrentProject.IsPart11)
                    {
                        // Unless this save is part of writing an analysis report, a stored report
                        // generation time is cleared before saving.
                        if (ShouldCreationDateBeRemoved(savingAnalyseReport, studyData))
                        {
                            studyData.CurrentProject.ReportGenerationTimeUTC = null;
                        }

                        // savedFilePath, not the possibly new archive path, is the file copied
                        // into the temp file.
                        SavePart11Study(studyData, auditHelper, savedFilePath);
                    }
                    else
                    {
                        // Studies that are not IsPart11 get no version increase and no save audit
                        // entry.
                        SaveScientificStudy(studyData);
                    }
                }
                else
                {
                    return new ReturnClassStudyVM { Problem = res.ErrorMessage };
                }


                // Reached only after a successful save, because both save routines throw on
                // failure.
                studyData.CurrentProject.IsModified = false;


                var studyVM = StudyTranslator.GetStudyVMFromOlink(studyData.CurrentProject, 
                    studyData.CurrentArchive);
                return new ReturnClassStudyVM { StudyVM = studyVM };
            }
        }

        /// <summary>
        /// True when the save is not part of an analysis report and ReportGenerationTimeUTC holds a
        /// value; an ordinary save with a stored time gives true, a report save gives false.
        /// </summary>
        private static bool ShouldCreationDateBeRemoved(bool savingAnalyseReport, IStudyData studyData)
        {
            return !savingAnalyseReport && studyData.CurrentProject.ReportGenerationTimeUTC.HasValue
                && studyData.CurrentProject.ReportGenerationTimeUTC.HasValue;
        }


        /// <summary>
        /// Saves to a temp file in the study's folder by pointing the archive at the temp path,
        /// calling SaveStudy and then moving the temp file over the original. The finally block
        /// restores the original path whether or not the save succeeds, and MoveStudyFile reads
        /// that restored path as its destination. On a failed save the partial temp file is deleted
        /// and the exception rethrown, so the original file is untouched.
        /// </summary>
        private static void SaveScientificStudy(IStudyData studyData)
        {
            var originalFilePath = studyData.CurrentArchive.FilePath;
            var tempFilePath = GenerateTempFilePath(originalFilePath);

            try
            {
                // SaveStudy takes no path argument, so swapping the archive's FilePath is how the
                // temp target is chosen.
                studyData.CurrentArchive.FilePath = tempFilePath;
                studyData.SaveStudy();
            }
            catch
            {
                if (File.Exists(tempFilePath))
                {
                    File.Delete(tempFilePath);
                }

                // A bare throw keeps the original exception and its stack trace.
                throw;
            }
            finally
            {
                studyData.CurrentArchive.FilePath = originalFilePath;
            }

            // Called outside the try so a failed move is reported by MoveStudyFile's own message
            // instead of deleting the fully written temp file.
            MoveStudyFile(studyData, tempFilePath);
        }

        private static void SavePart11Study(IStudyData studyData,
            AuditHelper auditHelper, string oldPath)
        {
            // Raised before saving so both the temp file name and the value written by the save
            // carry the new version, which LoadStudy later checks against the audit database.
            studyData.CurrentProject.SaveVersion++;

            var originalFilePath = studyData.CurrentArchive.FilePath;
            var tempFilePath = GenerateTempFilePathForP11(originalFilePath, studyData.CurrentProject.SaveVersion);


            try
            {
                studyData.CurrentArchive.FilePath = tempFilePath;

                // The temp file starts as a copy of the earlier study file before the save writes
                // to it.
                CommonUtils.CopyFile(oldPath, tempFilePath);

                // The save runs inside the audit entry's ExecuteSave, whose lambda returns the
                // result of SaveStudy.
                auditHelper.LogSave(studyData.CurrentProject, "Save", originalFilePath).ExecuteSave(() =>
                {
                    return studyData.SaveStudy();
                });

            }
            catch (Exception ex)
            {
                studyData.CurrentProject.SaveVersion--; //Is now set back to the version of the studyfile that still exists on disc
                // Always throws, so MoveStudyFile below runs only after a successful save.
                HandleP11SaveRelatedExceptions(tempFilePath, ex);
            }
            finally
            {

                studyData.CurrentArchive.FilePath = originalFilePath;
            }

            MoveStudyFile(studyData, tempFilePath);
        }

        /// <summary>
        /// Replaces the study file with the finished temp file in one File.Move. If that fails the
        /// save is complete but exists only in the temp file, and the thrown message gives both
        /// paths so the user can rename it by hand; the temp file is not deleted here.
        /// </summary>
        private static void MoveStudyFile(IStudyData studyData, string tempFilePath)
        {
            try
            {
                // overwrite: true replaces an existing study file in one call; without it
                // File.Move throws when the destination exists.
                File.Move(tempFilePath, studyData.CurrentArchive.FilePath, overwrite: true);
            }
            catch (Exception ex)
            {
                throw new Exception("Save have been performed, but to a tempfile: " + tempFilePath +
                    ", becasue the studyfile: "
                    + studyData.CurrentArchive.FilePath + " could not be overwritten. Please move or delete de studyfile and rename the tempfile to, the studyfile."
                    , ex);
            }
        }

        /// <summary>
        /// Sets the project name directly and records the previous name in the audit entry; it
        /// checks for an open study but takes no lock, writes no history message and leaves
        /// IsModified as is.
        /// </summary>
        public static void SetStudyName(StudyVM study, IStudyData studyData, AuditHelper auditHelper)
        {
            if (studyData == null || studyData.CurrentProject == null)
            {
                throw new ArgumentException("No study opened");
            }

            var before = studyData.CurrentProject.Name;
            studyData.CurrentProject.Name = study.StudyName;
            auditHelper.LogSetStudyName(studyData.CurrentProject, before).Execute();
        }

        /// <summary>
        /// Checks through CreateStudySpecification that the session may create a study; on failure
        /// the open study is closed with an audit entry and the reason is returned as Problem.
        /// Otherwise the current study is closed, a file path is chosen, a new project is created
        /// with the requested panel type and basic fields, and each existing manifest file is
        /// imported with history and audit entries. repo and userManager are only passed on to the
        /// specification.
        /// </summary>
        public static ReturnClassStudyVM NewStudy(NewStudyData newStudyData, IStudyData studyData, IBlackberryAppData appData,
            AuditHelper auditHelper, EFDataAccessLibrary.Repositories.UserRepository repo = null,
            Microsoft.AspNetCore.Identity.UserManager<EFDataAccessLibrary.Models.P11User> userManager = null)
        {
            if (studyData == null)
            {
                throw new ArgumentException("No user study data");
            }

            var newStudySpecificationResult = NewStudyRequirementCheck(studyData, appData, auditHelper, repo, userManager);

            if (newStudySpecificationResult != SpecificationResult.Success)
            {
                return new ReturnClassStudyVM()
                {
                    Problem = newStudySpecificationResult.ErrorMessage
                };
            }

            lock (studyData)
            {
                // The previous study is closed, with an audit entry, before any file is touched,
                // so the Problem return below leaves no study open.
                auditHelper.LogCloseStudy(studyData.CurrentProject).Execute(studyData.CloseStudy);
                string? filePath = newStudyData.FilePath;

                if (string.IsNullOrWhiteSpace(filePath))
                {
                    if (!Directory.Exists(studyData.TempDataPath))
                    {
                        Directory.CreateDirectory(studyData.TempDataPath);
                    }

                    // GetRandomFileName returns a name with its own random extension, so the path
                    // ends in a form like abcdefgh.ijk.npx.
                    var fileName = Path.GetRandomFileName();
                    filePath = Path.Combine(studyData.TempDataPath, fileName) + ".npx";
                }
                else
                {
                    // An existing file at the chosen path is deleted so the new study starts
                    // empty; if it is still there afterwards, the call returns a Problem.
                    ReturnClassStudyVM returnClassStudyVM = new ReturnClassStudyVM() { Problem = string.Empty };
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                    if (File.Exists(filePath))
                    {
                        returnClassStudyVM.Problem = "Could not delete existing file";
                        return returnClassStudyVM;
                    }
                }

                // CreateAppData supplies the shared catalogs; SortSamplesByRow, Comment and
                // SampleType are set after creation without audit entries of their own.
                studyData.NewStudy(filePath, newStudyData.StudyName, newStudyData.PanelType, CreateAppData(appData));
                studyData.CurrentProject.SortSamplesByRow = newStudyData.SortSamplesByRow;
                studyData.CurrentProject.Comment = newStudyData.Comments;
                studyData.CurrentProject.SampleType = newStudyData.SampleType;
                HistoryLog.LogMessage(studyData.CurrentProject, studyData.OlinkUser, "Study created");
                auditHelper.LogCreateStudy(studyData.CurrentProject).Execute();

                if (newStudyData.ManifestFiles != null)
                {
                    foreach (var file in newStudyData.ManifestFiles)
                    {
                        // Missing manifest paths are skipped without failing study creation.
                        if (File.Exists(file))
                        {
                            HistoryLog.LogMessage(studyData.CurrentProject, studyData.OlinkUser, "Imported sample manifest file " + file);
                            // This call passes no ImportedRunIds, unlike the one in
                            // ImportSampleManifestFile.
                            auditHelper.LogImportManifest(studyData.CurrentProject, file).Execute(() =>
                            {
                                var manifest = ProjectImport.ImportSampleManifestFile(file);
                                ProjectImport.ImportSampleAnnotations(studyData.CurrentProject, manifest);
                                studyData.CurrentProject.IsModified = true;
                            });
                        }
                    }
                }

                studyData.CurrentProject.IsModified = true;
                var studyVM = StudyTranslator.GetStudyVMFromOlink(studyData.CurrentProject, studyData.CurrentArchive);
                return new ReturnClassStudyVM()
                {
                    StudyVM = studyVM
                };
            }
        }

        /// <summary>
        /// Opens a study from an .oaf or an .npx file, rejecting a missing file or any other
        /// extension with a Problem result. For .npx studies flagged IsPart11 the file's
        /// SaveVersion must equal the version the audit service holds for the study's GUID,
        /// otherwise the study is cleared and not opened. After the access check passes, empty
        /// normalization lists are filled, the first plate's panel, run and QC control become the
        /// selection, and every panel in use is refreshed before a StudyVM is returned.
        /// </summary>
        public static ReturnClassStudyVM LoadStudy(string filePath, IStudyData studyData, IBlackberryAppData appData, Pelmemex.Blackberry.Services.IAuditService auditService,
            AuditHelper auditHelper, EFDataAccessLibrary.Repositories.UserRepository repo = null,
            Microsoft.AspNetCore.Identity.UserManager<EFDataAccessLibrary.Models.P11User> userManager = null)
        {
            if (!File.Exists(filePath))
            {
                return new ReturnClassStudyVM()
                {
                    Problem = "File not found"
                };
            }

            if (studyData == null)
            {
                throw new ArgumentException("No user study data");
            }

            lock (studyData)
            {
                // Extensions are compared after ToLower, so an upper-case .NPX file loads like a
                // lower-case one.
                if (Path.GetExtension(filePath).ToLower() == ".oaf") // old npx manager project file
                {
                    studyData.LoadOAFProject(filePath, CreateAppData(appData));

                    // The access check runs after loading because LoadStudySpecification reads
                    // CurrentProject; on failure the just-loaded study is closed with an audit
                    // entry.
                    var loadStudySpecificationResult = LoadStudyRequirementCheck(studyData, appData, auditHelper, repo, userManager);

                    if (loadStudySpecificationResult != SpecificationResult.Success)
                    {
                        return new ReturnClassStudyVM()
                        {
                            Problem = loadStudySpecificationResult.ErrorMessage
                        };
                    }

                    // Only a history message is written for .oaf files; this path has no version
                    // check and no load audit entry.
                    HistoryLog.LogMessage(studyData.CurrentProject, studyData.OlinkUser, "NPX Manager project file imported");
                }
                else if (Path.GetExtension(filePath).ToLower() == ".npx")
                {
                    studyData.LoadStudy(filePath, CreateAppData(appData));

                    if (studyData.CurrentProject.IsPart11)
                        {
                        // GetSaveVersion gives null when the audit database has no record for this
                        // GUID; both that and a mismatch stop the load.
                        var savedVersion = auditService.GetSaveVersion(studyData.CurrentProject.GUID);

                        // Example: a file at SaveVersion 3 against a database value of 5 is
                        // rejected as an older copy; equal values pass.
                        if (savedVersion == null || studyData.CurrentProject.SaveVersion != savedVersion)
                        {
                            string studyfileVersion = studyData.CurrentProject.SaveVersion.ToString();
                            string message = savedVersion == null ? "There is no exsisting database record for saved version (auditlog version) for the study that is loading, " +
                                "that is needed when a P11 study is loaded. Have the database been changed? The study was not opened."
                                : "File saved version and the databased saved version (auditlog version) differ.  The study file Save version is " +
                                studyfileVersion + ". The database version is " + savedVersion.Value.ToString() + ", they should be the same. Is the studyfile an old copy? The study was not opened.";

                            // The study is cleared directly, without the audited close used
                            // elsewhere.
                            studyData.ClearStudy();

                            return new ReturnClassStudyVM()
                            {
                                Problem = message
                            };
                        }
                    }

                    var loadStudySpecificationResult = LoadStudyRequirementCheck(studyData, appData, auditHelper, repo, userManager);

                    if (loadStudySpecificationResult != SpecificationResult.Success)
                    {
                        return new ReturnClassStudyVM()
                        {
                            Problem = loadStudySpecificationResult.ErrorMessage
                        };
                    }  

                    // The load is audited only after both the version check and the access check
                    // pass.
                    auditHelper.LogLoad(studyData.CurrentProject, filePath).Execute();
                }
                else
                {
                    return new ReturnClassStudyVM()
                    {
                        Problem = "Invalid study file extension"
                    };
                }

                // Fills the method list only if the loaded project's list is empty.
                SetValidNormalizationMethods(studyData.CurrentProject.PanelType, studyData.CurrentProject.ValidNormalizationMethods);

                // With no plates, no run, panel or QC control is selected here and no panel is
                // refreshed.
                if (studyData.CurrentProject.Plates != null && studyData.CurrentProject.Plates.Count > 0)
                {
                    // SelectedRun maps a panel GUID to the run GUID shown for it; only the first
                    // plate's panel gets an entry here.
                    studyData.SelectedRun[studyData.CurrentProject.Plates[0].Panel.GUID] = studyData.CurrentProject.Plates[0].GUID;
                    studyData.SelectedPanel = studyData.CurrentProject.Plates[0].Panel.GUID;

                    //Update the SelectedQCControl if there is an equal PanelShortName in SelectedQCControls
                    if (studyData.CurrentProject.SelectedQCControls.Any(q =>
                    q.Key.ToUpper() == studyData.CurrentProject.Plates[0].Panel.ShortName.ToUpper()))
                    {
                        // Short names are compared upper-cased in the check above, and the lookup
                        // here uses the upper-cased short name as the key.
                        studyData.SelectedQCControl = studyData.CurrentProject.SelectedQCControls[studyData.CurrentProject.Plates[0].Panel.ShortName.ToUpper()].GUID;

                        // AllQCControls is flattened across both dictionary levels to find the
                        // control instance with the stored GUID; if none matches, null is passed
                        // on.
                        var matchingControl = studyData.CurrentProject.AllQCControls.SelectMany(x => x.Value).Select(x => x.Value).FirstOrDefault(x => x.GUID == studyData.SelectedQCControl);
                        ChangeSelectedQCControl(studyData, (QCControl)matchingControl);
                    }
                    else
                    {
                        // Guid.Empty marks that no QC control is selected.
                        studyData.SelectedQCControl = Guid.Empty;
                    }


                    // Every panel in use is recomputed so its derived data match the loaded
                    // project and the QC control chosen above.
                    foreach (var panel in studyData.CurrentProject.Plates.Select(x => x.Panel).Distinct())
                    {
                        CommonUtils.RefreshDataForPanel(studyData, panel, auditHelper);
                    }
                }

                var studyVM = StudyTranslator.GetStudyVMFromOlink(studyData.CurrentProject,studyData.CurrentArchive);

                return new ReturnClassStudyVM()
                {
                    StudyVM = studyVM
                };
            }
        }

        /// <summary>
        /// Runs the load access check against the loaded project and the user session; on failure
        /// the study is closed with an audit entry before the result is returned, so callers only
        /// report its message.
        /// </summary>
        private static SpecificationResult LoadStudyRequirementCheck(IStudyData studyData, IBlackberryAppData appData, AuditHelper auditHelper, EFDataAccessLibrary.Repositories.UserRepository repo,
            Microsoft.AspNetCore.Identity.UserManager<EFDataAccessLibrary.Models.P11User> userManager)
        {
            var accessSpecification = new LoadStudySpecification(studyData.CurrentProject, appData.UserSession, repo, userManager);
            var accessStudySpecificationResult = accessSpecification.Validate();

            HandleSpecificationCheckResult(studyData, auditHelper, accessStudySpecificationResult);
            return accessStudySpecificationResult;
        }

        /// <summary>
        /// Same pattern as the load check, but the specification sees only the session, and a
        /// failure closes whatever study is open at that point.
        /// </summary>
        private static SpecificationResult NewStudyRequirementCheck(IStudyData studyData, IBlackberryAppData appData, AuditHelper auditHelper, EFDataAccessLibrary.Repositories.UserRepository repo,
            Microsoft.AspNetCore.Identity.UserManager<EFDataAccessLibrary.Models.P11User> userManager)
        {
            var accessSpecification = new CreateStudySpecification(appData.UserSession, repo, userManager);
            var accessStudySpecificationResult = accessSpecification.Validate();

            HandleSpecificationCheckResult(studyData, auditHelper, accessStudySpecificationResult);
            return accessStudySpecificationResult;
        }

        /// <summary>
        /// Closes the current study through the audit helper when the check failed; a Success
        /// result leaves everything as is.
        /// </summary>
        private static void HandleSpecificationCheckResult(IStudyData studyData,
            AuditHelper auditHelper, SpecificationResult accessStudySpecificationResult)
        {
            if (accessStudySpecificationResult != SpecificationResult.Success)
            {
                auditHelper.LogCloseStudy(studyData.CurrentProject).Execute(studyData.CloseStudy);
            }
        }

        /// <summary>
        /// Closes the current study under the lock, with the close passed as the callback of the
        /// audit entry's Execute; it only requires studyData itself to be non-null.
        /// </summary>
        public static void CloseStudy(IStudyData studyData, AuditHelper auditHelper)
        {
            if (studyData == null)
            {
                throw new ArgumentException("No user study data");
            }

            lock (studyData)
            {
                auditHelper.LogCloseStudy(studyData.CurrentProject).Execute(studyData.CloseStudy);
            }
        }

        /// <summary>
        /// Moves every plate of a panel to another version of the same panel. The old panel is
        /// found by GUID among all versions, its ShortName selects that panel's version dictionary
        /// and NewVersion picks the replacement; either lookup failing throws. Only plates on a
        /// different version are changed, logged and flagged as modified. Example: plates on
        /// version 1 with NewVersion 2 move to version 2, plates already on 2 are left alone, and
        /// the new panel is refreshed in every case.
        /// </summary>
        public static StudyVM ChangePanelVersion(ChangePanelVersionData data, IStudyData studyData, AuditHelper auditHelper)
        {
            if (studyData == null)
            {
                throw new ArgumentException("No user study data");
            }

            lock (studyData)
            {
                // Inside the lock the open-study check is made against the state this call is
                // about to change.
                if (studyData == null || studyData.CurrentProject == null)
                {
                    throw new ArgumentException("No study opened");
                }

                // AllPanels is keyed by short name and then by version, so flattening both levels
                // finds the panel whatever its version.
                var oldPanel = studyData.CurrentProject.AllPanels.SelectMany(x => x.Value).Select(x => x.Value).FirstOrDefault(x => x.GUID == data.PanelGUID);

                if (oldPanel == null)
                {
                    throw new ArgumentException($"No panel for GUID {data.PanelGUID}");
                }

                // GetValueOrDefault gives null when that version is absent, which the next check
                // turns into an ArgumentException.
                var newPanel = studyData.CurrentProject.AllPanels[oldPanel.ShortName].GetValueOrDefault(data.NewVersion);

                if (newPanel == null)
                {
                    throw new ArgumentException($"Could not locate panel {oldPanel.Name} v.{data.NewVersion}");
                }

                // Matching by Name, not GUID, selects plates on any panel object with the old
                // panel's name, whatever their version.
                foreach (var plate in studyData.CurrentProject.Plates.Where(x => x.Panel.Name == oldPanel.Name))
                {
                    var oldPlatePanel = plate.Panel;

                    if (oldPlatePanel.Version != newPanel.Version)
                    {
                        plate.Panel = newPanel;
                        HistoryLog.LogMessage(studyData.CurrentProject, studyData.OlinkUser, $"Changed Panel Data File for {plate.Name} from {oldPlatePanel} to {newPanel}");
                        auditHelper.LogChangePanelFile(studyData.CurrentProject, plate.Name, oldPlatePanel.ToString(), newPanel.ToString()).Execute();
                        studyData.CurrentProject.IsModified = true;
                    }
                }

                CommonUtils.RefreshDataForPanel(studyData, newPanel, auditHelper);
                var studyVM = StudyTranslator.GetStudyVMFromOlink(studyData.CurrentProject, studyData.CurrentArchive);
                return studyVM;
            }
        }

        /// <summary>
        /// Makes another QC control the selected one for its panel: it is stored in
        /// SelectedQCControls under the upper-cased PanelShortName, passed to the project, and the
        /// first plate panel with that short name is refreshed. A null request or a Guid.Empty in
        /// either GUID returns the current StudyVM unchanged. The new GUID must exist in
        /// AllQCControls and some plate must use its panel, or the lookups throw. No history or
        /// audit entry is written and IsModified is left as is.
        /// </summary>
        public static StudyVM ChangeQCControl(ChangeQCControlData data, IStudyData studyData, AuditHelper auditHelper)
        {
            if (studyData == null)
            {
                throw new ArgumentException("No user study data");
            }

            lock (studyData)
            {
                if (studyData == null || studyData.CurrentProject == null)
                {
                    throw new ArgumentException("No study opened");
                }

                // Only Guid.Empty triggers this early return; a null GUID compares unequal to
                // Guid.Empty and goes on to the lookup.
                if (data is null || data.NewQCControlGuid == Guid.Empty
                    || data.OldQCControlGUID == Guid.Empty)
                {
                    return StudyTranslator.GetStudyVMFromOlink(studyData.CurrentProject, studyData.CurrentArchive);
                }

                var newSelectedQCControler = (QCControl)studyData.CurrentProject.AllQCControls.SelectMany(x => x.Value).Select(x => x.Value).FirstOrDefault(x => x.GUID == data.NewQCControlGuid);
                studyData.CurrentProject.SelectedQCControls[newSelectedQCControler.PanelShortName.ToUpper()] = newSelectedQCControler;
                ChangeSelectedQCControl(studyData, newSelectedQCControler);

                // Short names are upper-cased on both sides, matching how SelectedQCControls is
                // keyed; First throws when no plate uses the panel.
                var panel = studyData.CurrentProject.Plates.Where(p => p.Panel.ShortName.ToUpper() == newSelectedQCControler.PanelShortName.ToUpper()).Select(x => x.Panel).First();

                CommonUtils.RefreshDataForPanel(studyData, panel, auditHelper);
                var studyVM = StudyTranslator.GetStudyVMFromOlink(studyData.CurrentProject, studyData.CurrentArchive);
                return studyVM;
            }
        }

        /// <summary>
        /// Restores sample IDs only when the study is anonymized (a checksum is stored) and the
        /// supplied password hashes to that stored checksum; a wrong password throws before
        /// anything changes. On success the project is de-anonymized with the password, marked
        /// modified and logged to history and audit.
        /// </summary>
        public static StudyVM DeanonymizeSampleIDs(AnonymizeSamplesData data, IStudyData studyData, string? integrityPassword, AuditHelper auditHelper)
        {
            if (studyData == null)
            {
                throw new ArgumentException("No user study data");
            }

            lock (studyData)
            {
                if (studyData == null || studyData.CurrentProject == null)
                {
                    throw new ArgumentException("No study opened");
                }

                // An empty checksum means the study is not anonymized; AnonymizeSampleIDs checks
                // the same field the other way round.
                if (string.IsNullOrWhiteSpace(studyData.CurrentProject.AnonymizePasswordChecksum))
                {
                    throw new ArgumentException("Study is not anonymized");
                }

                if (string.IsNullOrWhiteSpace(data.Password))
                {
                    throw new ArgumentException("No password provided");
                }

                // The hash is computed in the same way as in AnonymizeSampleIDs, so the two can be
                // compared as strings.
                var checksum = new Checksum() { Password = integrityPassword };
                var hash = checksum.CalculateHash(data.Password);

                // Plain string inequality, so the hashes must match exactly, including case.
                if (studyData.CurrentProject.AnonymizePasswordChecksum != hash)
                {
                    throw new Exception("Password did not match");
                }

                studyData.CurrentProject.Deanonymize(data.Password);
                studyData.CurrentProject.IsModified = true;
                HistoryLog.LogMessage(studyData.CurrentProject, studyData.OlinkUser, "Study de-anonymized");
                auditHelper.LogDeanonymizedStudy(studyData.CurrentProject).Execute();
                var studyVM = StudyTranslator.GetStudyVMFromOlink(studyData.CurrentProject, studyData.CurrentArchive);
                return studyVM;
            }
        }

        /// <summary>
        /// Refuses a study that already holds a checksum, then anonymizes with the password and its
        /// hash. A blank password is rejected before anything changes.
        /// </summary>
        public static StudyVM AnonymizeSampleIDs(AnonymizeSamplesData data, IStudyData studyData, string? integrityPassword, AuditHelper auditHelper)
        {
            if (studyData == null)
            {
                throw new ArgumentException("No user study data");
            }

            lock (studyData)
            {
                if (studyData == null || studyData.CurrentProject == null)
                {
                    throw new ArgumentException("No study opened");
                }

                if (!string.IsNullOrWhiteSpace(studyData.CurrentProject.AnonymizePasswordChecksum))
                {
                    throw new ArgumentException("Study is already anonymized");
                }

                if (string.IsNullOrWhiteSpace(data.Password))
                {
                    throw new ArgumentException("No password provided");
                }

                var checksum = new Checksum() { Password = integrityPassword };

                // Anonymize receives both the plain password and its hash; DeanonymizeSampleIDs
                // later compares a fresh hash with AnonymizePasswordChecksum.
                studyData.CurrentProject.Anonymize(data.Password, checksum.CalculateHash(data.Password));
                studyData.CurrentProject.IsModified = true;
                HistoryLog.LogMessage(studyData.CurrentProject, studyData.OlinkUser, "Study anonymized");
                auditHelper.LogAnonymizedStudy(studyData.CurrentProject).Execute();
                var studyVM = StudyTranslator.GetStudyVMFromOlink(studyData.CurrentProject, studyData.CurrentArchive);
                return studyVM;
            }
        }

        /// <summary>
        /// Read-only, so no lock is taken.
        /// </summary>
        public static IEnumerable<SampleDatasetVM> GetDatasetSamples(IStudyData studyData)
        {
            if (studyData == null || studyData.CurrentProject == null)
            {
                throw new ArgumentException("No study opened");
            }

            return StudyTranslator.GetSampleDatasetFromOlink(studyData.CurrentProject);
        }

        /// <summary>
        /// Replaces the whole sample selection rather than merging; an empty sequence clears it,
        /// and duplicate GUIDs are added as given.
        /// </summary>
        public static IEnumerable<SampleDatasetVM> SetDatasetSamples(IEnumerable<Guid> sampleGuids, IStudyData studyData)
        {
            if (studyData == null || studyData.CurrentProject == null)
            {
                throw new ArgumentException("No study opened");
            }

            lock (studyData)
            {
                // Clear and AddRange run under the lock, so other callers that take the lock never
                // see a half-filled list.
                studyData.CurrentProject.SampleDataset.Clear();
                studyData.CurrentProject.SampleDataset.AddRange(sampleGuids);
                studyData.CurrentProject.IsModified = true;
                return StudyTranslator.GetSampleDatasetFromOlink(studyData.CurrentProject);
            }
        }

        /// <summary>
        /// Gathers run metrics at three levels into one flat list: per plate and per panel from
        /// RunMetrics, keyed by the plate or panel object, and per sample footprint from
        /// SameFootprintRunMetrics, keyed by the footprint string. Each entry carries the metric
        /// group key and the owner ID (plate GUID, panel GUID or footprint string). The normalized
        /// flag is true when the metric's method name equals the display name of the plate's
        /// current normalization.
        /// </summary>
        public static List<RunMetricsVM> GetStudyMetrics(IStudyData studyData)
        {
            if (studyData == null || studyData.CurrentProject == null)
            {
                throw new ArgumentException("No study opened");
            }

            List<RunMetricsVM> list = new List<RunMetricsVM>();
            List<Panel> panelList = new List<Panel>();
            List<string> chipBarcodeList = new List<string>();

            foreach (var plate in studyData.CurrentProject.Plates)
            {
                panelList.Add(plate.Panel);
                // Holds each plate's GetSampleFootprint value; plates sharing a footprint add
                // repeats, which Distinct removes below.
                chipBarcodeList.Add(plate.GetSampleFootprint());

                if (studyData.CurrentProject.RunMetrics.ContainsKey(plate))
                {
                    foreach (var method in studyData.CurrentProject.RunMetrics[plate])
                    {
                        foreach (var metrics in method.Value)
                        {
                            // Example: a metric recorded under the display name of the plate's
                            // current method is flagged normalized, one recorded under any other
                            // method is not.
                            bool normalized = metrics.NormalizationMethod == plate.NormalisationMethod.GetDisplayName();
                            list.Add(RunMetricsTranslation.FromOlink(metrics, method.Key.ToString(), plate.GUID.ToString(), normalized));
                        }
                    }
                }
            }

            // Distinct keeps one entry per panel, so panel metrics are not added twice when
            // several plates share a panel.
            foreach (var panel in panelList.Distinct())
            {
                if (studyData.CurrentProject.RunMetrics.ContainsKey(panel))
                {
                    // Panel-level metrics take the normalization of the first plate found with
                    // this panel's GUID.
                    var plate = studyData.CurrentProject.Plates.Where(plate => plate.Panel.GUID == panel.GUID).First();

                    foreach (var method in studyData.CurrentProject.RunMetrics[panel])
                    {
                        foreach (var metrics in method.Value)
                        {
                            bool normalized = metrics.NormalizationMethod == plate.NormalisationMethod.GetDisplayName();
                            list.Add(RunMetricsTranslation.FromOlink(metrics, method.Key.ToString(), panel.GUID.ToString(), normalized));
                        }
                    }
                }
            }

            // Distinct also means each footprint group is reported once.
            foreach (var samePanelPlatesStr in chipBarcodeList.Distinct())
            {
                if (studyData.CurrentProject.SameFootprintRunMetrics.ContainsKey(samePanelPlatesStr))
                {
                    foreach (var method in studyData.CurrentProject.SameFootprintRunMetrics[samePanelPlatesStr])
                    {
                        foreach (var metrics in method.Value)
                        {
                            // Footprint-level metrics are always flagged as not normalized.
                            list.Add(RunMetricsTranslation.FromOlink(metrics, method.Key.ToString(), samePanelPlatesStr, false));
                        }
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Read-only access, so no lock is taken.
        /// </summary>
        public static List<string> GetDatasetAssays(IStudyData studyData)
        {
            if (studyData == null || studyData.CurrentProject == null)
            {
                throw new ArgumentException("No study opened");
            }

            return studyData.CurrentProject.AssayDataset;
        }
#nullable disable
        /// <summary>
        /// Replaces the whole assay selection, as SetDatasetSamples does for samples; entries are
        /// not checked against the study's assays.
        /// </summary>
        public static List<string> SetDatasetAssays(IEnumerable<string> assaysIDS, IStudyData studyData)
        {
            if (studyData == null || studyData.CurrentProject == null)
            {
                throw new ArgumentException("No study opened");
            }

            lock (studyData)
            {
                studyData.CurrentProject.AssayDataset.Clear();
                studyData.CurrentProject.AssayDataset.AddRange(assaysIDS);
                studyData.CurrentProject.IsModified = true;
                return studyData.CurrentProject.AssayDataset;
            }
        }

        /// <summary>
        /// Copies the study file as last saved on disk to copyToPath and returns the copy's path
        /// and byte length; unsaved in-memory changes are not included. No open-study check or lock
        /// is taken.
        /// </summary>
        public static StudyFileInfo GenerateStudyCopy(IStudyData studyData, string copyToPath)
        {
            string originalStudyPath = studyData.CurrentArchive.FilePath;

            string copyPath = copyToPath;
            long copyLength = 0;
            CommonUtils.CopyFile(originalStudyPath, copyPath);

            // The copy is opened only to read its length; the using block closes it at once.
            using (FileStream fs = File.Open(copyPath, FileMode.Open))
            {
                copyLength = fs.Length;
            }

            return new StudyFileInfo()
            {
                Path = copyPath,
                Size = copyLength
            };
        }

        #endregion

        #region Helper functions

        /// <summary>
        /// The name holds the save version and the current file time, so successive saves produce
        /// distinct temp names; the temp file lies beside the study file it replaces.
        /// </summary>
        private static string GenerateTempFilePathForP11(string filePath, int version)
        {
            return Path.Combine(Path.GetDirectoryName(filePath) ?? "", $"{Path.GetFileNameWithoutExtension(filePath)}_SaveVersion_{version}_{DateTime.Now.ToFileTime()}.npx");
        }

        private static string GenerateTempFilePath(string filePath)
        {
            return Path.Combine(Path.GetDirectoryName(filePath) ?? "", $"{Path.GetFileNameWithoutExtension(filePath)}_{DateTime.Now.ToFileTime()}.npx");
        }

        #endregion
    }
}
