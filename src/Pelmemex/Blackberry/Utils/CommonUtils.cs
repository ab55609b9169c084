/*
 * Changes properties on project objects by name through reflection, and marks the project as
 * modified. The three Update methods read the current value first and do nothing when it is
 * unchanged. Each ends in SetValueAndMarkProjectAsModified, which runs inside the audit helper's
 * Execute when a log name is given, after a history entry is written. The other helpers re-run
 * normalization for a panel under an audit record, pick the best-scoring sample plate manifest for
 * a plate, and copy a file so that the copy is writable.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Pelmemex.Blackberry.BusinessLogic;
using Pelmemex.Blackberry.Helpers;
using Pelmemex.Blackberry.Interfaces;
using Microsoft.VisualBasic.FileIO;
using EFDataAccessLibrary;

namespace Pelmemex.Blackberry.Utils
{
    using PrilaLix;
    using PrilaLix.Calculations;
    using System.Reflection;

    static class CommonUtils
    {
        /// <summary>
        /// Parses newValue as TEnum; a string that does not parse, or one that names the current
        /// value, leaves the object untouched. The named property must exist and hold a TEnum,
        /// because the lookup and the cast are not checked. When logName is null, the value is set
        /// with no history or audit entry.
        /// </summary>
        internal static void UpdateEnum<T, TEnum>(Project project, User user, T obj, string objName, string propertyName, string newValue, string logName, AuditHelper auditHelper) where TEnum : struct, Enum
        {
            TEnum newEnum;
            var currentValue = (TEnum)obj.GetType().GetProperty(propertyName).GetValue(obj);
            if (Enum.TryParse(newValue, out newEnum) && !currentValue.Equals(newEnum))
            {
                if (logName != null)
                {
                    // Both the history text and the audit record use enum display names rather
                    // than raw member names.
                    var previousValue = currentValue.GetDisplayName();
                    var updatedValue = newEnum.GetDisplayName();
                    var fullName = $"{objName} {logName}";
                    HistoryLog.LogMessage(project, user, $"{fullName} changed from {previousValue} to {updatedValue}");
                    auditHelper.LogUpdateString(project, fullName, previousValue, updatedValue)
                        .Execute(() => SetValueAndMarkProjectAsModified(project, obj, propertyName, newEnum));
                }
                else
                {
                    SetValueAndMarkProjectAsModified(project, obj, propertyName, newEnum);
                }
            }
        }

        /// <summary>
        /// A property name that does not resolve is ignored. The comparison uses ToString, so a
        /// non-string property whose text equals newValue counts as unchanged. Null to null is no
        /// change, while a non-null old value against a null newValue counts as a change.
        /// </summary>
        internal static void UpdateString<T>(Project project, User user, T obj, string objName, string propertyName, string newValue, string logName, AuditHelper auditHelper)
        {
            var propertyInfo = obj.GetType().GetProperty(propertyName);

            if (propertyInfo != null)
            {
                var oldValue = propertyInfo.GetValue(obj, null);

                if ((oldValue == null && newValue != null) || (oldValue != null && oldValue.ToString() != newValue))
                {
                    if (logName != null)
                    {
                        var previousValue = oldValue != null ? oldValue.ToString() : "null";
                        // Only the audit record gets values cut to 100 characters plus "..."; the
                        // history message keeps the full old and new text.
                        var truncatedPrevValue = previousValue.Truncate(100, "...");
                        var updatedValue = newValue.Truncate(100, "...");
                        var fullName = $"{objName} {logName}";
                        HistoryLog.LogMessage(project, user, $"{fullName} changed from {previousValue} to {newValue}");
                        auditHelper.LogUpdateString(project, fullName, truncatedPrevValue, updatedValue)
                            .Execute(() => SetValueAndMarkProjectAsModified(project, obj, propertyName, newValue));
                    }
                    else
                    {
                        SetValueAndMarkProjectAsModified(project, obj, propertyName, newValue);
                    }
                }
            }
        }

        /// <summary>
        /// A null old value, as from a nullable bool, always counts as a change.
        /// </summary>
        internal static void UpdateBoolean<T>(Project project, User user, T obj, string objName, string propertyName, bool newValue, string logName, AuditHelper auditHelper)
        {
            var propertyInfo = obj.GetType().GetProperty(propertyName);

            if (propertyInfo != null)
            {
                var oldValue = propertyInfo.GetValue(obj, null);

                if (oldValue == null || (bool)oldValue != newValue)
                {
                    if (logName != null)
                    {
                        var previousValue = oldValue != null ? oldValue.ToString() : "null";
                        var fullName = $"{objName} {logName}";
                        HistoryLog.LogMessage(project, user, $"{fullName} changed from {previousValue} to {newValue}");
                        // The audit record gets lowercase "true"/"false", while the history
                        // message uses the bool's own ToString text.
                        auditHelper.LogUpdateString(project, fullName, previousValue, newValue ? "true" : "false")
                            .Execute(() => SetValueAndMarkProjectAsModified(project, obj, propertyName, newValue));
                    }
                    else
                    {
                        SetValueAndMarkProjectAsModified(project, obj, propertyName, newValue);
                    }
                }
            }
        }

        /// <summary>
        /// The history entry is written before normalization starts. The normalization itself and
        /// the modified flag run inside the audit helper's Execute for this panel.
        /// </summary>
        internal static void RefreshDataForPanel(IStudyData studyData, Panel panel, AuditHelper auditHelper)
        {
            HistoryLog.LogMessage(studyData.CurrentProject, studyData.OlinkUser, $"Start Normalization and Calculate QC for panel {panel.Name}:{panel.Version}");
            auditHelper.LogNormalization(studyData.CurrentProject, panel)
                .Execute(() =>
                {
                    NormalizationCalcs.RedoAllNormalization(studyData.CurrentProject, panel);
                    studyData.CurrentProject.IsModified = true;
                }
            );
        }

        /// <summary>
        /// Clears the plate's manifest link first, so with no manifests, or with every score at
        /// zero or below, the plate ends with Guid.Empty and an empty name. Every manifest is
        /// scored in parallel into a thread-safe bag, and the highest score wins; for example,
        /// scores 0, 3 and 5 pick the manifest that scored 5.
        /// </summary>
        internal static void AutoAssignPlateManifest(Project project, Plate plate)
        {
            plate.SamplePlateManifestGUID = Guid.Empty;
            plate.SamplePlateManifestName = string.Empty;
            var manifestScores = new ConcurrentBag<(Guid GUID, string PlateID, int Score)>();

            Parallel.ForEach(project.SamplePlateManifests, x =>
                            manifestScores.Add((x.GUID, x.PlateID, ImportData.PlateMatchesManifest(plate, x)))
                            );

            //cannot automatically assign a manifest in the case where there are
            //only empty samples. In this case, just return with nulled manifest
            if (manifestScores.Count() > 0)
            {
                if (manifestScores.Max(x => x.Score) > 0)
                {
                    // The GUID and the PlateID are each taken from a descending sort by score. On
                    // a tied top score, which manifest comes first depends on the bag's
                    // enumeration order.
                    plate.SamplePlateManifestGUID =
                    manifestScores.OrderByDescending(x => x.Score).Select(x => x.GUID).First();
                    plate.SamplePlateManifestName =
                        manifestScores.OrderByDescending(x => x.Score).Select(x => x.PlateID).First();
                }
            }
        }

        /// <summary>
        /// A missing source is skipped without error, and an existing target is overwritten.
        /// </summary>
        internal static void CopyFile(string oldPath, string newPath)
        {
            if (File.Exists(oldPath))
            {
                File.Copy(oldPath, newPath, true);
                // Resetting the attributes to Normal clears a read-only flag that File.Copy
                // carries over from the source.
                File.SetAttributes(newPath, FileAttributes.Normal); //make sure its not read-only
            }
        }



        /// <summary>
        /// propertyName must name a public property of obj's runtime type, or the lookup returns
        /// null and the call throws. The modified flag is set only after the value was written.
        /// </summary>
        internal static void SetValueAndMarkProjectAsModified<T1, T2>(Project project, T1 obj, string propertyName, T2 newValue)
        {
            obj.GetType().GetProperty(propertyName).SetValue(obj, newValue);
            project.IsModified = true;
        }
    }
}
