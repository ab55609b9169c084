using Pelmemex.Blackberry.BusinessLogic;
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
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using AuthenticationLibrary.Session;
using EFDataAccessLibrary.Models;

namespace Pelmemex.Blackberry.BusinessLogic
{
    /// <summary>
    /// Business logic for plate/run manipulation
    /// </summary>
    public static class PlateUtils
    {
        /// <summary>
        /// Select/Open a run (records the run as the selected run for the panel)
        /// </summary>
        /// <param name="pd"></param>
        /// <param name="studyData"></param>
        /// <exception cref="ArgumentException"></exception>
        public static void SelectRun(RunData pd, IStudyData studyData)
        {
            if (studyData == null || studyData.CurrentProject == null)
            {
                throw new ArgumentException("No study opened");
            }

            // lock the study data just while doing this
            lock(studyData)
            {
                // Stores one selected run per panel, so selecting a run replaces any earlier
                // selection for that panel.
                studyData.SelectedRun[pd.PanelGUID] = pd.RunGUID;
            }
        }

        /// <summary>
        /// Update the run information
        /// </summary>
        /// <param name="data"></param>
        /// <param name="studyData"></param>
        /// <param name="auditHelper"></param>
        /// <exception cref="ArgumentException"></exception>
        public static RunVM UpdateRun(RunData data, IStudyData studyData, AuditHelper auditHelper, IBlackberryAppData appData)
        {
            if (studyData == null || studyData.CurrentProject == null)
            {
                throw new ArgumentException("No study opened");
            }

            // lock the study just while updating the run
            lock(studyData)
            {
                // Runs are matched by GUID, not by name.
                var run = studyData.CurrentProject.Plates.FirstOrDefault(x => x.GUID == data.RunGUID);
                if (run == null)
                {
                    throw new ArgumentException("Could not locate run: " + data.RunGUID);
                }

                // update string properties
                CommonUtils.UpdateString(studyData.CurrentProject, studyData.OlinkUser, run, $"Plate {data.RunName}", "Name", data.RunName, "Name", auditHelper);
                // The label uses the rerun name, unlike the other fields, which use the run name.
                CommonUtils.UpdateString(studyData.CurrentProject, studyData.OlinkUser, run, $"Plate {data.RerunOfRunName}", "RerunOfName", data.RerunOfRunName, "Rerun Of (Name)", auditHelper);
                CommonUtils.UpdateString(studyData.CurrentProject, studyData.OlinkUser, run, $"Plate {data.RunName}", "ReviewComments", data.RunNotes, "Review Comments", auditHelper);
                CommonUtils.UpdateString(studyData.CurrentProject, studyData.OlinkUser, run, $"Plate {data.RunName}", "ReagentPlateBarcode", data.ReagentPlateBarcode, "Reagent Plate Barcode", auditHelper);
                CommonUtils.UpdateString(studyData.CurrentProject, studyData.OlinkUser, run, $"Plate {data.RunName}", "PanelLotID", data.PanelLotID, "Panel Lot ID", auditHelper);
                CommonUtils.UpdateString(studyData.CurrentProject, studyData.OlinkUser, run, $"Plate {data.RunName}", "SamplePlateLotID", data.SamplePlateLotID, "Sample Plate Lot ID", auditHelper);
                CommonUtils.UpdateString(studyData.CurrentProject, studyData.OlinkUser, run, $"Plate {data.RunName}", "SamplePlateBarcode", data.SamplePlateBarcode, "Sample Plate Barcode", auditHelper);

                // update boolean properties
                CommonUtils.UpdateBoolean(studyData.CurrentProject, studyData.OlinkUser, run, $"Plate {data.RunName}", "QCReviewComplete", data.CompletedQC, null, auditHelper);
                if (data.CompletedQC)
                {
                    HistoryLog.LogMessage(studyData.CurrentProject, studyData.OlinkUser, $"Approved QC review for plate {run.Name}");
                    // Approval is logged every time this is called with CompletedQC set, even if
                    // the run was already approved.
                    auditHelper.LogApprove(studyData.CurrentProject, run).Execute();
                    var session = appData.UserSession;
                    P11User user = null;
                    if (session != null)
                    {
                        var status = session.Status;
                        if (status == Status.Authenticated)
                        {
                            user = session.CurrentUser as P11User;
                        }
                    }

                    // For Part 11 studies, the approver is the user of a session whose status is
                    // Succeeded. With no such session, the field is set to an empty string. Other
                    // studies use the study's user.
                    if (studyData.CurrentProject.IsPart11)
                    {
                        run.QCReviewCompletedBy = user?.UserName ?? string.Empty;
                    }
                    else
                    {
                        run.QCReviewCompletedBy = studyData.OlinkUser.UserName;
                    }
                }
                else
                {
                    // Clearing the QC flag also clears who approved it, so the approver never
                    // outlives the approval.
                    run.QCReviewCompletedBy = string.Empty;
                }

                // stop the run ordering from changing by marking it modified
                studyData.CurrentProject.SortPlates();
                studyData.CurrentProject.IsModified = true;

                // return a new run vm
                return RunTranslator.GetRunVMFromOlink(run, studyData.CurrentProject, false);
            }
        }

        /// <summary>
        /// Get the run view models from the open study
        /// </summary>
        /// <param name="studyData"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        public static IEnumerable<RunVM> GetCurrentRuns(IStudyData studyData)
        {
            if (studyData == null || studyData.CurrentProject == null)
            {
                throw new ArgumentException("No study opened");
            }

            // locking the project to ensure consistent data
            lock(studyData)
            {
                return RunTranslator.GetRunVMsFromOlink(studyData.CurrentProject, true);
            }
        }

