using AuthenticationLibrary.Session;
using DataModelAndInterfaces;
using EFDataAccessLibrary.Contexts;
using EFDataAccessLibrary.Models;
using P11UtilsLibrary;
using System.Text;

namespace Pelmemex.Blackberry.Services
{
    /// <summary>
    /// Writes hash-chained audit entries, each signed once on its own content and once together
    /// with the checksum of the entry before it, and verifies them the same way.
    /// </summary>
    public sealed class AuditService : IAuditService
    {
        /// <summary>
        /// Static so that every instance shares one lock, which keeps two writers from chaining to
        /// the same previous entry.
        /// </summary>
        private static readonly object objLock = new object();
        private readonly EFDataAccessLibrary.Repositories.AuditRepository _auditRepository;
        private readonly EFContext _context;
        private readonly SigningService _signingService;

        private readonly IUserSession _userSession;

        public AuditService(
            EFDataAccessLibrary.Repositories.AuditRepository repo,
            EFContext context,
            SigningService signingService,
            IUserSession userSession)
        {
            _auditRepository = repo;
            _context = context;
            _signingService = signingService;
            _userSession = userSession;
        }

        public string GetIso8601TimeStamp(Audit dbAudit)
        {
            return Internal.TimeHelper.UtcToIso8601SpecificTz(_auditRepository.GetIANAIdentifier(dbAudit.TimeZoneKey), dbAudit.TimeStamp);
        }

        /// <summary>
        /// The public overload always produces version 1, which is the version stamped on newly
        /// written entries.
        /// </summary>
        public (int, string) AuditEntryToString(Audit dbAudit, string encapsule = "", string delimiter = "")
        {
            return (1, AuditEntryToStringVersion1(dbAudit, encapsule, delimiter));
        }

        /// <summary>
        /// Verification picks the layout by the version stored on the entry, so entries written
        /// under an older version still rebuild the exact string that was signed.
        /// </summary>
        private (int, string) AuditEntryToString(Audit dbAudit, int version, string encapsule = "", string delimiter = "")
        {
            if (version == 1)
            {
                return (1, AuditEntryToStringVersion1(dbAudit, encapsule, delimiter));
            }

            throw new NotSupportedException($"Unsupported checksum version {version} found in audit trail entry {dbAudit.AuditId}");
        }

        /// <summary>
        /// Builds the string that is hashed and signed. Changing field order, a field, or the
        /// cleaning applied to it invalidates every stored checksum and signature.
        /// </summary>
        private string AuditEntryToStringVersion1(Audit dbAudit, string encapsule = "", string delimiter = "")
        {
            var valuesLine = new StringBuilder();
            var ts = GetIso8601TimeStamp(dbAudit);
            // An empty timestamp yields an empty string, so the hash then covers no entry data at
            // all.
            if (string.IsNullOrEmpty(ts))
            {
                return "";
            }

            // Ordering and presence of items is part of the format
            valuesLine.Append(encapsule + Internal.AuditHelper.CleanStringWYSIWYG(ts) + encapsule + delimiter);
            // The offset uses the hh:mm form, so the sign of negative offsets is not written, e.g.
            // -05:00 and +05:00 both give "05:00".
            valuesLine.Append(encapsule + Internal.AuditHelper.CleanStringWYSIWYG(dbAudit.TimeDiffOffset.ToString(@"hh\:mm")) + encapsule + delimiter);
            valuesLine.Append(encapsule + Internal.AuditHelper.CleanStringWYSIWYG(dbAudit.StudyName) + encapsule + delimiter);
            valuesLine.Append(encapsule + dbAudit.StudyId + encapsule + delimiter);
            valuesLine.Append(encapsule + dbAudit.ImportedRunIds + encapsule + delimiter);
            valuesLine.Append(encapsule + dbAudit.FullName + encapsule + delimiter);
            valuesLine.Append(encapsule + dbAudit.Username + encapsule + delimiter);
            valuesLine.Append(encapsule + Internal.AuditHelper.CleanStringWYSIWYG(dbAudit.EntryType.ToString()) + encapsule + delimiter);
            valuesLine.Append(encapsule + dbAudit.ChangedProperty + encapsule + delimiter);
            valuesLine.Append(encapsule + dbAudit.OldValue + encapsule + delimiter);
            valuesLine.Append(encapsule + dbAudit.NewValue + encapsule + delimiter);
            valuesLine.Append(encapsule + dbAudit.Description + encapsule);

            return valuesLine.ToString();
        }

