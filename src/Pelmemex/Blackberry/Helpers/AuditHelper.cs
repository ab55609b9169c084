/*
 * Builds audit-trail entries for study, sample, plate, export and user-account events.
 * Study-scoped methods first check project.IsPart11. When it is false they return a builder with a
 * null entry, so callers get a builder back in every case. Each study entry carries the project
 * GUID in hyphenated "D" form, the project name, an event type and a readable description, and
 * many also fill ImportedRunIds, ChangedProperty, OldValue and NewValue. User-account methods take
 * no project and skip the Part 11 check. Only LogLogOut and the string overload of LogUserEdited
 * write to the audit service themselves; every other method only constructs and returns an
 * AuditEntryBuilder that holds the entry and the shared service.
 */
using Pelmemex.Blackberry.Services;
using PrilaLix;


namespace Pelmemex.Blackberry.Helpers
{
    /// <summary>
    /// Holds no state besides the service reference, so one instance can produce entries for any
    /// number of projects and users.
    /// </summary>
    public sealed class AuditHelper
    {
        /// <summary>
        /// Typed as nullable. When it is null, the two direct-logging methods write nothing because
        /// of the ?. call, and every builder is handed the same null value.
        /// </summary>
        private readonly IAuditService? _auditService;

        /// <summary>
        /// Asks the factory for a service exactly once; every entry built later by this instance
        /// shares that one reference.
        /// </summary>
        public AuditHelper(IAuditServiceFactory auditServiceFactory)
        {
            _auditService = auditServiceFactory.Create();
        }

        /// <summary>
        /// Records a data-file import with neither SaveVersion nor ImportedRunIds.
        /// LogImportDataVerified also notes whether the file was verified and copies the project's
        /// run IDs.
        /// </summary>
        public AuditEntryBuilder LogImport(Project project, string filePath)
        {
            // A non-Part 11 project gets a builder with no entry, and nothing beyond IsPart11 is
            // read from it. Every project-scoped method below repeats this guard.
            if (!project.IsPart11) { return new AuditEntryBuilder(null, _auditService); };

            AuditEntry entry = new AuditEntry();
            // The "D" format gives 32 hex digits grouped 8-4-4-4-12 with hyphens, so StudyID
            // strings have the same shape in every entry from this helper.
            entry.StudyID = project.GUID.ToString("D");
            entry.StudyName = project.Name;
            entry.EntryType = AuditEntryEventType.Import;
            entry.Description = "Imported Data File" + filePath;
            return new AuditEntryBuilder(entry, _auditService);
        }
        /// <summary>
        /// Unlike LogImport, copies project.SaveVersion, so the entry records the save version the
        /// project holds at the moment of the call.
        /// </summary>
        public AuditEntryBuilder LogLoad(Project project, string filePath)
        {
            if (!project.IsPart11) { return new AuditEntryBuilder(null, _auditService); };

            AuditEntry entry = new AuditEntry();
            entry.StudyID = project.GUID.ToString("D");
            entry.StudyName = project.Name;
            entry.EntryType = AuditEntryEventType.Load;
            entry.Description = "Loaded " + filePath;
            entry.SaveVersion = project.SaveVersion;
            return new AuditEntryBuilder(entry, _auditService);
        }
        /// <summary>
        /// The caller supplies the action wording, joined to the path by one space. For example,
        /// desc "Saved study" with filePath "a.x" gives "Saved study a.x". SaveVersion is read at
        /// call time, so calling before or after the project's SaveVersion changes alters what is
        /// recorded.
        /// </summary>
        public AuditEntryBuilder LogSave(Project project, string desc, string filePath)
        {
            if (!project.IsPart11) { return new AuditEntryBuilder(null, _auditService); };

            AuditEntry entry = new AuditEntry();
            entry.StudyID = project.GUID.ToString("D");
            entry.StudyName = project.Name;
            entry.EntryType = AuditEntryEventType.Save;
            entry.Description = desc + " " + filePath;
            entry.SaveVersion = project.SaveVersion;
            return new AuditEntryBuilder(entry, _auditService);
        }

        /// <summary>
        /// ChangedProperty holds the plate name. The list is joined with commas and no spaces, so
        /// ["S1","S2"] becomes "S1,S2", and an empty list leaves the description ending in ": ".
        /// </summary>
        public AuditEntryBuilder LogImportPlateReplicates(Project project, string plateName, List<string> crossPlateReplicates)
        {
            if (!project.IsPart11) { return new AuditEntryBuilder(null, _auditService); };

            var entry = new AuditEntry();
            entry.StudyID = project.GUID.ToString("D");
            entry.StudyName = project.Name;
            entry.EntryType = AuditEntryEventType.Import;
            entry.ChangedProperty = plateName;
            entry.Description = "Plate " + plateName + " imported with common sample ID to other plates: " + string.Join(",", crossPlateReplicates);
            return new AuditEntryBuilder(entry, _auditService);
        }

        /// <summary>
        /// Same layout as LogImportPlateReplicates and differs only in wording: this one reports
        /// sample IDs repeated within the plate, not IDs shared with other plates.
        /// </summary>
        public AuditEntryBuilder LogImportSampleReplicates(Project project, string plateName, List<string> samplePlateReplicates)
        {
            if (!project.IsPart11) { return new AuditEntryBuilder(null, _auditService); };

            var entry = new AuditEntry();
            entry.StudyID = project.GUID.ToString("D");
            entry.StudyName = project.Name;
            entry.EntryType = AuditEntryEventType.Import;
            entry.ChangedProperty = plateName;
            entry.Description = "Plate " + plateName + " imported with duplicate sample IDs: " + string.Join(",", samplePlateReplicates);
            return new AuditEntryBuilder(entry, _auditService);
        }

