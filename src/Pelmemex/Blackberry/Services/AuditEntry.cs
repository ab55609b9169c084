using System;
using System.ComponentModel.DataAnnotations;

namespace Pelmemex.Blackberry.Services
{
/// <summary>
/// Class containing all of the possible information about an event (saved, loaded, ect).
/// </summary>
public class AuditEntry
{
    /// <summary>
    /// Used fr deserialization
    /// </summary>
    public AuditEntry()
    { }

    /// <summary>
    /// Used for the non-Save events.
    /// </summary>
    /// <param name="eventType">The type of event that occured</param>
    /// <param name="description"></param>
    /// <param name="userEmail"></param>
    /// <param name="userFullName"></param>
    public AuditEntry(AuditEntryEventType eventType, string description, string userEmail = "", string userFullName = "")
    {
        // Local time, not UTC, so entries follow the clock of the machine that wrote them. Study
        // fields stay empty because this constructor serves events not tied to a study.
        TimeStamp = DateTime.Now;
        StudyID = "";
        StudyName = "";
        ImportedRunIds = "";
        // Null arguments become empty strings so every [Required] string still holds a value.
        UserEmail = userEmail ?? "";
        FullName = userFullName ?? "";
        EntryType = eventType;
        ChangedProperty = "";
        OldValue = "";
        NewValue = "";
        // Description is not null-guarded, so a null argument stays null.
        Description = description;
    }

    /// <summary>
    /// Every string is initialised to empty, so [Required] validation passes on an entry built with
    /// the parameterless constructor.
    /// </summary>
    [Required]
    public DateTime TimeStamp { get; set; } = DateTime.Now;

    [Required]
    public string StudyID { get; set; } = string.Empty;

    [Required]
    public string StudyName { get; set; } = string.Empty;

    [Required]
    public string ImportedRunIds { get; set; } = string.Empty;

    [Required]
    public string UserEmail { get; set; } = string.Empty;

    [Required]
    public string FullName { get; set; } = string.Empty;

    /// <summary>
    /// Error is the default, so an entry deserialized without a type reads as an error rather than
    /// Undefined.
    /// </summary>
    [Required]
    public AuditEntryEventType EntryType { get; set; } = AuditEntryEventType.Error;

    [Required]
    public string ChangedProperty { get; set; } = string.Empty;

    [Required]
    public string OldValue { get; set; } = string.Empty;

    [Required]
    public string NewValue { get; set; } = string.Empty;

    [Required]
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Version the database was saved at for 'Save' events. So we know which db to revert to when restoring.
    /// Equal to null for non-save events.
    /// </summary>
    public int? SaveVersion { get; set; } = null;
}
}

/// <summary>
/// The numbers are explicit and may be persisted with entries, so existing values should not be
/// renumbered or reused.
/// </summary>
public enum AuditEntryEventType
{
    Undefined = 0,
    Information = 1,
    Error = 2,

    // Database management events
    Create = 3,
    Modify = 4,
    Delete = 5,

    // Well management events
    Exclude = 6,
    Include = 7,

    // Analysis events
    Failed = 8,
    Valid = 9,

    // Setting events
    Approve = 10,
    Cert = 11,

    // File events
    Export = 12,
    Import = 13,

    Save = 14,
    Load = 15,
    Close = 16,
    Login = 17,
    Logout = 18,
    LoginFailed = 19,
    Security = 20,
    UserEdited = 21,
    PanelEdited = 22,
    System = 23,
    Normalization = 24,
    NormalizationFailed = 25,
    Archive = 26,
    ApplicationCategory = 27,
}