        /// <summary>
        /// Signature is over the entry alone, while the DB-protection signature is over the entry
        /// string followed by the previous checksum, which ties the entry to its chain position.
        /// </summary>
        private void CalculateHashAndSignature(Audit dbAudit)
        {
            try
            {
                var (checksumVersion, computedChecksumString) = AuditEntryToString(dbAudit);
                var (computedChecksum, signature) = _signingService.ChecksumAndSign(computedChecksumString);
                dbAudit.Checksum = computedChecksum;
                dbAudit.ChecksumVersion = checksumVersion;

                dbAudit.SignatureBase58 = signature;
                var signatureStartParam = _signingService.ChecksumAndSign(computedChecksumString + dbAudit.PreviousEntryChecksum).Item2;
                dbAudit.SignatureDBProtectionBase58 = signatureStartParam;
            }
            catch (Exception)
            {
                // Any signing failure becomes critical, so callers never store an unsigned entry.
                throw new AuditCriticalException("FATAL ERROR: CalculateHashAndSignature: Can not process for new audit entry! Can not contiune!");
            }
        }

        public string ConvertAuditListToCSV(List<Audit> auditList)
        {
            return AuditImportExport.ConvertAuditListToCSV(auditList, _auditRepository, this, _signingService);
        }

        public string ValidateExportedAuditCSV(string input)
        {
            return AuditImportExport.ValidateExportedAuditCSV(input);
        }

        /// <summary>
        ///     Function to verify and audit entry. Usefull or verify the audit tabel manipulation
        /// </summary>
        /// <param name="dbAudit"></param>
        /// <returns>Methods returns empty string "" on sucess or returns error string on FATAL errors</returns>
        public string VerifyAuditEntry(Audit dbAudit)
        {
            try
            {
                // Only version 1 is accepted here, before the versioned rebuild is tried.
                if (dbAudit.ChecksumVersion != 1)
                {
                    return "Bad Version SignatureVersion != 1";
                }

                var entryStr = AuditEntryToString(dbAudit, dbAudit.ChecksumVersion);
                var auditChecksum = _signingService.Checksum(entryStr.Item2);
                if (dbAudit.Checksum != auditChecksum)
                {
                    return string.Format("Error AuditEntryID {0}. The computed checksum does not correspond to the encoded checksum", dbAudit.AuditId);
                }

                if (!_signingService.Verify(entryStr.Item2, dbAudit.SignatureBase58))
                {
                    return string.Format("Error the signature of entry {0} is is bad ", dbAudit.AuditId);
                }

                // The genesis entry has no predecessor to compare against, so verification stops
                // after its own checksum and signature.
                if (Internal.AuditHelper.IsAuditEntryGenesis(dbAudit))
                {
                    // Stop on Genesis audit entry. No additional verification possbile
                    return "";
                }
                var auditPrevious = _auditRepository.GetAuditById(dbAudit.PreviousEntryid);
                if (auditPrevious == null)
                {
                    return "FATAL error audit table broken (_auditRepository.GetAuditById(dbAudit.PreviousEntryid) = NULL";
                }

                // The link is checked by comparing the checksum stored in the predecessor with the
                // copy held by this entry.
                if (auditPrevious.Checksum != dbAudit.PreviousEntryChecksum)
                {
                    return "Error PreviousEntry ID does not match its checksum.. ";
                }

                if (!_signingService.Verify(entryStr.Item2 + dbAudit.PreviousEntryChecksum, dbAudit.SignatureDBProtectionBase58))
                {
                    return string.Format("Error The DB has been manipulated DB-signature of entry {0} is is bad ", dbAudit.AuditId);
                }

                return "";
            }
            catch (Exception ex)
            {
                // Any exception is returned as text instead of thrown, so a non-empty result
                // always means verification failed.
                return ex.Message;
            }
        }