        /// <summary>
        /// ImportedRunIds is read from the project at call time, so whether a just-imported run
        /// appears depends on whether the caller updates the project's run IDs before or after this
        /// call.
        /// </summary>
        public AuditEntryBuilder LogImportDataVerified(Project project, bool dataVerified, string filePath)
        {
            if (!project.IsPart11) { return new AuditEntryBuilder(null, _auditService); };

            AuditEntry entry = new AuditEntry();
            entry.StudyID = project.GUID.ToString("D");
            entry.StudyName = project.Name;
            entry.ImportedRunIds = project.ImportedRunIds;
            entry.EntryType = AuditEntryEventType.Import;
            // dataVerified true gives "Imported verified data file X" and false gives "Imported
            // unverified data file X"; the event type stays Import either way.
            entry.Description = dataVerified
                ? "Imported verified data file " + filePath
                : "Imported unverified data file " + filePath;
            return new AuditEntryBuilder(entry, _auditService);
        }
        /// <summary>
        /// The only method that uses the Create type. The entry has no file, version or run
        /// information.
        /// </summary>
        public AuditEntryBuilder LogCreateStudy(Project project)
        {
            if (!project.IsPart11) { return new AuditEntryBuilder(null, _auditService); };

            AuditEntry entry = new AuditEntry();
            entry.StudyID = project.GUID.ToString("D");
            entry.StudyName = project.Name;
            entry.EntryType = AuditEntryEventType.Create;
            entry.Description = "Study created";
            return new AuditEntryBuilder(entry, _auditService);
        }
        /// <summary>
        /// Unlike the other study entries, ImportedRunIds comes from the parameter instead of the
        /// project, and it stays null when the caller omits it.
        /// </summary>
        public AuditEntryBuilder LogImportManifest(Project project, string manifestFile, string? importedRunIds = null)
        {
            if (!project.IsPart11) { return new AuditEntryBuilder(null, _auditService); };

            AuditEntry entry = new AuditEntry();
            entry.StudyID = project.GUID.ToString("D");
            entry.StudyName = project.Name;
            entry.EntryType = AuditEntryEventType.Import;
            entry.Description = "Imported sample manifest file " + manifestFile;
            entry.ImportedRunIds = importedRunIds;
            return new AuditEntryBuilder(entry, _auditService);
        }
        /// <summary>
        /// Writes at once instead of returning a builder. A null user or a null service means
        /// nothing is logged and no error is raised.
        /// </summary>
        public void LogLogOut(IP11User currentUser)
        {
            if (currentUser != null)
            {
                // The four-argument constructor sets type, description, user email and full name.
                // No study fields are set, because no project is involved.
                _auditService?.P11LogAuditData(new AuditEntry(AuditEntryEventType.Logout, "Logout user " + currentUser.Email,
                    currentUser.Email, currentUser.GetFullName()));
            }
        }

        /// <summary>
        /// Direct-write counterpart of the builder-returning LogUserEdited overload below, with the
        /// same description. A null currentUser skips logging entirely. For example, a null Email
        /// with userEmail "b@x" gives "Unknown user registered user b@x".
        /// </summary>
        public void LogUserEdited(IP11User currentUser, String userEmail)
        {
            if (currentUser != null)
            {
                _auditService?.P11LogAuditData(new AuditEntry(AuditEntryEventType.UserEdited, (currentUser.Email ?? "Unknown user") + " registered user " + userEmail, currentUser.Email, currentUser.GetFullName()));
            }
        }
        /// <summary>
        /// No user record matched, so the email and full-name fields are empty strings and the
        /// attempted login name appears only inside the description.
        /// </summary>
        public AuditEntryBuilder LogUserNotFoundLoginFailed(string userAuthEmail, string computerName)
        {
            var entry = new AuditEntry(AuditEntryEventType.LoginFailed,
                    "Login failed, wrong username (" + userAuthEmail + ") or password, on host " + computerName,
                    "", "");

            return new AuditEntryBuilder(entry, _auditService);
        }
        /// <summary>
        /// The description is stored as given. The user's email and full name fill the identity
        /// fields, so user must be non-null.
        /// </summary>
        public AuditEntryBuilder LogUserLoginFailed(IP11User user, String description)
        {
            var entry = new AuditEntry(AuditEntryEventType.LoginFailed, description, user.Email, user.GetFullName());
            return new AuditEntryBuilder(entry, _auditService); ;
        }
        /// <summary>
        /// Locked-out attempts share the LoginFailed type with wrong-password attempts and differ
        /// only in text.
        /// </summary>
        public AuditEntryBuilder LogUserLoginLocked(IP11User user, string computerName)
        {
            // For example, email "a@x" and host "PC1" give "Login failed, user a@x is locked out,
            // on host PC1".
            var entry = new AuditEntry(AuditEntryEventType.LoginFailed, "Login failed, user " + user.Email + " is locked out, on host " + computerName,
                    user.Email, user.GetFullName());
            return new AuditEntryBuilder(entry, _auditService);
        }
        /// <summary>
        /// All three success variants use Login. Only the description distinguishes them, so
        /// choose the method by the text it records.
        /// </summary>
        public AuditEntryBuilder LogUserLoginSuccess(IP11User user, string computerName)
        {
            var entry = new AuditEntry(AuditEntryEventType.Login,
                    "Successful login for user " + user.Email + ", user is required to reset password, on host " + computerName,
                    user.Email, user.GetFullName());
            return new AuditEntryBuilder(entry, _auditService);
        }
        /// <summary>
        /// Differs from LogUserLoginSuccess only by the "password is too old" clause in its
        /// description.
        /// </summary>
        public AuditEntryBuilder LogUserLoginSuccessRestPass(IP11User user, string computerName)
        {
            var entry = new AuditEntry(AuditEntryEventType.Login,
                    "Successful login for user " + user.Email + ", password is too old, user is required to reset password, on host " + computerName,
                    user.Email, user.GetFullName());
            return new AuditEntryBuilder(entry, _auditService);
        }
        /// <summary>
        /// For example, "a@x" on "PC1" gives "Successful login for user a@x on host PC1". It is the
        /// only Login variant whose text carries no reset-password note.
        /// </summary>
        public AuditEntryBuilder LogUserLoginSuccessWithEmail(IP11User user, string computerName)
        {
            var entry = new AuditEntry(AuditEntryEventType.Login,
                    "Successful login for user " + user.Email + " on host " + computerName,
                    user.Email, user.GetFullName());
            return new AuditEntryBuilder(entry, _auditService);
        }
        /// <summary>
        /// Recorded under UserEdited, the same type used for registration and password resets, with
        /// the acting user as the identity.
        /// </summary>
        public AuditEntryBuilder LogUserChangedPassword(IP11User user)
        {
            var entry = new AuditEntry(AuditEntryEventType.UserEdited, "User " + user.Email + " changed password",
                    user.Email, user.GetFullName());
            return new AuditEntryBuilder(entry, _auditService);
        }
        /// <summary>
        /// currentUser may be null: ?. yields a null Email, which string concatenation treats as
        /// empty, so the text then starts " reset password for user ..." with a leading space. The
        /// identity fields stay empty rather than naming either user. user itself must be non-null.
        /// </summary>
        public AuditEntryBuilder LogUserResetPassword(IP11User currentUser, IP11User user)
        {
            var entry = new AuditEntry(AuditEntryEventType.UserEdited, currentUser?.Email + " reset password for user " + user.Email,
                    "", "");
            return new AuditEntryBuilder(entry, _auditService);
        }
        /// <summary>
        /// Gives the same description as the direct-write overload, but currentUser must be
        /// non-null here because GetFullName is called on it without a check; only Email has a
        /// fallback.
        /// </summary>
        public AuditEntryBuilder LogUserEdited(IP11User currentUser, IP11User user)
        {
            var entry = new AuditEntry(AuditEntryEventType.UserEdited, (currentUser.Email ?? "Unknown user") + " registered user " + user.Email,
                    currentUser.Email, currentUser.GetFullName());
            return new AuditEntryBuilder(entry, _auditService);
        }

