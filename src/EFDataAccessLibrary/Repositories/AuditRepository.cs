/*
 * Reads and writes audit log rows and IANA time zone rows through a shared EFContext. Methods that
 * add rows only stage them in the context, and nothing reaches the database until Save is called.
 * GetOrAddIANAIndex is the exception: it saves on its own, so it also commits anything else
 * pending. GetAuditEntriesDb builds one filtered query from a Filters object, escaping its search
 * text for ILIKE and converting its dates to UTC first, then pages the result and counts the
 * unpaged matches.
 */
using EFDataAccessLibrary.Contexts;
using EFDataAccessLibrary.Models;
using Microsoft.EntityFrameworkCore;
using Pelmemex.Blackberry.Services;
using System.Runtime.CompilerServices;
using System.ComponentModel.Design;
using P11UtilsLibrary;

namespace EFDataAccessLibrary.Repositories;

public class AuditRepository
{
    private readonly EFContext _context;

    public AuditRepository(EFContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Stages the entry only; call Save to write it. Always returns true.
    /// </summary>
    public bool AddAuditEntryDb(Audit entry)
    {
        _context.Audits.Add(entry);
        return true;
    }

    public Audit GetAuditById(int id)
    {
        return _context.Audits
            .Where(a => a.AuditId == id)
            .FirstOrDefault();
    }

    public Audit GetAuditByChecksum(string checksum)
    {
        return _context.Audits
            .Where(a => a.Checksum == checksum)
            .FirstOrDefault();
    }

    /// <summary>
    /// The GUID goes through IdConverter.ToShortId because StudyId is compared in that form.
    /// Results come back newest first.
    /// </summary>
    public List<Audit> GetAuditByStudyGUID(string studyGUID)
    {
        var studyID = IdConverter.ToShortId(studyGUID);
        return _context.Audits
            .Where(a => a.StudyId == studyID)
            .OrderByDescending(a => a.TimeStamp)
            .ToList();
    }

    /// <summary>
    /// A null filter means no filtering and no paging. The filter's search strings are escaped (and its dates made UTC) in
    /// place, so the caller's object is changed.
    /// </summary>
    public AuditEntries GetAuditEntriesDb(Filters filter)
    {
        if (filter == null)
        {
            filter = new Filters();
        }

        // Escaping must happen before the query is built. The ILike calls below use backslash as
        // the escape character, and without it they would read %, _ and similar characters in user
        // text as wildcards.
        EscapeFilterSearchStrings(ref filter);
        // Npgsql writes only UTC DateTimes to timestamptz columns: a date without a zone counts as UTC.
        filter.StartDate = ToUtc(filter.StartDate);
        filter.EndDate = ToUtc(filter.EndDate);

        // Null or unparseable type names are skipped. If none parse, the list stays empty and no
        // type filter is applied, so every type is returned.
        List<AuditEntryEventType> types = new();
        if(filter?.AuditEventTypes != null){
            foreach(var type in filter.AuditEventTypes){
                AuditEntryEventType conversionType;
                if (type != null && Enum.TryParse(type, out conversionType))
                {
                    types.Add(conversionType);
                }
            }
        }

        // The end bound adds one day and is inclusive, so an EndDate at midnight keeps entries
        // through midnight of the next day. Username, FullName and Description match the search
        // text anywhere, while ChangedProperty, NewValue and OldValue match only at the start.
        // StudyId is a prefix match.
        var enumerableAudit = _context.Audits
            .Select(a => a)
            .WhereIf(
                filter.StartDate != null || filter.EndDate != null,
                a => a.TimeStamp >= (filter.StartDate != null ? filter.StartDate : DateTime.MinValue)
                    && a.TimeStamp <= (filter.EndDate != null ? filter.EndDate.Value.AddDays(1) : DateTime.MaxValue))
            .WhereIf(
                filter != null && filter.Searchstring != null,
                a => EF.Functions.ILike(a.Username, "%" + filter.Searchstring + "%", @"\")
                    || EF.Functions.ILike(a.FullName, "%" + filter.Searchstring + "%", @"\")
                    || EF.Functions.ILike(a.Description, "%" + filter.Searchstring + "%", @"\")
                    || EF.Functions.ILike(a.ChangedProperty, filter.Searchstring + "%", @"\")
                    || EF.Functions.ILike(a.NewValue, filter.Searchstring + "%", @"\")
                    || EF.Functions.ILike(a.OldValue, filter.Searchstring + "%", @"\"))
            .WhereIf(
                types.Any(),
                a => types.Contains(a.EntryType))
            .WhereIf(
                filter.Username != null,
                a => EF.Functions.ILike(a.Username, "%" + filter.Username + "%", @"\")
                    || EF.Functions.ILike(a.FullName, "%" + filter.Username + "%", @"\"))
            .WhereIf(
                filter.StudyId != null,
                a => (EF.Functions.ILike(a.StudyId, filter.StudyId + "%", @"\")))
            .WhereIf(
                filter.ImportedRunDataId != null,
                a =>  (EF.Functions.ILike(a.ImportedRunIds, "%" + filter.ImportedRunDataId + "%", @"\")));

        // Sorting by AuditId descending gives paging a fixed order, with the highest ids first.
        IQueryable<Audit> list = enumerableAudit.OrderByDescending(a=> a.AuditId);

        // PageNumber counts from zero: PageSize 20 with PageNumber 2 skips 40 rows and takes rows
        // 41 to 60. A PageSize of zero or less returns every match.
        if (filter.PageSize > 0)
        {
            list = list.Skip(filter.PageNumber * filter.PageSize).Take(filter.PageSize);
        }

        // NumberOfEntries runs a separate count over the filtered query without paging.
        return new AuditEntries
        {
            Audits = list.ToList(),
            NumberOfEntries = enumerableAudit.Count()
        };
    }

    /// <summary>
    /// Returns the row with the highest AuditId, or null when the table is empty.
    /// </summary>
    public Audit? GetPreviousAuditEntry()
    {
        var entry = _context.Audits
            .OrderByDescending(aud => aud.AuditId)
            .FirstOrDefault();
        return entry;
    }

    public int? GetSaveVersionForStudy(Guid studyGuid)
    {
        var studyID = IdConverter.ToShortId(studyGuid.ToString());
        // Picks the Save entry that has a SaveVersion and the latest TimeStamp plus
        // TimeDiffOffset.
        var audit = _context.Audits.Where(aud => aud.StudyId.Equals(studyID) && aud.EntryType == AuditEntryEventType.Save && aud.SaveVersion != null)
            .OrderByDescending(r => r.TimeStamp + r.TimeDiffOffset)
            .FirstOrDefault();

        if(audit == null)
        {
            return null;
        }

        return audit.SaveVersion;
    }

        /// <summary>
        /// Returns the existing row for the identifier. Otherwise it inserts one, saves at once,
        /// and reads the row back so the caller gets its stored TimeZoneKey.
        /// </summary>
        public TimeZoneIANA? GetOrAddIANAIndex(string IANATimeZoneIdentifier)
    {
        var tz = _context.TimeZonesIANA.Where(t => t.TimeZoneIdIANA == IANATimeZoneIdentifier).FirstOrDefault();
        if (tz != null)
        {
            return tz;
        }
        if (tz == null)
        {
            _context.TimeZonesIANA.Add(new TimeZoneIANA { TimeZoneIdIANA = IANATimeZoneIdentifier });
            Save();
            var timeZoneIANA = _context.TimeZonesIANA.Where(t => t.TimeZoneIdIANA == IANATimeZoneIdentifier).FirstOrDefault();
            if (timeZoneIANA != null)
            {
                return timeZoneIANA;
            }

        }
        //Should never enter this statement
        throw new Exception("Database connection failed for timezone");
    }

    public TimeZoneIANA? GetIANAIdentifier(int index)
    {
        return _context.TimeZonesIANA.Where(t => t.TimeZoneKey == index)
                .FirstOrDefault();
    }

    public bool IsAuditTableEmpty()
    {
        return !_context.Audits.Any();
    }

    public int GetNumberOfAuditEntries()
    {
        return _context.Audits.Count();
    }

    public void Save()
    {
        _context.SaveChanges();
    }

    private static string EscapeLikeSpecialCharacters(string searchPattern)
    {
        // Backslash comes first so the backslashes added for later characters are not escaped
        // again; for example, 50%_a becomes 50\%\_a.
        string characters = @"\%[]^_";
        foreach(var c in characters)
        {
            searchPattern = searchPattern.Replace(c.ToString(), $"\\{c}");
        }
        return searchPattern;
    }

    /// <summary>
    /// Local values are converted to UTC, while Unspecified values keep their clock time and are
    /// only relabelled as UTC.
    /// </summary>
    private static DateTime? ToUtc(DateTime? date)
    {
        if (date == null || date.Value.Kind == DateTimeKind.Utc)
            return date;
        return date.Value.Kind == DateTimeKind.Local ? date.Value.ToUniversalTime() : DateTime.SpecifyKind(date.Value, DateTimeKind.Utc);
    }

    private static void EscapeFilterSearchStrings(ref Filters filter)
    {
        if(filter.Searchstring != null){
            filter.Searchstring = EscapeLikeSpecialCharacters(filter.Searchstring);
        }
        if (filter.Username != null)
        {
            filter.Username = EscapeLikeSpecialCharacters(filter.Username);
        }
        if(filter.StudyId != null)
        {
            filter.StudyId = EscapeLikeSpecialCharacters(filter.StudyId);
        }
        if(filter.ImportedRunDataId != null)
        {
            filter.ImportedRunDataId = EscapeLikeSpecialCharacters(filter.ImportedRunDataId);
        }
    }
}