        #region public facing audit methods

        public bool P11LogAuditData(AuditEntry entry)
        {
            Prepare(ref entry);
            try
            {
                return Convert.ToBoolean(AddAuditDB(entry));
            }
            catch (Exception)
            {
                throw;
            }
        }

        #endregion

        /// <summary>
        /// Returns the new AuditId, or 0 for a null entry. With isChainAudit the entry is saved
        /// twice: first to get its id, then again as a START entry that refers to that id.
        /// </summary>
        public int AddAuditDB(AuditEntry entry, bool isChainAudit = false)
        {
            if (entry == null)
            {
                return 0;
            }

            EFDataAccessLibrary.Models.Audit curAudit;
            // The read of the last entry and the insert chained to it must happen as one step
            // inside the lock and the transaction.
            lock (objLock)
            {

                Audit createdAudit;

                using (var transaction = _context.Database.BeginTransaction())
                {
                    try
                    {
                        // Get the previous audit entry
                        curAudit = _auditRepository.GetPreviousAuditEntry();
                        // At least one entry, the genesis row, must exist before ordinary entries
                        // can be added.
                        if (curAudit == null)
                        {
                            throw new AuditCriticalException("FATAL ERROR: AddAuditDB: Previous Audit Entry is empty! Can not contiune!");
                        }

                        // Adding the user's full name and email to the Audit Trail
                        createdAudit = CreateAudit(entry, curAudit.Checksum, curAudit.AuditId);

                        _auditRepository.AddAuditEntryDb(createdAudit);

                        if (isChainAudit)
                        {
                            // Checksum is kept from before the first signing so that the second
                            // pass, made after the description changes, starts from the same
                            // state.
                            var checksum = createdAudit.Checksum;
                            CalculateHashAndSignature(createdAudit);  // writes the checksum version and the signature ( this two values are only calculated at the first time)
                            _auditRepository.Save();

                            createdAudit.Description = $"START - AuditId: {createdAudit.AuditId} {createdAudit.Description}";

                            //Signs the current audit entry checksum which contains the missing checksum of the first part    
                            createdAudit.Checksum = checksum;
                        }
                        // calculates the final checksum of the audit entry as signed second part 
                        CalculateHashAndSignature(createdAudit);  // writes the checksum and the dbProtection. The other values ( version and signature) are not modified
                        _auditRepository.Save();
                        // Verification runs after commit, so an entry that fails it stays stored
                        // and the failure surfaces as a critical exception.
                        transaction.Commit();
                        // VerifyAuditEntry should return no string => means all is fine (GOOD)
                        if (VerifyAuditEntry(createdAudit) != "")
                        {
                            throw new AuditCriticalException("Error: VerifyAuditEntry AuditId:" + createdAudit.AuditId);
                        }

                        return createdAudit.AuditId;
                    }
                    catch (Exception ex)
                    {
                        if (transaction != null)
                        {
                            transaction.Rollback();
                        }

                        // Exact type check: only AuditCriticalException itself passes through
                        // unchanged, and everything else is wrapped in AuditException.
                        if (ex.GetType() == typeof(AuditCriticalException))
                        {
                            throw;
                        }
                        else
                        {
                            throw new AuditException($"ERROR at AddAudtDB auditentry to database: Audit info: {entry?.StudyID}-{entry?.StudyName}-{entry?.EntryType}-{entry?.Description} Err: {ex.Message}");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// With an empty table this writes the first row, chained to the zero checksum with
        /// previous id 1. Otherwise the key change is logged as an ordinary chained entry.
        /// </summary>
        public bool AddGenesisRow(string oldPublicKey, string newPublicKey)
        {
            var AuditTableIsEmpty = _auditRepository.IsAuditTableEmpty();

            // After a system reboot (return null if table is empty), add a new block in the chain and copy the previous PublicKey from config file.
            // As the PlublicKey is changed, this audit record will be the 'Genesis'
            if (AuditTableIsEmpty == false)
            {
                var entryGenesis = new AuditEntry
                {
                    TimeStamp = DateTime.Now,
                    EntryType = AuditEntryEventType.System,
                    ChangedProperty = Internal.AuditHelper.CleanStringWYSIWYG("Trusted Public Key"),
                    OldValue = Internal.AuditHelper.CleanStringWYSIWYG(oldPublicKey),
                    NewValue = Internal.AuditHelper.CleanStringWYSIWYG(newPublicKey),
                    Description = Internal.AuditHelper.CleanStringWYSIWYG("Replace data integrity keys for audit trail")
                };

                return P11LogAuditData(entryGenesis);
            }
            else
            {
                using (var transaction = _context.Database.BeginTransaction())
                {
                    // Prepare a new entry with the old PublicKey        

                    var entry = new AuditEntry
                    {
                        TimeStamp = DateTime.Now,
                        StudyID = "Genesis",
                        UserEmail = "",
                        EntryType = AuditEntryEventType.System,
                        ChangedProperty = Internal.AuditHelper.CleanStringWYSIWYG("Trusted Public Key"),
                        OldValue = Internal.AuditHelper.CleanStringWYSIWYG(oldPublicKey),
                        NewValue = Internal.AuditHelper.CleanStringWYSIWYG(newPublicKey),
                        Description = Internal.AuditHelper.CleanStringWYSIWYG("Import of data integrity keys for audit trail"),
                    };

                    // Create a new audit entry, but do not save it yet in the table

                    var curAudit = CreateAudit(entry, Internal.AuditHelper.zeroChecksum, 1);

                    // Calculates the 'Genesis' Hash and Signature. Values listed in fields Audit.Checksum etc, will be updated

                    CalculateHashAndSignature(curAudit);

                    // Save the Finale block in the Audit table and closes the transaction

                    if (!_auditRepository.AddAuditEntryDb(curAudit))
                    {
                        throw new AuditException("Errror at AddGenesisRow. Couldn't add");
                    }

                    _auditRepository.Save();

                    transaction.Commit();

                    return true;
                }
            }
        }

        #region private methods

        private Audit CreateAudit(AuditEntry entry, string previousChecksum, int previousID)
        {
            // The time is stored as UTC together with the base offset and a daylight flag. The
            // base offset ignores daylight saving time.
            var utcTS = entry.TimeStamp.ToUniversalTime();
            var diff = TimeZoneInfo.Local.BaseUtcOffset;
            var isDLSTTime = TimeZoneInfo.Local.IsDaylightSavingTime(entry.TimeStamp);

            // Use Windows to Iana conversion instead of DateTimeZone.ForCurrentSystemDefault()
            // From https://stackoverflow.com/a/55282642
            var windowzTimzeID = Internal.TimeHelper.GetIanaTimeZoneId(TimeZoneInfo.Local);
            // Looks up the time-zone index, adding a new one if needed, so repeated zones share
            // one key.
            var timeZoneKey = _auditRepository.GetOrAddIANAIndex(windowzTimzeID);  // Adds it if it doesn't exist.

            // Adding the current user's email to the record
            var email = entry.UserEmail != null ? entry.UserEmail : string.Empty;
            var fullName = entry.FullName != null ? entry.FullName : string.Empty;

            // Only shorten StudyID if it's not the Genesis record.  Don't change names because it's already been done.
            var studyId = entry.StudyID != "Genesis" ? Internal.AuditHelper.CleanStringWYSIWYG(IdConverter.ToShortId(entry.StudyID)) : entry.StudyID;

            var dbAudit = new Audit
            {
                TimeStamp = utcTS,  // Always use UTC, no internationalization
                TimeDiffOffset = diff,
                IsDaylightSavingsTime = isDLSTTime,
                TimeZoneKey = timeZoneKey.TimeZoneKey,
                StudyId = studyId,
                StudyName = Internal.AuditHelper.CleanStringWYSIWYG(entry.StudyName), // keep format correct (only for WYSIWYG) otherwise empty StudyName will give errors on the table 
                ImportedRunIds = Internal.AuditHelper.CleanStringWYSIWYG(entry.ImportedRunIds ?? ""),
                Username = Internal.AuditHelper.CleanStringWYSIWYG(email), // now contains email
                FullName = fullName,
                EntryType = entry.EntryType,
                ChangedProperty = Internal.AuditHelper.CleanStringWYSIWYG(entry.ChangedProperty), // keep format correct (only for WYSIWYG) otherwise empty StudyName will give errors on the table 
                OldValue = Internal.AuditHelper.CleanStringWYSIWYG(entry.OldValue), // keep format correct (only for WYSIWYG) otherwise empty StudyName will give errors on the table 
                NewValue = Internal.AuditHelper.CleanStringWYSIWYG(entry.NewValue), // keep format correct (only for WYSIWYG) otherwise empty StudyName will give errors on the table 
                Description = Internal.AuditHelper.CleanStringWYSIWYG(entry.Description), // keep format correct (only for WYSIWYG) otherwise empty StudyName will give errors on the table 
                PreviousEntryChecksum = previousChecksum, // Use the previous audit entry having a valid chechsum
                PreviousEntryid = previousID, // Use the previous audit entry having a valid chechsum
                SaveVersion = entry.SaveVersion,
            };

            return dbAudit;
        }

        private void Prepare(ref AuditEntry entry)
        {
            // Only an empty string triggers the lookup, not null, and the values are filled only
            // while the user session is authenticated.
            if (entry.UserEmail == "" || entry.FullName == "")
            {
                //Get the user email and name if they are empty. If one is not empty then don't attempt to get the other.
                //The only time a field will be empty is if the code called to add an audit entry was called before a user was logged in.
                //Create user from the command line does this.
                if (_userSession.Status == Status.Authenticated && _userSession.CurrentUser != null)
                {
                    entry.UserEmail = _userSession.CurrentUser.Email;
                    entry.FullName = _userSession.CurrentUser.GetFullName();
                }
            }
        }

        /// <summary>
        /// With a null entry the action runs without any audit entries. Otherwise START is written
        /// before the action and DONE after it.
        /// </summary>
        public TResult Execute<TResult>(AuditEntry entry, Func<TResult> action = null, Action errorAction = null)
        {
            var auditId = 0;
            var isP11 = entry != null;
            if (isP11)
            {
                StartLogWithRetry(ref entry, ref auditId);
            }

            var result = this.RunAction<TResult>(entry, action, errorAction, auditId, isP11);

            if (isP11)
            {
                AddSuccessEntry(entry, auditId);
            }

            return result;

        }

        public TResult ExecuteWithDoneLogMessage<TResult>(AuditEntry entry, Func<TResult> action = null, Action errorAction = null, string LogDoneMessage = "")
        {
            var auditId = 0;
            var isP11 = entry != null;
            if (isP11)
            {
                StartLogWithRetry(ref entry, ref auditId);
            }

            var result = this.RunAction<TResult>(entry, action, errorAction, auditId, isP11);

            string DoneMessage = LogDoneMessage;
            // The token ADDACTIONRESULT in the done message is replaced by the result text. With a
            // null or empty result the message is used as given.
            if (!string.IsNullOrEmpty(result?.ToString()))
            {
                DoneMessage = LogDoneMessage.Replace("ADDACTIONRESULT", result.ToString());
            }

            if (isP11)
            {
                AddSuccessEntry(entry, auditId, null, DoneMessage);
            }

            return result;

        }

        public TResult ExecuteSave<TResult>(AuditEntry entry, Func<TResult> action = null, Action errorAction = null)
        {
            var auditId = 0;
            var isP11 = entry != null;
            // The save version is held back from the START entry and written only on the DONE
            // entry, so the START entry does not record it.
            var oldSaveVersion = entry?.SaveVersion;
            if (entry != null)
            {
                entry.SaveVersion = null;
            }

            if (isP11)
            {
                StartLogWithRetry(ref entry, ref auditId);
            }

            var result = this.RunAction(entry, action, errorAction, auditId, isP11);

            if (isP11)
            {
                AddSuccessEntry(entry, auditId, oldSaveVersion);
            }

            return result;

        }

        private TResult RunAction<TResult>(AuditEntry entry, Func<TResult> action, Action errorAction, int auditId, bool isP11)
        {
            TResult result = default(TResult);
            try
            {
                if (action != null)
                {
                    result = action();
                }
            }
            catch (Exception ex)
            {
                // With auditing on, failures in errorAction and in writing the error entry are
                // swallowed, so the critical exception below is always the one raised.
                if (isP11)
                {

                    var errorEntry = new AuditEntry()
                    {
                        StudyID = entry.StudyID,
                        StudyName = entry.StudyName,
                        UserEmail = entry.UserEmail,
                        FullName = entry.FullName,
                        EntryType = AuditEntryEventType.Error,
                        TimeStamp = DateTime.Now,
                        Description = $"Releated AuditId: {auditId} \n Action: " + action?.Method?.Name + $" Action Info:{action?.Method} \n Action Error Exception:" + ex.Message
                    };

                    try
                    {
                        if (errorAction != null)
                        {
                            errorAction();
                        }
                    }
                    catch { }

                    try
                    {
                        AddAuditDB(errorEntry); // add error entry                      
                    }
                    catch { }

                    throw new AuditCriticalException("Critical Error occurred on execute: To keep study and audit in sync, Please close the study without saving!", ex);
                }
                else
                {
                    if (errorAction != null)
                    {
                        errorAction();
                    }
                    throw;
                }

            }
            return result;
        }

        /// <summary>
        /// Up to 3 attempts. A critical audit error stops at once, while other errors are retried
        /// and the first one is reported.
        /// </summary>
        private void StartLogWithRetry(ref AuditEntry entry, ref int auditId)
        {
            Prepare(ref entry);

            var retry = true;
            var tryCounter = 0;
            var retryExceptions = new List<Exception>();
            var retryErrorTxt = "Start audit could not be created so action is canceled. Study and audit log are in same state as before.";
            while (retry && tryCounter < 3)
            {
                try
                {
                    auditId = AddAuditDB(entry, true);
                    retry = false;
                }
                catch (AuditCriticalException auditEx)
                {
                    throw new AuditCriticalException(retryErrorTxt, auditEx);
                }
                catch (Exception ex)
                {
                    retryExceptions.Add(ex);
                    tryCounter++;
                }
            }

            if (retry && retryExceptions.Count > 0)
            {
                throw new Exception(retryErrorTxt, retryExceptions.First());
            }
        }

        private void AddSuccessEntry(AuditEntry entry, int auditId, int? saveVersion = null, string endLogDescriptionText = "")
        {
            // A DONE entry is written only when a START id exists. If it fails, the audit trail
            // and the study no longer match, so the error is critical.
            if (entry != null && auditId > 0)
            {
                var successEntry = new AuditEntry()
                {
                    StudyID = entry.StudyID,
                    StudyName = entry.StudyName,
                    EntryType = entry.EntryType,
                    UserEmail = entry.UserEmail,
                    FullName = entry.FullName,
                    TimeStamp = DateTime.Now,
                    Description = $"DONE - AuditId: {auditId} This action is complete. {endLogDescriptionText}",
                    SaveVersion = saveVersion
                };
                try
                {
                    AddAuditDB(successEntry); // add success entry
                }
                catch (Exception ex)
                {
                    throw new AuditCriticalException("Critical Error occurred on execute: To keep study and audit in sync, Please close the study without saving!", ex);
                }
            }
        }

        #endregion
        public int? GetSaveVersion(Guid studyGuid)
        {
            return _auditRepository.GetSaveVersionForStudy(studyGuid);
        }
    }
}