        /// <summary>
        /// ChangedProperty is the fixed name "QCReviewComplete" instead of the plate name; the
        /// plate appears only in the description.
        /// </summary>
        public AuditEntryBuilder LogApprove(Project project, Plate plate)
        {
            if (!project.IsPart11) { return new AuditEntryBuilder(null, _auditService); };

            var entry = new AuditEntry();
            entry.StudyID = project.GUID.ToString("D");
            entry.StudyName = project.Name;
            entry.ImportedRunIds = project.ImportedRunIds;
            entry.EntryType = AuditEntryEventType.Approve;
            entry.ChangedProperty = "QCReviewComplete";
            entry.Description = "Approved QC review for plate " + plate.Name;
            return new AuditEntryBuilder(entry, _auditService);
        }

        /// <summary>
        /// For example, a panel with Name "P" and Version "2" gives "Start Normalization and
        /// Calculate QC for panel P:2".
        /// </summary>
        public AuditEntryBuilder LogNormalization(Project project, PrilaLix.Panel panel)
        {
            if (!project.IsPart11) { return new AuditEntryBuilder(null, _auditService); };

            AuditEntry entry = new AuditEntry();
            entry.StudyID = project.GUID.ToString("D");
            entry.StudyName = project.Name;
            entry.ImportedRunIds = project.ImportedRunIds;
            entry.EntryType = AuditEntryEventType.Normalization;
            // TimeStamp is set here to local DateTime.Now, as in LogNormalizationFailed; the other
            // methods do not set TimeStamp.
            entry.TimeStamp = DateTime.Now;
            entry.Description = $"Start Normalization and Calculate QC for panel {panel.Name}:{panel.Version}";
            return new AuditEntryBuilder(entry, _auditService);
        }

        /// <summary>
        /// dataDisplay is taken as display text for the new method and goes into both NewValue and
        /// the description.
        /// </summary>
        public AuditEntryBuilder LogPlateNormalization(Project project, Plate plate, string dataDisplay)
        {
            if (!project.IsPart11) { return new AuditEntryBuilder(null, _auditService); };

            AuditEntry entry = new AuditEntry();
            entry.StudyID = project.GUID.ToString("D");
            entry.StudyName = project.Name;
            entry.ImportedRunIds = project.ImportedRunIds;
            entry.EntryType = AuditEntryEventType.Modify;
            entry.ChangedProperty = "Plate Normalization";
            // OldValue is read from the plate's current normalization method, so this must run
            // before the plate is switched. If it is called afterwards, OldValue shows the new
            // method.
            entry.OldValue = plate.NormalisationMethod.GetDisplayName();
            entry.NewValue = dataDisplay;

            entry.Description = "Changed plate " + plate.Name + " normalization to " + dataDisplay;
            return new AuditEntryBuilder(entry, _auditService);
        }

        /// <summary>
        /// errorMessage goes into the description verbatim after "ERROR: ". The NormalizationFailed
        /// type keeps failures apart from the Normalization entries written by LogNormalization.
        /// </summary>
        public AuditEntryBuilder LogNormalizationFailed(Project project, string errorMessage)
        {
            if (!project.IsPart11) { return new AuditEntryBuilder(null, _auditService); };

            AuditEntry entry = new AuditEntry();
            entry.StudyID = project.GUID.ToString("D");
            entry.StudyName = project.Name;
            entry.ImportedRunIds = project.ImportedRunIds;
            entry.EntryType = AuditEntryEventType.NormalizationFailed;
            entry.TimeStamp = DateTime.Now;
            entry.Description = $"ERROR: Normalization and Calculate failed with message: {errorMessage}";
            return new AuditEntryBuilder(entry, _auditService);
        }
        /// <summary>
        /// For example, plate "P1" with reason "bad" gives "Removed plate P1 - bad".
        /// </summary>
        public AuditEntryBuilder LogRemovedPlate(Project project, string plateName, string reason)
        {
            if (!project.IsPart11) { return new AuditEntryBuilder(null, _auditService); };

            AuditEntry entry = new AuditEntry();
            entry.StudyID = project.GUID.ToString("D");
            entry.StudyName = project.Name;
            entry.ImportedRunIds = project.ImportedRunIds;
            entry.EntryType = AuditEntryEventType.Delete;
            entry.ChangedProperty = "Removed plate";
            // Delete with ChangedProperty "Removed plate" separates this from manifest
            // removal, which shares the type.
            entry.Description = "Removed plate " + plateName + " - " + reason;
            return new AuditEntryBuilder(entry, _auditService);
        }