        /// <summary>
        /// Get the subset of run view models for the current study's plates in chunks of 10
        /// </summary>
        /// <param name="startIndex"></param>
        /// <param name="studyData"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        public static IEnumerable<RunVM> GetCurrentRunPages(int startIndex, IStudyData studyData)
        {
            if (studyData == null || studyData.CurrentProject == null)
            {
                throw new ArgumentException("No study opened");
            }

            // locking the project to ensure consistent data
            lock(studyData)
            {
                // Pages hold 10 plates. For example, with 25 plates, a start index of 20 returns 5
                // plates. A start index of 25 or more returns null rather than an empty list.
                if (studyData.CurrentProject.Plates.Count > startIndex)
                {
                    return RunTranslator.GetRunVMsFromOlink(studyData.CurrentProject, studyData.CurrentProject.Plates.Skip(startIndex).Take(10), true);
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Get the run results from an opened project
        /// </summary>
        /// <param name="guid"></param>
        /// <param name="studyData"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        public static RunVM GetRunResults(string guid, IStudyData studyData)
        {
            // check if study is open
            if (studyData == null || studyData.CurrentProject == null)
            {
                throw new ArgumentException("No study opened");
            }

            // The GUID is compared as a string, so the input must use the same format that
            // Guid.ToString produces.
            var run = studyData.CurrentProject.Plates.FirstOrDefault(x => x.GUID.ToString() == guid);
            if (run == null)
            {
                throw new ArgumentException("Could not locate run: " + guid);
            }

            return RunTranslator.GetRunVMFromOlink(run, studyData.CurrentProject, true);
        }

        /// <summary>
        /// Get the run view models from the open study
        /// </summary>
        /// <param name="studyData"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        public static IEnumerable<RunVM> GetCurrentRunsNoSamples(IStudyData studyData)
        {
            if (studyData == null || studyData.CurrentProject == null)
            {
                // Unlike the other getters, this returns null instead of throwing when no study is
                // open.
                return null;
            }

            // locking the project to ensure consistent data
            lock(studyData)
            {
                return RunTranslator.GetRunVMsFromOlink(studyData.CurrentProject, false);
            }
        }

        /// <summary>
        /// Get the samples for the specified run
        /// </summary>
        /// <param name="runName"></param>
        /// <param name="studyData"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        public static SampleVM GetRunSamples(string runName, IStudyData studyData)
        {
            if (studyData == null || studyData.CurrentProject == null)
            {
                throw new ArgumentException("No study opened");
            }

            lock(studyData)
            {
                // Only the first sample view model for the run name is returned, or null if there
                // is none.
                return RunTranslator.GetSampleVMsFromOlink(studyData.CurrentProject, runName).FirstOrDefault();
            }
        }

        #region Plate/run failure operations (set as failed/update datalist after change)

        /// <summary>
        /// Set a run as failed
        /// </summary>
        /// <param name="data"></param>
        /// <param name="studyData"></param>
        /// <param name="auditHelper"></param>
        /// <exception cref="ArgumentException"></exception>
        public static void SetFailedRun(SampleStatusData data, IStudyData studyData, AuditHelper auditHelper)
        {
            if (studyData == null || studyData.CurrentProject == null)
            {
                throw new ArgumentException("No study opened");
            }

            // lock the study just while setting the plate as failed
            lock(studyData)
            {
                var plate = studyData.CurrentProject.Plates.FirstOrDefault(x => x.GUID == data.RunGUID);
                if (plate == null)
                {
                    throw new ArgumentException("Could not locate run");
                }

                if (data.Failed)
                {
                    HistoryLog.LogMessage(studyData.CurrentProject, studyData.OlinkUser, $"Marked plate {plate.Name} as user failed. Reason: {data.Reason}");
                    auditHelper.LogSetPlateAsFailed(studyData.CurrentProject, plate, data.Reason).Execute(() =>
                    {
                        plate.QCFailed = true;
                        plate.QCFailedReason = data.Reason;
                    });
                }
                else
                {
                    HistoryLog.LogMessage(studyData.CurrentProject, studyData.OlinkUser, $"Marked plate {plate.Name} as user valid. Reason: {data.Reason}");
                    auditHelper.LogSetPlateAsValid(studyData.CurrentProject, plate, data.Reason).Execute(() =>
                    {
                        plate.QCFailed = false;
                        plate.QCFailedReason = string.Empty;
                    });
                }

                // regardless of integrity level this plate data change means it will need to be re-reviewed
                plate.QCReviewComplete = false;
                plate.QCReviewCompletedBy = string.Empty;

                // Refreshing covers the whole panel, because plate failure affects the panel's
                // data.
                CommonUtils.RefreshDataForPanel(studyData, plate.Panel, auditHelper);
            }
        }

        /// <summary>
        /// Set/clear samples as failed(using provided reason)
        /// </summary>
        /// <param name="data"></param>
        /// <param name="studyData"></param>
        /// <param name="auditHelper"></param>
        /// <exception cref="ArgumentException"></exception>
        public static void SetFailedSamples(SampleStatusData data, IStudyData studyData, AuditHelper auditHelper)
        {
            if (studyData == null || studyData.CurrentProject == null)
            {
                throw new ArgumentException("No study opened");
            }

            // lock the study just while setting the sample failure status
            lock(studyData)
            {
                var plate = studyData.CurrentProject.Plates.FirstOrDefault(x => x.GUID == data.RunGUID);
                if (plate == null)
                {
                    throw new ArgumentException("Could not locate run");
                }

                foreach (var sampleGUID in data.SampleGUIDs)
                {
                    var sample = plate.Samples.Values.FirstOrDefault(x => x.GUID == sampleGUID);
                    if (sample == null)
                    {
                        throw new ArgumentException("Could not locate sample");
                    }

                    // Only samples whose state actually changes are touched. A sample that failed
                    // without user action (Failed set, UserFailed clear) cannot be restored here.
                    // Only user-failed samples can be marked valid again, and any valid sample can
                    // be failed.
                    if (sample.Failed != data.Failed && (!sample.Failed || sample.UserFailed))
                    {
                        // to be able to only have filters that change sample status update the list of samples when changes happen
                        if (data.Failed)
                        {
                            HistoryLog.LogMessage(studyData.CurrentProject, studyData.OlinkUser, $"Marked sample {sample.Name} ({sample.Plate.Name}) as user failed. Reason: {data.Reason}");
                            auditHelper.LogSetSampleAsFailed(studyData.CurrentProject, sample, data.Reason).Execute(() =>
                            {
                                sample.Failed = true;
                                sample.UserFailed = true;
                                sample.FailedReason = data.Reason;
                            });
                        }
                        else
                        {
                            HistoryLog.LogMessage(studyData.CurrentProject, studyData.OlinkUser, $"Marked sample {sample.Name} ({sample.Plate.Name}) as user valid. Reason: {data.Reason}");
                            auditHelper.LogSetSampleAsValid(studyData.CurrentProject, sample, data.Reason).Execute(() =>
                            {
                                sample.Failed = false;
                                sample.UserFailed = false;
                                sample.FailedReason = string.Empty;
                            });
                        }

                        // regardless of integrity level this plate data change means it will need to be re-reviewed
                        plate.QCReviewComplete = false;
                        plate.QCReviewCompletedBy = string.Empty;
                    }
                }

                CommonUtils.RefreshDataForPanel(studyData, plate.Panel, auditHelper);
            }
        }

        /// <summary>
        /// Set individual datapoints as failed
        /// </summary>
        /// <param name="data"></param>
        /// <param name="studyData"></param>
        /// <param name="auditHelper"></param>
        /// <exception cref="ArgumentException"></exception>
        public static void SetFailedDatapoints(SampleStatusData data, IStudyData studyData, AuditHelper auditHelper)
        {
            if (studyData == null || studyData.CurrentProject == null)
            {
                throw new ArgumentException("No study opened");
            }

            // lock the study just while setting the datapoint failure status
            lock(studyData)
            {
                var plate = studyData.CurrentProject.Plates.FirstOrDefault(x => x.GUID == data.RunGUID);
                if (plate == null)
                {
                    throw new ArgumentException("Could not locate run");
                }

                foreach (var dpd in data.Datapoints)
                {
                    var sample = plate.Samples.Values.FirstOrDefault(x => x.GUID == dpd.SampleGUID);
                    if (sample == null)
                    {
                        throw new ArgumentException("Could not locate sample");
                    }

                    var dps = sample.Datapoints.Values.Where(x => x.GUID == dpd.DatapointGUID);
                    if (dps.Any())
                    {
                        foreach (var dp in dps)
                        {
                            if (data.Failed != dp.Failed)
                            {
                                // Same rule as for samples: a datapoint that failed without user
                                // action stays failed. Only user-failed datapoints can be
                                // restored.
                                if (!dp.Failed || dp.UserFailed)
                                {
                                    if (data.Failed)
                                    {
                                        HistoryLog.LogMessage(studyData.CurrentProject, studyData.OlinkUser, $"Marked datapoint for sample {sample.Name} ({sample.Plate.Name}), assay {dp.Assay.ShortName} as user failed. Reason: {data.Reason}");
                                        // The state change is handed to the audit entry and
                                        // applied when Execute runs it, so the audit record and
                                        // the change go together.
                                        auditHelper.LogSetDatapointAsFailed(studyData.CurrentProject, sample, dp, data.Reason).Execute(() =>
                                        {
                                            dp.Failed = true;
                                            dp.FailedReason = data.Reason;
                                            dp.UserFailed = true;
                                        });
                                    }
                                    else
                                    {
                                        HistoryLog.LogMessage(studyData.CurrentProject, studyData.OlinkUser, $"Marked datapoint for sample {sample.Name} ({sample.Plate.Name}), assay {dp.Assay.ShortName} as user valid. Reason: {data.Reason}");
                                        auditHelper.LogSetDatapointAsValid(studyData.CurrentProject, sample, dp, data.Reason).Execute(() =>
                                        {
                                            dp.Failed = false;
                                            dp.FailedReason = string.Empty;
                                            dp.UserFailed = false;
                                        });
                                    }


                                    // regardless of integrity level this plate data change means it will need to be re-reviewed
                                    plate.QCReviewComplete = false;
                                    plate.QCReviewCompletedBy = string.Empty;

                                    // Failing the extension control datapoint fails the whole
                                    // sample as well. This only happens when failing, never when
                                    // restoring, and is skipped if the sample is already failed.
                                    // Restoring the datapoint later leaves the sample failed.
                                    if (dp.Assay.ShortName.ToLower() == "ext ctrl" && !sample.Failed && data.Failed) // We are operating on a plate level, assuming one failure is for all. (sorry but it is true no exceptions so far)
                                    {
                                        HistoryLog.LogMessage(studyData.CurrentProject, studyData.OlinkUser, $"Marked sample {sample.Name} ({sample.Plate.Name}), assay {dp.Assay.ShortName} as user failed. Reason: {data.Reason}"); // Leaving for deprecation
                                        auditHelper.LogFailedExtCtrl(studyData.CurrentProject, sample, dp, data.Reason).Execute(() =>
                                        {
                                            sample.Failed = data.Failed;
                                            sample.UserFailed = true;
                                            sample.FailedReason = "Extension control failed: " + data.Reason;
                                        });
                                    }

                                    // This runs after every user change to a datapoint, so the
                                    // assay-level AssayFailed flag follows the datapoint states.
                                    DatapointFailedStatusChangedByUser(dp, studyData);
                                }
                            }
                        }
                    }
                }

                CommonUtils.RefreshDataForPanel(studyData, plate.Panel, auditHelper);
            }
        }

        /// <summary>
        /// Set assays as failed (by short name) for all samples in the plate
        /// </summary>
        /// <param name="data"></param>
        /// <param name="studyData"></param>
        /// <param name="auditHelper"></param>
        /// <exception cref="ArgumentException"></exception>
        public static void SetFailedAssays(SampleStatusData data, IStudyData studyData, AuditHelper auditHelper)
        {
            if (studyData == null || studyData.CurrentProject == null)
            {
                throw new ArgumentException("No study opened");
            }

            // lock the study just while setting the assay failure status
            lock(studyData)
            {
                var plate = studyData.CurrentProject.Plates.FirstOrDefault(x => x.GUID == data.RunGUID);
                if (plate == null)
                {
                    throw new ArgumentException("Could not locate run");
                }

                // Only assay names that matched at least one datapoint get collected. Requested
                // names that match nothing produce no history or audit entry.
                var failedAssayNames = new List<string>();
                foreach (var s in plate.Samples.Values)
                {
                    // AssayNames are matched exactly against ShortName. Datapoints on every sample
                    // of the plate are changed, whatever their current or automatic failure state.
                    var dps = s.Datapoints.Values.Where(x => data.AssayNames.Contains(x.Assay.ShortName));
                    if (dps.Any())
                    {
                        foreach (var dp in dps)
                        {
                            // Failed is written before the test below. Because of that, a
                            // datapoint that is Flagged keeps UserFailed, AssayFailed and the
                            // reason even when the assay is being restored. Only unflagged
                            // datapoints have them cleared.
                            dp.Failed = data.Failed;
                            if (dp.Failed || dp.Flagged)
                            {
                                dp.FailedReason = data.Reason;
                                dp.UserFailed = true;
                                dp.AssayFailed = true;
                            }
                            else
                            {
                                dp.FailedReason = string.Empty;
                                dp.UserFailed = false;
                                dp.AssayFailed = false;
                            }

                            if (!failedAssayNames.Contains(dp.Assay.ShortName))
                            {
                                failedAssayNames.Add(dp.Assay.ShortName);
                            }

                            // regardless of integrity level this plate data change means it will need to be re-reviewed
                            plate.QCReviewComplete = false;
                            plate.QCReviewCompletedBy = string.Empty;

                            // As in SetFailedDatapoints, failing the extension control assay also
                            // fails each sample on the plate that is not already failed. Here the
                            // state is set directly and the audit is logged afterwards.
                            if (dp.Assay.ShortName.ToLower() == "ext ctrl" && !s.Failed && data.Failed) //We are assuming only one ext control per plate.
                            {
                                s.Failed = data.Failed;
                                s.UserFailed = true;
                                s.FailedReason = "Extension control failed: " + data.Reason;
                                HistoryLog.LogMessage(studyData.CurrentProject, studyData.OlinkUser, $"Marked sample {s.Name} ({s.Plate.Name}), assay {dp.Assay.ShortName} as user failed. Reason: {data.Reason}"); // Leaving for deprecation
                                auditHelper.LogSampleFail(studyData.CurrentProject, s, dp.Assay.ShortName, data.Reason).Execute();
                            }
                        }
                    }
                }

                // One history and audit entry is written per distinct assay, after all datapoints
                // are changed, rather than one per datapoint.
                foreach (var assayName in failedAssayNames)
                {
                    if (data.Failed)
                    {
                        HistoryLog.LogMessage(studyData.CurrentProject, studyData.OlinkUser, $"Marked all datapoints for assay {assayName} as user failed. Reason: {data.Reason}");
                        auditHelper.LogAssayFail(studyData.CurrentProject, assayName, data.Reason).Execute();
                    }
                    else
                    {
                        HistoryLog.LogMessage(studyData.CurrentProject, studyData.OlinkUser, $"Marked all datapoints for assay {assayName} as user valid. Reason: {data.Reason}");
                        auditHelper.LogAssayValid(studyData.CurrentProject, assayName, data.Reason).Execute();
                    }
                }
                CommonUtils.RefreshDataForPanel(studyData, plate.Panel, auditHelper);
            }
        }

        /// <summary>
        /// Set flagged (Failed QC) samples to be (not) included in QC for the plate
        /// </summary>
        /// <param name="data"></param>
        /// <param name="studyData"></param>
        /// <param name="auditHelper"></param>
        /// <exception cref="ArgumentException"></exception>
        public static string SetIncludeQCSamples(SampleStatusData data, IStudyData studyData, AuditHelper auditHelper)
        {
            if (studyData == null || studyData.CurrentProject == null)
            {
                throw new ArgumentException("No study opened");
            }

            // lock the study just while setting the QC status
            lock(studyData)
            {
                var plate = studyData.CurrentProject.Plates.FirstOrDefault(x => x.GUID == data.RunGUID);
                if (plate == null)
                {
                    throw new ArgumentException("Could not locate run");
                }

                foreach (var sampleGUID in data.SampleGUIDs)
                {
                    var sample = plate.Samples.Values.FirstOrDefault(x => x.GUID == sampleGUID);
                    if (sample == null)
                    {
                        throw new ArgumentException("Could not locate sample");
                    }

                    // Only Flagged samples can be excluded from or included in QC. Other GUIDs are
                    // checked for existence and then ignored.
                    if (sample.Flagged)
                    {
                        // The flag is set before the audit runs. If logging throws, the flag is
                        // reverted and the message is returned. Samples handled earlier in the
                        // loop keep their change, and the panel refresh is not reached.
                        sample.RemovedFlagged = data.ExcludeQC;
                        try
                        {
                            if (data.ExcludeQC)
                            {
                                HistoryLog.LogMessage(studyData.CurrentProject, studyData.OlinkUser, $"Marked sample {sample.Name} ({sample.Plate.Name}) as excluded from QC"); // Leaving for deprecation
                                auditHelper.LogExcludeQC(studyData.CurrentProject, sample).Execute();
                            }
                            else
                            {
                                HistoryLog.LogMessage(studyData.CurrentProject, studyData.OlinkUser, $"Marked sample {sample.Name} ({sample.Plate.Name}) as included in QC."); // Leaving for deprecation
                                auditHelper.LogIncludeQC(studyData.CurrentProject, sample).Execute();
                            }
                        }
                        catch (Exception ex)
                        {
                            sample.RemovedFlagged = !data.ExcludeQC;
                            return ex.Message;
                        }


                        // regardless of integrity level this plate data change means it will need to be re-reviewed
                        plate.QCReviewComplete = false;
                        plate.QCReviewCompletedBy = string.Empty;
                    }
                }

                CommonUtils.RefreshDataForPanel(studyData, plate.Panel, auditHelper);
                // An empty string means success; otherwise the exception message from the audit is
                // returned.
                return "";
            }
        }
        #endregion

        #region Other run/plate data changes

        /// <summary>
        /// Update the sample name for the sample (recheck
        /// </summary>
        /// <param name="data"></param>
        /// <param name="studyData"></param>
        /// <param name="auditHelper"></param>
        /// <exception cref="ArgumentException"></exception>
        public static void UpdateSampleData(SampleUpdateData data, IStudyData studyData, AuditHelper auditHelper)
        {
            if (studyData == null || studyData.CurrentProject == null)
            {
                throw new ArgumentException("No study opened");
            }

            // lock the study just while updating the sample data
            lock(studyData)
            {
                var plate = studyData.CurrentProject.Plates.FirstOrDefault(x => x.GUID == data.RunGUID);
                if (plate == null)
                {
                    throw new ArgumentException("Could not locate run");
                }

                var sample = plate.Samples.Values.FirstOrDefault(x => x.GUID == data.Sample.Guid);
                if (sample == null)
                {
                    throw new ArgumentException("Could not locate sample");
                }

                var originalReplicate = sample.Replicate;
                var originalOriginalName = sample.OriginalName;
                var originalName = sample.Name;

                // now update some of the core properties
                sample.Replicate = 1;

                // set up the new names properly (first pass to get to original name)
                sample.OriginalName = data.Sample.Name;
                var newName = data.Sample.Name;
                // The new name is made unique within the plate by adding a replicate suffix.
                // Replicate is reset to 1 and pre-incremented, so the first suffix is "-2". For
                // example, if "S1" and "S1-2" are taken, the sample becomes "S1-3" with Replicate
                // 3. The sample being renamed is left out, so its current name does not count as
                // taken.
                while (plate.Samples.Values.Where(x => x != sample).Select(x => x.Name).Contains(newName))
                {
                    newName = $"{sample.OriginalName}-{++sample.Replicate}";
                }

                sample.Name = newName;

                // if anything has changed, record the history and audit for the overall changes here
                if (sample.Replicate != originalReplicate || sample.Name != originalOriginalName || sample.Name != originalName)
                {
                    HistoryLog.LogMessage(studyData.CurrentProject, studyData.OlinkUser, $"Changed sample name {sample.OriginalName} from {originalOriginalName} for plate {plate.Name}");
                    auditHelper.LogChangedSampleName(studyData.CurrentProject, originalOriginalName, sample.OriginalName, plate.Name).Execute();
                }

                // This runs after the name and replicate are set, so the plate's sample dictionary
                // reflects the new values.
                plate.RebuildSampleDictionary();

                // if this is a sample in an allocated manifest then potentially assign appropriately
                CommonUtils.AutoAssignPlateManifest(studyData.CurrentProject, plate);

                // changing sample names requires project to be saved
                studyData.CurrentProject.IsModified = true;
            }
        }

        /// <summary>
        /// Change the sample type for the selected samples in the plate
        /// </summary>
        /// <param name="data"></param>
        /// <param name="studyData"></param>
        /// <param name="auditHelper"></param>
        /// <exception cref="ArgumentException"></exception>
        public static void ChangeSampleType(SampleTypeChangeData data, IStudyData studyData, AuditHelper auditHelper, IBlackberryAppData appData)
        {
            if (studyData == null || studyData.CurrentProject == null)
            {
                throw new ArgumentException("No study opened");
            }

            // lock the study just while updating the sample types
            lock(studyData)
            {
                var plate = studyData.CurrentProject.Plates.FirstOrDefault(x => x.GUID == data.RunGUID);
                if (plate == null)
                {
                    throw new ArgumentException("Could not locate run");
                }

                foreach (var sampleGuid in data.SampleGUIDs)
                {
                    var sample = plate.Samples.Values.FirstOrDefault(x => x.GUID == sampleGuid);
                    if (sample == null)
                    {
                        throw new ArgumentException("Could not locate sample");
                    }

                    // The new type depends only on the requested name and the panel type, so it is
                    // the same for every sample in the loop.
                    var newType = Sample.GetSampleType(data.SampleType, plate.Panel.PanelType);
                    if (sample.Type != newType)
                    {
                        HistoryLog.LogMessage(studyData.CurrentProject, studyData.OlinkUser, $"Changed sample type for sample '{sample.Name}' to '{newType.Name}' on plate '{sample.Plate.Name}'.");
                        auditHelper.LogSampleTypeChange(studyData.CurrentProject, sample, newType).Execute(() =>
                        {
                            sample.Type = newType;
                        });
                    }
                }

                // autoassign plate layout to ensure it matches if someone picks the Sample type template...
                AutoAssignPlateLayout(plate, appData);

                // regardless of integrity level this plate data change means it will need to be re-reviewed
                plate.QCReviewComplete = false;
                plate.QCReviewCompletedBy = string.Empty;

                CommonUtils.RefreshDataForPanel(studyData, plate.Panel, auditHelper);
            }
        }

        /// <summary>
        /// Changes the sample type template to the sample type template file listed
        /// </summary>
        /// <param name="data"></param>
        /// <param name="studyData"></param>
        /// <param name="auditHelper"></param>
        /// <exception cref="ArgumentException"></exception>
        /// <exception cref="DirectoryNotFoundException"></exception>
        /// <exception cref="FileNotFoundException"></exception>
        public static void ChangeSampleTypeTemplate(SampleTemplateChangeData data, IStudyData studyData, AuditHelper auditHelper, IBlackberryAppData appData)
        {
            if (studyData == null || studyData.CurrentProject == null)
            {
                throw new ArgumentException("No study opened");
            }

            // lock the study just while updating the sample type template
            lock(studyData)
            {
                var plate = studyData.CurrentProject.Plates.FirstOrDefault(x => x.GUID == data.RunGUID);
                if (plate == null)
                {
                    throw new ArgumentException("Could not locate run");
                }

                // validate config folder (this will only be used to locate the config file!)
                // The config folder is the system data folder the server was started with.
                var configFolderPath = Controllers.DefaultController.SystemDataFolder;
                if (!Directory.Exists(configFolderPath))
                {
                    throw new DirectoryNotFoundException("Could not locate data folder: " + configFolderPath);
                }
                // An unknown template GUID changes nothing and raises no error. The config folder
                // check only decides whether an exception is thrown.
                var layout = appData.AllPlateSampleTemplates.FirstOrDefault(x => x.Guid == data.TemplateGUID);
                if (layout != null)
                {
                    // apply the new layout
                    HistoryLog.LogMessage(studyData.CurrentProject, studyData.OlinkUser, $"Changed sample control template to '{layout.Name}'.");
                    auditHelper.LogChangedSampleTemplate(studyData.CurrentProject, layout.Name).Execute();
                    studyData.CurrentProject.IsModified = true;

                    plate.ApplySampleTypeLayout(layout);

                    // regardless of integrity level this will trigger a review
                    plate.QCReviewComplete = false;
                    plate.QCReviewCompletedBy = string.Empty;

                    CommonUtils.RefreshDataForPanel(studyData, plate.Panel, auditHelper);
                }
            }
        }

        /// <summary>
        /// Changes the sample manifest template to the sample plate manifest file listed
        /// </summary>
        /// <param name="data"></param>
        /// <param name="studyData"></param>
        /// <param name="auditHelper"></param>
        /// <exception cref="ArgumentException"></exception>
        /// <exception cref="DirectoryNotFoundException"></exception>
        /// <exception cref="FileNotFoundException"></exception>
        public static void ChangeSampleManifest(SampleTemplateChangeData data, IStudyData studyData, AuditHelper auditHelper, IBlackberryAppData appData)
        {
            if (studyData == null || studyData.CurrentProject == null)
            {
                throw new ArgumentException("No study opened");
            }

            // lock the study just while updating the sample manifest
            lock(studyData)
            {
                var plate = studyData.CurrentProject.Plates.FirstOrDefault(x => x.GUID == data.RunGUID);
                if (plate == null)
                {
                    throw new ArgumentException("Could not locate run");
                }

                // Choosing the manifest already on the plate returns without logging, re-review or
                // refresh.
                if (plate.SamplePlateManifestGUID == data.TemplateGUID) // nothing to do - already set?
                {
                    return;
                }

                if (data.TemplateGUID != Guid.Empty)
                {
                    // if a layout is currently set then reapply it before applying the manifest
                    var existingLayout = appData.AllPlateSampleTemplates.FirstOrDefault(x => x.Guid == plate.SamplePlateLayoutGUID);
                    if (existingLayout != null)
                    {
                        plate.ApplySampleTypeLayout(existingLayout);
                    }

                    var spm = studyData.CurrentProject.SamplePlateManifests.FirstOrDefault(x => x.GUID == data.TemplateGUID);
                    if (spm == null)
                    {
                        // The layout may already have been reapplied by this point, so the plate
                        // can be changed even when this exception is thrown.
                        throw new ArgumentException("Could not locate plate manifest");
                    }
                    HistoryLog.LogMessage(studyData.CurrentProject, studyData.OlinkUser, $"Changed plate manifest to '{spm.PlateID}' for plate '{plate.ChipBarcode}'");
                    auditHelper.LogApplySamplePlateManifest(studyData.CurrentProject, spm.PlateID, plate.ChipBarcode).Execute(() =>
                    {
                        plate.ApplySamplePlateManifest(spm);
                        // After a manifest is applied, the layout GUID is cleared, so the plate
                        // records the manifest and no longer the layout. This happens only when
                        // the audited action runs.
                        plate.SamplePlateLayoutGUID = Guid.Empty;
                    });
                }
                else
                {
                    // this just means that we no longer have a template so the override manifest is not needed
                    plate.SamplePlateManifestGUID = Guid.Empty;
                    plate.SamplePlateManifestName = string.Empty;
                }

                // regardless of integrity level this plate data change means it will need to be re-reviewed
                plate.QCReviewComplete = false;
                plate.QCReviewCompletedBy = string.Empty;

                CommonUtils.RefreshDataForPanel(studyData, plate.Panel, auditHelper);
            }
        }
        #endregion

        #region Preload data operation

        /// <summary>
        /// The result of a preload. Problem is empty when the file was read; otherwise PreLoadInfos
        /// stays null and Problem says why.
        /// </summary>
        public class ReturnClassPreLoadInfos
        {
            public List<BiomarkCSVFilePreloadInfo> PreLoadInfos { get; set; }
            public string Problem { get; set; }

            public ReturnClassPreLoadInfos()
            { }

        }

        /// <summary>
        /// Preload a run - parse some of the headers so the UI can figure out uniquieness
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="studyData"></param>
        /// <param name="integrityPassword"></param>
        /// <exception cref="ArgumentException"></exception>
        /// <exception cref="FileNotFoundException"></exception>
        /// <exception cref="FileLoadException"></exception>
        public static ReturnClassPreLoadInfos PreloadRunDatafile(string filePath, IStudyData studyData, string integrityPassword, IBlackberryAppData appData)
        {
            ReturnClassPreLoadInfos returnClassPreLoadInfos =
                new ReturnClassPreLoadInfos(){PreLoadInfos = null, Problem = ""};

            // exceptions for these would show as API errors which you don't see unless you dig into it
            if (studyData == null || studyData.CurrentProject == null)
            {
                throw new ArgumentException("No study opened");
            }

            // locking the study just while preparing the pre load data
            lock(studyData)
            {
                // validate the run data file
                if (!File.Exists(filePath))
                {
                    throw new FileNotFoundException("Could not locate file " + filePath);
                }

                // The file name without its extension is passed as the analyzed-by value.
                var analyzedBy = Path.GetFileNameWithoutExtension(filePath);

                // Extensions are compared case-insensitively. Only .csv, .csvx, .q100 and .zip are
                // handled; anything else returns a Problem rather than throwing.
                if (Path.GetExtension(filePath).ToLower() == ".csv")
                {
                    // For plain CSV, a failed checksum does not stop loading. The result is only
                    // recorded on each preload info for the UI to show.
                    bool fd = Q100File.ValidateUncompressedFileChecksums(filePath, integrityPassword);
                    using (var fsCsv = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var srCsv = new StreamReader(fsCsv, System.Text.Encoding.GetEncoding("ISO-8859-1")))
                    {
                        returnClassPreLoadInfos.PreLoadInfos = studyData.CurrentProject.PreloadBiomarkCSVFile(filePath, srCsv, analyzedBy, null, appData.RnDEnabled);
                        foreach (BiomarkCSVFilePreloadInfo partial in returnClassPreLoadInfos.PreLoadInfos)
                        {
                            if (partial != null)
                                partial.FileDataIntegrityVerified = fd;
                        }
                        return returnClassPreLoadInfos;
                    }
                }
                else if (Path.GetExtension(filePath).ToLower() == ".csvx")
                {
                    // Checksums are checked on the encrypted file as stored, before decryption.
                    bool fd = Q100File.ValidateUncompressedFileChecksums(filePath, integrityPassword);
                    using (var fsCsv = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var msDecrypted = new MemoryStream())
                    {
                        // decrypt it properly
                        if (!Cryptography.DecryptFile(fsCsv, msDecrypted, integrityPassword))
                        {
                            throw new FileLoadException("Failed to decrypt datafile");
                        }
                        msDecrypted.Position = 0;
                        using (var srCsv = new StreamReader(msDecrypted))
                        {
                            returnClassPreLoadInfos.PreLoadInfos = studyData.CurrentProject.PreloadBiomarkCSVFile(filePath, srCsv, analyzedBy, null, appData.RnDEnabled);
                            foreach (BiomarkCSVFilePreloadInfo partial in returnClassPreLoadInfos.PreLoadInfos)
                            {
                                if (partial != null)
                                    partial.FileDataIntegrityVerified = fd;
                            }
                            return returnClassPreLoadInfos;
                        }
                    }
                }
                else if (Path.GetExtension(filePath).ToLower() == ".q100" || Path.GetExtension(filePath).ToLower() == ".zip")
                {
                    var q100 = new Q100File(integrityPassword);

                    // first validate the file checksums
                    bool validChecksums = q100.ValidateCompressedFileChecksums(filePath);
                    if (!validChecksums)
                    {
                        returnClassPreLoadInfos.Problem = "File checksum failure";
                        return returnClassPreLoadInfos;
                    }

                    using (var zip = ZipFile.OpenRead(filePath))
                    {
                        using (var stream = q100.GetDatafileStream(zip))
                        using (var sr = new StreamReader(stream))
                        {
                            // Run details come from the archive alongside the data file. When they
                            // are absent, the run name passed in is null and each info's RunNotes
                            // becomes null.
                            var details = q100.GetRunInfo(zip);
                            returnClassPreLoadInfos.PreLoadInfos = studyData.CurrentProject.PreloadBiomarkCSVFile(filePath, sr, analyzedBy, details?.RunName, appData.RnDEnabled);
                            if(returnClassPreLoadInfos.PreLoadInfos != null)
                            {
                                foreach (BiomarkCSVFilePreloadInfo partial in returnClassPreLoadInfos.PreLoadInfos)
                                {
                                    partial.RunNotes = details?.RunNote;
                                    // This is always true here, because a failed check already
                                    // returned.
                                    partial.FileDataIntegrityVerified = validChecksums;
                                }
                            }
                            
                            return returnClassPreLoadInfos;
                        }
                    }
                }
                else
                {
                    returnClassPreLoadInfos.Problem = "Invalid data file extension";
                    return returnClassPreLoadInfos;
                }
            }
        }
        #endregion

        #region Private Helper Functions

        private static void DatapointFailedStatusChangedByUser(DataPoint dataPoint, IStudyData studyData)
        {
            // If every datapoint of the assay is user-failed, the assay is marked failed. If any
            // is neither failed nor user-failed, the assay flag is cleared. When neither holds,
            // for example with a mix of user-failed and automatically failed datapoints,
            // AssayFailed is left as it was.
            if (dataPoint.AllOtherDatapointsForSameAssay().All(d => d.Failed && d.UserFailed))
            {
                dataPoint.AllOtherDatapointsForSameAssay().ForEach(d => d.AssayFailed = true);
                string Message =
                "Failing all datapoints for an assay it fails assay too" +
                $" Assay:{dataPoint.AllOtherDatapointsForSameAssay().First().Assay.ShortName}" +
                $" Reason: Auto-triggered cause of user changed status of datapoint";
                HistoryLog.LogMessage(studyData.CurrentProject, studyData.OlinkUser, Message);
            }

            // This is checked independently of the block above, so the clearing rule is applied on
            // the same call after the failing rule.
            if (dataPoint.AllOtherDatapointsForSameAssay().Any(d => !d.Failed && !d.UserFailed))
            {
                dataPoint.AllOtherDatapointsForSameAssay().ForEach(d => d.AssayFailed = false);
                string Message =
                "Validating all datapoints for an assay. It validateds assay too." +
                $" Assay:{dataPoint.AllOtherDatapointsForSameAssay().First().Assay.ShortName}" +
                $" Reason: Auto-triggered cause of user changed status of datapoint";
                HistoryLog.LogMessage(studyData.CurrentProject, studyData.OlinkUser, Message);
            }
        }

        /// <summary>
        /// Check to see if the sample layout will match the layout of the plate - e.g. all sample types in a layout match the plate (or is not set for the plate...)
        /// if there are any that don't match then return -1, otherwise return the number of layouts that match
        /// </summary>
        /// <param name="plate"></param>
        /// <param name="template"></param>
        /// <returns></returns>
        private static int PlateMatchesTypeLayout(Plate plate, PlateSampleTemplate template)
        {
            var count = 0;

            // iterate the plate samples which are not NotUsed or Sample sample types (the template may not account for all samples - regular samples are not in the template)
            foreach (var sample in plate.Samples.Values)
            {
                // Wells are matched by row and column. A plate sample with no template well is
                // allowed only if it is NotUsed or a regular Sample.
                var well = template.SampleWells.FirstOrDefault(x => sample.PlatePosition.Row == x.Row && sample.PlatePosition.Column == x.Column);
                if (well == null && (sample.Type == SampleType.NotUsed || sample.Type == SampleType.Sample))
                {
                    continue;
                }
                // A sample with no well, or a well with a different type, disqualifies the whole
                // template. The sample's type name is compared with the type name the well holds.
                if (well == null || sample.Type.TypeName != well.SampleType)
                {
                    return -1;
                }
                // Each sample that matches a template well adds one to the score. A template that
                // matches only regular samples scores 0 and is never chosen.
                count++;
            }

            return count;
        }

        /// <summary>
        /// Automatically choose which layout pattern applies to this plate. If there is no matching pattern then default/no layout.
        /// </summary>
        /// <param name="plate"></param>
        /// <param name="appData"></param>
        /// <returns></returns>
        internal static void AutoAssignPlateLayout(Plate plate, IBlackberryAppData appData)
        {
            // Cleared first so the plate holds no stale layout while scores are calculated.
            plate.SamplePlateLayoutGUID = Guid.Empty;
            // A ConcurrentBag is used because templates are scored in parallel. Scoring only reads
            // the plate.
            ConcurrentBag<(Guid Guid, int Score)> layoutScores = new ConcurrentBag<(Guid Guid, int Score)>();

            System.Threading.Tasks.Parallel.ForEach(appData.AllPlateSampleTemplates, x =>
            {
                layoutScores.Add((x.Guid, PlateMatchesTypeLayout(plate, x)));
            });

            // At least one template is needed: Max over an empty sequence throws
            // InvalidOperationException. A best score of 0 or -1 means no layout is assigned.
            if (layoutScores.Max(x => x.Score) > 0)
            {
                // The template matching the most wells wins. For example, scores of 12, 8 and -1
                // select the template scoring 12. Ties are broken by the order the bag yields,
                // which is not fixed.
                plate.SamplePlateLayoutGUID = layoutScores.OrderByDescending(x => x.Score).Select(x => x.Guid).First();
            }
            else
            {
                plate.SamplePlateLayoutGUID = Guid.Empty;
            }
        }
        #endregion

        #region Request data classes

        /// <summary>
        /// RunGUID identifies the run to update. PanelGUID is used only when selecting a run.
        /// </summary>
        public class RunData
        {
            public Guid RunGUID { get; set; }
            public Guid PanelGUID { get; set; }
            public string RunName { get; set; }
            public string RerunOfRunName { get; set; }
            public bool CompletedQC { get; set; }
            public string RunNotes { get; set; }
            public string ReagentPlateBarcode { get; set; }
            public string PanelLotID { get; set; }
            public string SamplePlateLotID { get; set; }
            public string SamplePlateBarcode { get; set; }

            public RunData()
            { }
        }

        /// <summary>
        /// Identifies one datapoint by its sample and datapoint GUIDs. The datapoint is looked up
        /// only within that sample.
        /// </summary>
        public class SampleDatapointData
        {
            public Guid SampleGUID { get; set; }
            public Guid DatapointGUID { get; set; }

            public SampleDatapointData()
            { }
        }

        /// <summary>
        /// Shared by all failure and QC operations. Each uses only some members: SampleGUIDs for
        /// samples and QC, Datapoints for datapoints, AssayNames for assays. Failed and ExcludeQC
        /// give the target state.
        /// </summary>
        public class SampleStatusData
        {
            public Guid RunGUID { get; set; }
            public List<Guid> SampleGUIDs { get; set; }
            public List<SampleDatapointData> Datapoints { get; set; }
            public List<string> AssayNames { get; set; }
            public string Reason { get; set; }
            public bool Failed { get; set; }
            public bool ExcludeQC { get; set; }

            public SampleStatusData()
            { }
        }

        /// <summary>
        /// Only the GUID and Name of Sample are read when renaming.
        /// </summary>
        public class SampleUpdateData
        {
            public Guid RunGUID { get; set; }
            public SampleVM Sample { get; set; }

            public SampleUpdateData()
            { }
        }

        /// <summary>
        /// SampleType is a name resolved against the plate's panel type.
        /// </summary>
        public class SampleTypeChangeData
        {
            public Guid RunGUID { get; set; }
            public Guid[] SampleGUIDs { get; set; }
            public string SampleType { get; set; }

            public SampleTypeChangeData()
            { }
        }

        /// <summary>
        /// A TemplateGUID of Guid.Empty clears the manifest. The Reason member is not read by these
        /// operations.
        /// </summary>
        public class SampleTemplateChangeData
        {
            public Guid RunGUID { get; set; }
            public Guid TemplateGUID { get; set; }
            public string Reason { get; set; }

            public SampleTemplateChangeData()
            { }
        }
        #endregion
    }
}
