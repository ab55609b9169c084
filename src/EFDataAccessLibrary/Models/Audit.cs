/*
 * Entity Framework entity for one audit-trail row. It records when a change happened and in which
 * time zone, the study and user it concerns, and which property changed from what old value to
 * what new one. It also stores checksum and signature strings, with a reference to a previous
 * entry's id and checksum.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EFDataAccessLibrary.Models
{
    /// <summary>
    /// EF Core creates a database index on the Checksum column, so rows can be looked up by that
    /// value.
    /// </summary>
    [Index(nameof(Checksum))]
    public class Audit
    {
        [Key]
        public int AuditId { get; set; }

        [Required]
        public DateTime TimeStamp { get; set; }

        public TimeSpan TimeDiffOffset { get; set; }

        public bool IsDaylightSavingsTime { get; set; }

        /// <summary>
        /// TimeZoneKey is the foreign key column behind the TimeZone navigation; being a
        /// non-nullable int, every audit row must point at a time zone row.
        /// </summary>
        [ForeignKey(nameof(TimeZone))]
        public int TimeZoneKey { get; set; }
        public TimeZoneIANA TimeZone { get; set; }

        public string? StudyName { get; set; }
        public string? StudyId { get; set; }
        public string? ImportedRunIds { get; set; }

        public string? Username { get; set; }
        public string? FullName { get; set; }

        [Required]
        public AuditEntryEventType EntryType { get; set; }

        /// <summary>
        /// MaxLength(100) here and on OldValue and NewValue limits the column size and fails model
        /// validation for longer strings.
        /// </summary>
        [Required]
        [MaxLength(100)]
        public string ChangedProperty { get; set; }

        [Required]
        [MaxLength(100)]
        public string OldValue { get; set; }

        [Required]
        [MaxLength(100)]
        public string NewValue { get; set; }

        [Required]
        [MaxLength(500)]
        public string Description { get; set; }

        [Required]
        public string PreviousEntryChecksum { get; set; }

        [Required]
        public string Checksum { get; set; }

        [Required]
        public int ChecksumVersion { get; set; }

        [Required]
        public string SignatureBase58 { get; set; }

        [Required]
        public int PreviousEntryid { get; set; }

        [Required]
        public string SignatureDBProtectionBase58 { get; set; }

        public int? SaveVersion { get; set; }
    }
}