        /// <summary>
        /// For example, plate "P1" with reason "bad" gives "Remove sample plate manifest P1 : bad",
        /// with spaces around the colon.
        /// </summary>
        public AuditEntryBuilder LogRemovePlateManifest(Project project, string plate, string reason)
        {
            if (!project.IsPart11) { return new AuditEntryBuilder(null, _auditService); };

            AuditEntry entry = new AuditEntry();
            entry.StudyID = project.GUID.ToString("D");
            entry.StudyName = project.Name;
            entry.ImportedRunIds = project.ImportedRunIds;
            entry.EntryType = AuditEntryEventType.Delete;
            entry.ChangedProperty = "Remove sample plate manifest";
            // This shares the Delete type with LogRemovedPlate; ChangedProperty tells them
            // apart.
            entry.Description = "Remove sample plate manifest " + plate + " : " + reason;
            return new AuditEntryBuilder(entry, _auditService);
        }

        /// <summary>
        /// NewValue and the description read project.Name, so call this after the rename, with
        /// oldName captured by the caller beforehand. For example, "A" renamed to "B" gives
        /// "Changed Study Name from A to B". ChangedProperty is left unset.
        /// </summary>
        public AuditEntryBuilder LogSetStudyName(Project project, string oldName)
        {
            if (!project.IsPart11) { return new AuditEntryBuilder(null, _auditService); };

            AuditEntry entry = new AuditEntry();
            entry.StudyID = project.GUID.ToString("D");
            entry.StudyName = project.Name;
            entry.ImportedRunIds = project.ImportedRunIds;
            entry.EntryType = AuditEntryEventType.Modify;
            entry.OldValue = oldName;
            entry.NewValue = project.Name;
            entry.Description = "Changed Study Name from " + oldName + " to " + project.Name;
            return new AuditEntryBuilder(entry, _auditService);
        }
        /// <summary>
        /// The only study method that accepts a null project. A null project and a non-Part 11
        /// project both get a builder with no entry.
        /// </summary>
        public AuditEntryBuilder LogCloseStudy(Project? project)
        {
            if(project != null && project.IsPart11)
            {
                    AuditEntry entry = new AuditEntry();
                entry.StudyID = project.GUID.ToString("D");
                entry.StudyName = project.Name;
                entry.ImportedRunIds = project.ImportedRunIds;
                entry.EntryType = AuditEntryEventType.Close;
                entry.Description = "Study Closed";
                return new AuditEntryBuilder(entry, _auditService);
            }
            return new AuditEntryBuilder(null, _auditService); ;
        }
        /// <summary>
        /// plateName appears only in the description, while OldValue and NewValue hold the panel
        /// file names under the PanelEdited type.
        /// </summary>
        public AuditEntryBuilder LogChangePanelFile(Project project, string plateName, string oldPlatePanel, string newPanel)
        {
            if (!project.IsPart11) { return new AuditEntryBuilder(null, _auditService); };

            AuditEntry entry = new AuditEntry();
            entry.StudyID = project.GUID.ToString("D");
            entry.StudyName = project.Name;
            entry.ImportedRunIds = project.ImportedRunIds;
            entry.EntryType = AuditEntryEventType.PanelEdited;
            entry.OldValue = oldPlatePanel;
            entry.NewValue = newPanel;
            entry.Description = $"Changed Panel Data File for {plateName} from {oldPlatePanel} to {newPanel}";
            return new AuditEntryBuilder(entry, _auditService);
        }

        /// <summary>
        /// Both anonymization methods use the Normalization type, so only the text "Study
        /// de-anonymized" or "Study anonymized" sets them apart from a normalization start.
        /// </summary>
        public AuditEntryBuilder LogDeanonymizedStudy(Project project)
        {
            if (!project.IsPart11) { return new AuditEntryBuilder(null, _auditService); };

            AuditEntry entry = new AuditEntry();
            entry.StudyID = project.GUID.ToString("D");
            entry.StudyName = project.Name;
            entry.ImportedRunIds = project.ImportedRunIds;
            entry.EntryType = AuditEntryEventType.Normalization;
            entry.Description = "Study de-anonymized";
            return new AuditEntryBuilder(entry, _auditService);
        }
        public AuditEntryBuilder LogAnonymizedStudy(Project project)
        {
            if (!project.IsPart11) { return new AuditEntryBuilder(null, _auditService); };

            AuditEntry entry = new AuditEntry();
            entry.StudyID = project.GUID.ToString("D");
            entry.StudyName = project.Name;
            entry.ImportedRunIds = project.ImportedRunIds;
            entry.EntryType = AuditEntryEventType.Normalization;
            entry.Description = "Study anonymized";
            return new AuditEntryBuilder(entry, _auditService);
        }

        /// <summary>
        /// OldValue is always an empty string because no previous manifest is passed in. plateId is
        /// the new value, and chipBarcode names the plate in the description.
        /// </summary>
        public AuditEntryBuilder LogApplySamplePlateManifest(Project project, string plateId, string chipBarcode)
        {
            if (!project.IsPart11) { return new AuditEntryBuilder(null, _auditService); };

            AuditEntry entry = new AuditEntry();
            entry.StudyID = project.GUID.ToString("D");
            entry.StudyName = project.Name;
            entry.ImportedRunIds = project.ImportedRunIds;
            entry.EntryType = AuditEntryEventType.Modify;
            entry.ChangedProperty = "Changed plate manifest";
            entry.OldValue = "";
            entry.NewValue = plateId;
            entry.Description = $"Changed plate manifest to '{plateId}' for plate '{chipBarcode}'";
            return new AuditEntryBuilder(entry, _auditService);
        }

