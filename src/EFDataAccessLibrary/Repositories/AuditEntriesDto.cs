/*
 * Holds the shapes used to return audit log results. AuditEntries carries Audit entities plus a
 * total count, and AuditEntriesDto carries the same count with display-ready AuditDto rows.
 * AuditDto is built from one Audit, copying its fields and adding a timestamp string and a
 * signature status supplied by the caller.
 */
using EFDataAccessLibrary.Models;

namespace EFDataAccessLibrary.Repositories
{
    public class AuditEntriesDto
    {
        public int NumberOfEntries { get; set; } 
        /// <summary>
        /// Not initialized, so it stays null until assigned, unlike AuditEntries.Audits.
        /// </summary>
        public List<AuditDto> Audits { get; set; }
    }

    public class AuditEntries
    {
        /// <summary>
        /// GetAuditEntriesDb fills this with the count of all matching rows before paging, so it
        /// can exceed Audits.Count.
        /// </summary>
        public int NumberOfEntries { get; set; }
        public List<Audit> Audits { get; set; } = new List<Audit>();
    }

    public class AuditDto
    {
        /// <summary>
        /// The timestamp text and the signature verdict come in as arguments rather than from the
        /// Audit. The entry type is stored as its enum name, and Signature takes the Base58 form.
        /// </summary>
        public AuditDto(Audit audit, string SignatureOk, string iso8601String)
        {
            AuditId = audit.AuditId;
            Iso8601StringRep = iso8601String;
            TimeZoneKey = audit.TimeZoneKey;
            StudyId = audit.StudyId;
            ImportedRunIds = audit.ImportedRunIds;
            StudyName = audit.StudyName;
            Username = audit.Username;
            FullName = audit.FullName;
            EventType = audit.EntryType.ToString();
            ChangedProperty = audit.ChangedProperty;
            OldValue = audit.OldValue;
            NewValue = audit.NewValue;
            Description = audit.Description;
            PreviousEntryChecksum = audit.PreviousEntryChecksum;
            Checksum = audit.Checksum;
            ChecksumVersion = audit.ChecksumVersion;
            Signature = audit.SignatureBase58;
            IsSignatureOk = SignatureOk;

        }
        public int AuditId { get; set; }
        public string Iso8601StringRep { get; set; }
        public int TimeZoneKey { get; set; }
        public string? StudyId { get; set; }
        public string ImportedRunIds { get; set; }
        public string? StudyName { get; set; }
        public string? Username { get; set; }
        public string? FullName { get; set; }
        public string? EventType { get; set; }
        public string? ChangedProperty { get; set; }
        public string? OldValue { get; set; }
        public string? NewValue { get; set; }
        public string? Description { get; set; }
        public string? PreviousEntryChecksum { get; set; }
        public string? Checksum { get; set; }
        public int ChecksumVersion { get; set; }
        public string Signature { get; set; }
        public string IsSignatureOk { get; set; }
    }
}