        /// <summary>
        /// OldValue comes from sample.Type, so call this before assigning newType to the sample.
        /// sample.Plate must be non-null for the description.
        /// </summary>
        public AuditEntryBuilder LogSampleTypeChange(Project project, Sample sample, ISampleType newType)
        {
            if (!project.IsPart11) { return new AuditEntryBuilder(null, _auditService); };

            AuditEntry entry = new AuditEntry();
            entry.StudyID = project.GUID.ToString("D");
            entry.StudyName = project.Name;
            entry.ImportedRunIds = project.ImportedRunIds;
            entry.EntryType = AuditEntryEventType.Modify;
            entry.ChangedProperty = "Sample type";
            entry.OldValue = sample.Type.Name;
            entry.NewValue = newType.Name;
            entry.Description = $"Changed sample type for sample '{sample.Name}' to '{newType.Name}' on plate '{sample.Plate.Name}'.";
            return new AuditEntryBuilder(entry, _auditService);
        }

        /// <summary>
        /// Takes the assay name from dp.Assay.ShortName. Its fields and description match
        /// LogDatapointFail word for word, which takes the short name as a string instead.
        /// </summary>
        public AuditEntryBuilder LogFailedExtCtrl(Project project, Sample sample, DataPoint dp, string reason)
        {
            if (!project.IsPart11) { return new AuditEntryBuilder(null, _auditService); };

            AuditEntry entry = new AuditEntry();
            entry.StudyID = project.GUID.ToString("D");
            entry.StudyName = project.Name;
            entry.ImportedRunIds = project.ImportedRunIds;
            entry.EntryType = AuditEntryEventType.Failed;
            entry.ChangedProperty = sample.Plate.Name;
            entry.Description = $"Marked sample {sample.Name} ({sample.Plate.Name}), assay {dp.Assay.ShortName} as user failed. Reason: {reason}";
            return new AuditEntryBuilder(entry, _auditService);
        }
        //Separated for readability

        AuditEntryBuilder LogDatapointFailed(Project project, Sample sample, DataPoint dp, string reason, AuditEntryEventType eventType)
        {
            // Shared by LogSetDatapointAsFailed and LogSetDatapointAsValid. The event type's name,
            // lower-cased, becomes the status word, so Failed yields "as user failed" and Valid
            // yields "as user valid", while EntryType holds the enum value itself.
            if (!project.IsPart11) return new AuditEntryBuilder(null, _auditService);

            AuditEntry entry = new AuditEntry();
            entry.StudyID = project.GUID.ToString("D");
            entry.StudyName = project.Name;
            entry.ImportedRunIds = project.ImportedRunIds;
            entry.EntryType = eventType;
            entry.ChangedProperty = sample.Plate.Name;
            // For example, sample "S1" on plate "P1", assay "A1", type Valid and reason "r" give
            // "Marked datapoint for sample S1 (P1), assay A1 as user valid. Reason: r".
            entry.Description = $"Marked datapoint for sample {sample.Name} ({sample.Plate.Name}), assay {dp.Assay.ShortName} as user {eventType.ToString().ToLower()}. Reason: {reason}";
            return new AuditEntryBuilder(entry, _auditService);
        }

        /// <summary>
        /// Sample-level form of LogDatapointFailed, with no assay. With Failed it builds the same
        /// entry as LogSetFailedSamples, and with Valid the same as LogSetValidSamples.
        /// </summary>
        AuditEntryBuilder LogSampleFailed(Project project, Sample sample, string reason, AuditEntryEventType eventType)
        {
            if (!project.IsPart11) return new AuditEntryBuilder(null, _auditService); ;

            AuditEntry entry = new AuditEntry();
            entry.StudyID = project.GUID.ToString("D");
            entry.StudyName = project.Name;
            entry.ImportedRunIds = project.ImportedRunIds;
            entry.EntryType = eventType;
            entry.ChangedProperty = sample.Plate.Name;
            entry.Description = $"Marked sample {sample.Name} ({sample.Plate.Name}) as user {eventType.ToString().ToLower()}. Reason: {reason}";
            return new AuditEntryBuilder(entry, _auditService);
        }


        /// <summary>
        /// Plate-level form. With Failed or Valid it builds the same entry as LogSetFailedRun or
        /// LogSetValidRun, which take the plate name as a string instead of a Plate.
        /// </summary>
        AuditEntryBuilder LogPlateFailed(Project project, Plate plate, string reason, AuditEntryEventType eventType)
        {
            if (!project.IsPart11) { return new AuditEntryBuilder(null, _auditService); }

            AuditEntry entry = new AuditEntry();
            entry.StudyID = project.GUID.ToString("D");
            entry.StudyName = project.Name;
            entry.EntryType = eventType;
            entry.ImportedRunIds = project.ImportedRunIds;
            entry.ChangedProperty = plate.Name;
            entry.Description = $"Marked plate {plate.Name} as user {eventType.ToString().ToLower()}. Reason: {reason}";

            return new AuditEntryBuilder(entry, _auditService);
        }

        /// <summary>
        /// The assay name arrives as a string, so no DataPoint is needed. ChangedProperty is the
        /// plate name, as in the other sample marks.
        /// </summary>
        public AuditEntryBuilder LogDatapointFail(Project project, Sample sample, string assayShortName, string reason)
        {
            if (!project.IsPart11) { return new AuditEntryBuilder(null, _auditService); }

            AuditEntry entry = new AuditEntry();
            entry.StudyID = project.GUID.ToString("D");
            entry.StudyName = project.Name;
            entry.ImportedRunIds = project.ImportedRunIds;
            entry.EntryType = AuditEntryEventType.Failed;
            entry.ChangedProperty = sample.Plate.Name;
            entry.Description = $"Marked sample {sample.Name} ({sample.Plate.Name}), assay {assayShortName} as user failed. Reason: {reason}";
            return new AuditEntryBuilder(entry, _auditService);
        }

        /// <summary>
        /// Builds the same text and type as LogSetDatapointAsValid, with the assay short name
        /// passed as a string.
        /// </summary>
        public AuditEntryBuilder LogDatapointValid(Project project, Sample sample, string assayShortName, string reason)
        {
            if (!project.IsPart11) { return new AuditEntryBuilder(null, _auditService); };

            AuditEntry entry = new AuditEntry();
            entry.StudyID = project.GUID.ToString("D");
            entry.StudyName = project.Name;
            entry.ImportedRunIds = project.ImportedRunIds;
            entry.EntryType = AuditEntryEventType.Valid;
            entry.ChangedProperty = sample.Plate.Name;
            entry.Description = $"Marked datapoint for sample {sample.Name} ({sample.Plate.Name}), assay {assayShortName} as user valid. Reason: {reason}";
            return new AuditEntryBuilder(entry, _auditService);
        }

        /// <summary>
        /// Builds exactly the entry LogDatapointFail builds for the same arguments.
        /// </summary>
        public AuditEntryBuilder LogSampleFail(Project project, Sample sample, string assayShortName, string reason)
        {
            if (!project.IsPart11) { return new AuditEntryBuilder(null, _auditService); };

            AuditEntry entry = new AuditEntry();
            entry.StudyID = project.GUID.ToString("D");
            entry.StudyName = project.Name;
            entry.ImportedRunIds = project.ImportedRunIds;
            entry.EntryType = AuditEntryEventType.Failed;
            entry.ChangedProperty = sample.Plate.Name;
            entry.Description = $"Marked sample {sample.Name} ({sample.Plate.Name}), assay {assayShortName} as user failed. Reason: {reason}";
            return new AuditEntryBuilder(entry, _auditService);
        }

        /// <summary>
        /// Builds exactly the entry LogDatapointValid builds for the same arguments.
        /// </summary>
        public AuditEntryBuilder LogSampleValid(Project project, Sample sample, string assayShortName, string reason)
        {
            if (!project.IsPart11) { return new AuditEntryBuilder(null, _auditService); };

            AuditEntry entry = new AuditEntry();
            entry.StudyID = project.GUID.ToString("D");
            entry.StudyName = project.Name;
            entry.ImportedRunIds = project.ImportedRunIds;
            entry.EntryType = AuditEntryEventType.Valid;
            entry.ChangedProperty = sample.Plate.Name;
            entry.Description = $"Marked datapoint for sample {sample.Name} ({sample.Plate.Name}), assay {assayShortName} as user valid. Reason: {reason}";
            return new AuditEntryBuilder(entry, _auditService);
        }

        /// <summary>
        /// One entry covers every data point of the assay. ChangedProperty holds the assay name,
        /// and no sample or plate is recorded.
        /// </summary>
        public AuditEntryBuilder LogAssayFail(Project project, string modifiedAssayName, string reason)
        {
            if (!project.IsPart11) { return new AuditEntryBuilder(null, _auditService); };

            AuditEntry entry = new AuditEntry();
            entry.StudyID = project.GUID.ToString("D");
            entry.StudyName = project.Name;
            entry.ImportedRunIds = project.ImportedRunIds;
            entry.EntryType = AuditEntryEventType.Failed;
            entry.ChangedProperty = modifiedAssayName;
            entry.Description = "Marked all datapoints for assay " + modifiedAssayName + " as user failed. Reason: " + reason;
            return new AuditEntryBuilder(entry, _auditService);
        }

        /// <summary>
        /// Valid counterpart of LogAssayFail; only the type and the status word differ.
        /// </summary>
        public AuditEntryBuilder LogAssayValid(Project project, string modifiedAssayName, string reason)
        {
            if (!project.IsPart11) { return new AuditEntryBuilder(null, _auditService); };

            AuditEntry entry = new AuditEntry();
            entry.StudyID = project.GUID.ToString("D");
            entry.StudyName = project.Name;
            entry.ImportedRunIds = project.ImportedRunIds;
            entry.EntryType = AuditEntryEventType.Valid;
            entry.ChangedProperty = modifiedAssayName;
            entry.Description = "Marked all datapoints for assay " + modifiedAssayName + " as user valid. Reason: " + reason;
            return new AuditEntryBuilder(entry, _auditService);
        }


        /// <summary>
        /// ChangedProperty is the sample name here, whereas the fail and valid marks use the plate
        /// name. Exclude pairs with the Include type written by LogIncludeQC.
        /// </summary>
        public AuditEntryBuilder LogExcludeQC(Project project, Sample sample)
        {
            if (!project.IsPart11) { return new AuditEntryBuilder(null, _auditService); };

            AuditEntry entry = new AuditEntry();
            entry.StudyID = project.GUID.ToString("D");
            entry.StudyName = project.Name;
            entry.ImportedRunIds = project.ImportedRunIds;
            entry.EntryType = AuditEntryEventType.Exclude;
            entry.ChangedProperty = sample.Name;
            entry.Description = $"Marked sample {sample.Name} ({sample.Plate.Name}) as excluded from QC";
            return new AuditEntryBuilder(entry, _auditService);
        }

        /// <summary>
        /// Mirror of LogExcludeQC with the Include type and "included to QC" wording.
        /// </summary>
        public AuditEntryBuilder LogIncludeQC(Project project, Sample sample)
        {
            if (!project.IsPart11) { return new AuditEntryBuilder(null, _auditService); };

            AuditEntry entry = new AuditEntry();
            entry.StudyID = project.GUID.ToString("D");
            entry.StudyName = project.Name;
            entry.ImportedRunIds = project.ImportedRunIds;
            entry.EntryType = AuditEntryEventType.Include;
            entry.ChangedProperty = sample.Name;
            entry.Description = $"Marked sample {sample.Name} ({sample.Plate.Name}) as included to QC";
            return new AuditEntryBuilder(entry, _auditService);
        }


        /// <summary>
        /// OldValue is originalName and NewValue is sampleOriginalName. For example, "S1", "S1b"
        /// and plate "P1" give "Changed sample name S1b from S1 for plate P1".
        /// </summary>
        public AuditEntryBuilder LogChangedSampleName(Project project, string originalName, string sampleOriginalName, string plateName)
        {
            if (!project.IsPart11) { return new AuditEntryBuilder(null, _auditService); };

            AuditEntry entry = new AuditEntry();
            entry.StudyID = project.GUID.ToString("D");
            entry.StudyName = project.Name;
            entry.ImportedRunIds = project.ImportedRunIds;
            entry.EntryType = AuditEntryEventType.Modify;
            entry.ChangedProperty = "Sample name";
            entry.OldValue = originalName;
            entry.NewValue = sampleOriginalName;
            entry.Description = $"Changed sample name {sampleOriginalName} from {originalName} for plate {plateName}";
            return new AuditEntryBuilder(entry, _auditService); ;
        }
        /// <summary>
        /// String-based form sharing LogSampleTypeChange's ChangedProperty "Sample type". The
        /// caller supplies both values, so no Sample object or call order is involved.
        /// </summary>
        public AuditEntryBuilder LogChangedSampleType(Project project, string oldValue, string newValue, string plateName)
        {
            if (!project.IsPart11) { return new AuditEntryBuilder(null, _auditService); };

            AuditEntry entry = new AuditEntry();
            entry.StudyID = project.GUID.ToString("D");
            entry.StudyName = project.Name;
            entry.ImportedRunIds = project.ImportedRunIds;
            entry.EntryType = AuditEntryEventType.Modify;
            entry.ChangedProperty = "Sample type";
            entry.OldValue = oldValue;
            entry.NewValue = newValue;
            entry.Description = $"Changed sample type for sample '{oldValue}' to '{newValue}' on plate '{plateName}'.";
            return new AuditEntryBuilder(entry, _auditService); ;
        }

        /// <summary>
        /// OldValue is always empty; only the newly chosen template name is recorded.
        /// </summary>
        public AuditEntryBuilder LogChangedSampleTemplate(Project project, string selectedName)
        {
            if (!project.IsPart11) { return new AuditEntryBuilder(null, _auditService); };

            AuditEntry entry = new AuditEntry();
            entry.StudyID = project.GUID.ToString("D");
            entry.StudyName = project.Name;
            entry.ImportedRunIds = project.ImportedRunIds;
            entry.EntryType = AuditEntryEventType.Modify;
            entry.ChangedProperty = "Sample control template";
            entry.OldValue = "";
            entry.NewValue = selectedName;
            entry.Description = "Changed sample control template to '" + selectedName + "'.";
            return new AuditEntryBuilder(entry, _auditService); ;
        }
        /// <summary>
        /// Builds the same entry as LogSetSampleAsFailed does through LogSampleFailed.
        /// </summary>
        public AuditEntryBuilder LogSetFailedSamples(Project project, Sample sample, string reason)
        {
            if (!project.IsPart11) { return new AuditEntryBuilder(null, _auditService); };

            AuditEntry entry = new AuditEntry();
            entry.StudyID = project.GUID.ToString("D");
            entry.StudyName = project.Name;
            entry.ImportedRunIds = project.ImportedRunIds;
            entry.EntryType = AuditEntryEventType.Failed;
            entry.ChangedProperty = sample.Plate.Name;
            entry.Description = $"Marked sample {sample.Name} ({sample.Plate.Name}) as user failed. Reason: {reason}";
            return new AuditEntryBuilder(entry, _auditService); ;
        }
        /// <summary>
        /// Builds the same entry as LogSetSampleAsValid does through LogSampleFailed.
        /// </summary>
        public AuditEntryBuilder LogSetValidSamples(Project project, Sample sample, string reason)
        {
            if (!project.IsPart11) { return new AuditEntryBuilder(null, _auditService); };

            AuditEntry entry = new AuditEntry();
            entry.StudyID = project.GUID.ToString("D");
            entry.StudyName = project.Name;
            entry.ImportedRunIds = project.ImportedRunIds;
            entry.EntryType = AuditEntryEventType.Valid;
            entry.ChangedProperty = sample.Plate.Name;
            entry.Description = $"Marked sample {sample.Name} ({sample.Plate.Name}) as user valid. Reason: {reason}";
            return new AuditEntryBuilder(entry, _auditService); ;
        }


        /// <summary>
        /// Takes the plate by name and builds the same entry as LogSetPlateAsValid.
        /// </summary>
        public AuditEntryBuilder LogSetValidRun(Project project, string plateName, string reason)
        {
            if (!project.IsPart11) { return new AuditEntryBuilder(null, _auditService); };

            AuditEntry entry = new AuditEntry();
            entry.StudyID = project.GUID.ToString("D");
            entry.StudyName = project.Name;
            entry.ImportedRunIds = project.ImportedRunIds;
            entry.EntryType = AuditEntryEventType.Valid;
            entry.ChangedProperty = plateName;
            entry.Description = "Marked plate " + plateName + " as user valid. Reason: " + reason;
            return new AuditEntryBuilder(entry, _auditService);
        }
        /// <summary>
        /// Takes the plate by name and builds the same entry as LogSetPlateAsFailed.
        /// </summary>
        public AuditEntryBuilder LogSetFailedRun(Project project, string plateName, string reason)
        {
            if (!project.IsPart11) { return new AuditEntryBuilder(null, _auditService); };

            AuditEntry entry = new AuditEntry();
            entry.StudyID = project.GUID.ToString("D");
            entry.StudyName = project.Name;
            entry.ImportedRunIds = project.ImportedRunIds;
            entry.EntryType = AuditEntryEventType.Failed;
            entry.ChangedProperty = plateName;
            entry.Description = "Marked plate " + plateName + " as user failed. Reason: " + reason;
            return new AuditEntryBuilder(entry, _auditService);
        }
        /// <summary>
        /// Generic modify entry: changedProperty names the field and also leads the description.
        /// For example, ("Operator", "A", "B") gives "Operator changed from A to B".
        /// </summary>
        public AuditEntryBuilder LogUpdateString(Project project, string changedProperty, string oldValue, string newValue)
        {
            if (!project.IsPart11) { return new AuditEntryBuilder(null, _auditService); };

            AuditEntry entry = new AuditEntry();
            entry.StudyID = project.GUID.ToString("D");
            entry.StudyName = project.Name;
            entry.ImportedRunIds = project.ImportedRunIds;
            entry.EntryType = AuditEntryEventType.Modify;
            entry.ChangedProperty = changedProperty;
            entry.OldValue = oldValue;
            entry.NewValue = newValue;
            entry.Description = $"{changedProperty} changed from {oldValue} to {newValue}";
            return new AuditEntryBuilder(entry, _auditService);
        }
        /// <summary>
        /// The checksum is inserted as passed; this method does not compute it. For example, path
        /// "out.csv" with checksum "abc" gives "Data export saved to: out.csv (MD5=abc).".
        /// </summary>
        public AuditEntryBuilder LogExportData(Project project, string filePath, string checksum)
        {
            if (!project.IsPart11) { return new AuditEntryBuilder(null, _auditService); };

            AuditEntry entry = new AuditEntry();
            entry.StudyID = project.GUID.ToString("D");
            entry.StudyName = project.Name;
            entry.ImportedRunIds = project.ImportedRunIds;
            entry.EntryType = AuditEntryEventType.Export;
            entry.Description = $"Data export saved to: {filePath} (MD5={checksum}).";
            return new AuditEntryBuilder(entry, _auditService);
        }
        /// <summary>
        /// Same fields as LogExportData; only the description prefix differs.
        /// </summary>
        public AuditEntryBuilder LogExportOctaveOpitions(Project project, string filePath, string checksum)
        {
            if (!project.IsPart11) { return new AuditEntryBuilder(null, _auditService); };

            AuditEntry entry = new AuditEntry();
            entry.StudyID = project.GUID.ToString("D");
            entry.StudyName = project.Name;
            entry.ImportedRunIds = project.ImportedRunIds;
            entry.EntryType = AuditEntryEventType.Export;
            entry.Description = $"Octave data export saved to: {filePath} (MD5={checksum}).";
            return new AuditEntryBuilder(entry, _auditService);
        }
        /// <summary>
        /// Same fields as LogExportData with its own description prefix; the checksum is again
        /// recorded as given.
        /// </summary>
        public AuditEntryBuilder LogExportOctaveReport(Project project, string filePath, string checksum)
        {
            if (!project.IsPart11) { return new AuditEntryBuilder(null, _auditService); };

            AuditEntry entry = new AuditEntry();
            entry.StudyID = project.GUID.ToString("D");
            entry.StudyName = project.Name;
            entry.ImportedRunIds = project.ImportedRunIds;
            entry.EntryType = AuditEntryEventType.Export;
            entry.Description = $"Olink Focus Octave Report saved to: {filePath} (MD5={checksum}).";
            return new AuditEntryBuilder(entry, _auditService);
        }
        /// <summary>
        /// Export entry without a checksum; only the destination path is recorded.
        /// </summary>
        public AuditEntryBuilder LogExportManifests(Project project, string filePath)
        {
            if (!project.IsPart11) { return new AuditEntryBuilder(null, _auditService); };

            AuditEntry entry = new AuditEntry();
            entry.StudyID = project.GUID.ToString("D");
            entry.StudyName = project.Name;
            entry.ImportedRunIds = project.ImportedRunIds;
            entry.EntryType = AuditEntryEventType.Export;
            entry.Description = $"ExportSamplePlateManifests saved to: {filePath}.";
            return new AuditEntryBuilder(entry, _auditService);
        }

        /// <summary>
        /// Uses the Archive type instead of Export, as does the failure entry below, so
        /// analysis-report entries carry a different type from data exports.
        /// </summary>
        public AuditEntryBuilder LogExportAnalysisReport(Project project, string filePath)
        {
            if (!project.IsPart11) { return new AuditEntryBuilder(null, _auditService); };

            AuditEntry entry = new AuditEntry();
            entry.StudyID = project.GUID.ToString("D");
            entry.StudyName = project.Name;
            entry.ImportedRunIds = project.ImportedRunIds;
            entry.EntryType = AuditEntryEventType.Archive;
            entry.Description = $"Saving Analysis Report saved to: {filePath}.";
            return new AuditEntryBuilder(entry, _auditService);
        }

        /// <summary>
        /// Takes no file details. The fixed description states that the related files were removed,
        /// which this method does not do itself.
        /// </summary>
        public AuditEntryBuilder LogFailedExportAdditionalFilesForAnalysisReport(Project project)
        {
            if (!project.IsPart11) { return new AuditEntryBuilder(null, _auditService); };

            AuditEntry entry = new AuditEntry();
            entry.StudyID = project.GUID.ToString("D");
            entry.StudyName = project.Name;
            entry.ImportedRunIds = project.ImportedRunIds;
            entry.EntryType = AuditEntryEventType.Archive;
            entry.Description = $"Failed to export files connected to Analysis report. All related files are removed.";
            return new AuditEntryBuilder(entry, _auditService);
        }

        /// <summary>
        /// The two datapoint wrappers differ only in the event type they pass, and
        /// LogDatapointFailed turns that type into the recorded status word.
        /// </summary>
        public AuditEntryBuilder LogSetDatapointAsFailed(Project project, Sample sample, DataPoint dp, string reason)
        {
            return LogDatapointFailed(project, sample, dp, reason, AuditEntryEventType.Failed);

        }
        public AuditEntryBuilder LogSetDatapointAsValid(Project project, Sample sample, DataPoint dp, string reason)
        {
            return LogDatapointFailed(project, sample, dp, reason, AuditEntryEventType.Valid);
        }
        /// <summary>
        /// The two sample wrappers pick the event type that LogSampleFailed turns into the status
        /// word; the Part 11 check runs inside that method.
        /// </summary>
        public AuditEntryBuilder LogSetSampleAsFailed(Project project, Sample sample, string reason)
        {
            return LogSampleFailed(project, sample, reason, AuditEntryEventType.Failed);
        }
        public AuditEntryBuilder LogSetSampleAsValid(Project project, Sample sample, string reason)
        {
            return LogSampleFailed(project, sample, reason, AuditEntryEventType.Valid);
        }


        /// <summary>
        /// The two plate wrappers delegate to LogPlateFailed, which also applies the Part 11 check
        /// and writes the status word from the type.
        /// </summary>
        public AuditEntryBuilder LogSetPlateAsFailed(Project project, Plate plate, string reason)
        {
            return LogPlateFailed(project, plate, reason, AuditEntryEventType.Failed);
        }
        public AuditEntryBuilder LogSetPlateAsValid(Project project, Plate plate, string reason)
        {
            return LogPlateFailed(project, plate, reason, AuditEntryEventType.Valid);
        }
    }
}
