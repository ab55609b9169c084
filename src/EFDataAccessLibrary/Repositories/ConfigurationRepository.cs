/*
 * Edits the password policy stored in the single Configuration row with Id 1.
 * ConfigurationRepositoryFactory hands out a repository only while the context reports itself
 * operational. ChangeConfigValue validates the submitted values, logs one ApplicationCategory
 * audit entry through IAuditService for each changed setting, then copies that setting onto the
 * tracked row. These changes reach the database only when Save is called afterwards.
 */
using EFDataAccessLibrary.Contexts;
using EFDataAccessLibrary.Models;
using Pelmemex.Blackberry.Services;
using Microsoft.EntityFrameworkCore;

namespace EFDataAccessLibrary.Repositories;

public sealed class ConfigurationRepositoryFactory
{
    private readonly EFContext _eFContext;

    public ConfigurationRepositoryFactory(EFContext eFContext)
    {
        _eFContext = eFContext;
    }
    
    /// <summary>
    /// Returns null when the context is not operational, so callers must check the result before
    /// use.
    /// </summary>
    public ConfigurationRepository? Create()
    {
        if (!_eFContext.IsOperational)
        {
            return default;
        }

        return new ConfigurationRepository(_eFContext);
    }
}

public sealed class ConfigurationRepository
{
    private readonly EFContext _context;

    public ConfigurationRepository(EFContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Returns validation messages, or an empty list when the values were accepted. A missing Id 1
    /// row also yields an empty list and changes nothing.
    /// </summary>
    public List<string> ChangeConfigValue(Configuration? cf, IAuditService auditService)
    {
        List<string> errorCollection = new List<string>();
        var originalConfig = _context.Configurations.Where(c => c.Id == 1).OrderBy(c => c.Id).FirstOrDefault();
        if(originalConfig == null)
        {
            return new List<string>();
        }

        // MinCharacterTypes must hold at least four comma-separated integers. Fewer parts throw
        // IndexOutOfRangeException, and non-numeric parts throw FormatException.
        var values = cf.MinCharacterTypes.Split(',');
        var values1 = Convert.ToInt32(values[0]);
        var values2 = Convert.ToInt32(values[1]);
        var values3 = Convert.ToInt32(values[2]);
        var values4 = Convert.ToInt32(values[3]);
        // Each character-type minimum may be at most a quarter of the minimum length, rounded
        // down: length 12 gives 3 and length 10 gives 2. Unique characters may be at most the
        // length minus three, which is 9 for length 12.
        var maxMinCharVal = (int)Math.Floor(cf.MinPasswordLength / 4.0);
        if (cf.MinUniqueChars > cf.MinPasswordLength - 3)
            errorCollection.Add("The number of unique characters needs to be less than or equal to the minimum password length minus three");
        if (values1 > maxMinCharVal || values2 > maxMinCharVal || values3 > maxMinCharVal || values4 > maxMinCharVal)
            errorCollection.Add("The max value of any single character type is the minimum password length divided by four.");

        // Both checks run before anything is logged or changed, so a rejected request leaves the
        // row and the audit log untouched.
        if (errorCollection.Count > 0)
            return errorCollection;
        // Each setting is compared with its stored value. The audit entry is built before the row
        // is updated, so OldValue still reads the stored value.
        if (cf.MinPasswordLength != originalConfig.MinPasswordLength)
        {
            auditService.P11LogAuditData(new Pelmemex.Blackberry.Services.AuditEntry
            {
                EntryType = AuditEntryEventType.ApplicationCategory,
                Description = $"Password requirement changed, minimum password length changed from: {originalConfig.MinPasswordLength} to: {cf.MinPasswordLength}",
                OldValue = originalConfig.MinPasswordLength.ToString(),
                NewValue = cf.MinPasswordLength.ToString()
            });
            originalConfig.MinPasswordLength = cf.MinPasswordLength;
        }
        if(cf.MinUniqueChars != originalConfig.MinUniqueChars)
        {
            auditService.P11LogAuditData(new Pelmemex.Blackberry.Services.AuditEntry
            {
                EntryType = AuditEntryEventType.ApplicationCategory,
                Description = $"Password requirement changed, minimum unique characters changed from: {originalConfig.MinUniqueChars} to: {cf.MinUniqueChars}",
                OldValue = originalConfig.MinUniqueChars.ToString(),
                NewValue = cf.MinUniqueChars.ToString()
            });
            originalConfig.MinUniqueChars = cf.MinUniqueChars;
        }
        // This compares whole strings, so 1,1,1,1 and 1, 1, 1, 1 count as a change even though
        // both parse to the same numbers.
        if(cf.MinCharacterTypes != originalConfig.MinCharacterTypes)
        {
            auditService.P11LogAuditData(new Pelmemex.Blackberry.Services.AuditEntry
            {
                EntryType = AuditEntryEventType.ApplicationCategory,
                Description = "Password requirement changed, required character from each type changed from: " + originalConfig.MinCharacterTypes + " to: " + cf.MinCharacterTypes,
                OldValue = originalConfig.MinCharacterTypes,
                NewValue = cf.MinCharacterTypes
            });
            originalConfig.MinCharacterTypes = cf.MinCharacterTypes;
        }
        if (cf.NumberOfRecentPasswords != originalConfig.NumberOfRecentPasswords)
        {
            auditService.P11LogAuditData(new Pelmemex.Blackberry.Services.AuditEntry
            {
                EntryType = AuditEntryEventType.ApplicationCategory,
                Description = $"Password requirement changed, number of disallowed recent passwords changed from: {originalConfig.NumberOfRecentPasswords} to: {cf.NumberOfRecentPasswords}",
                OldValue = originalConfig.NumberOfRecentPasswords.ToString(),
                NewValue = cf.NumberOfRecentPasswords.ToString()
            });
            originalConfig.NumberOfRecentPasswords = cf.NumberOfRecentPasswords;
        }
        if(cf.PasswordAgeLimit != originalConfig.PasswordAgeLimit)
        {
            auditService.P11LogAuditData(new Pelmemex.Blackberry.Services.AuditEntry
            {
                EntryType = AuditEntryEventType.ApplicationCategory,
                Description = $"Password requirement changed, password age limit changed from: {originalConfig.PasswordAgeLimit} to: {cf.PasswordAgeLimit}",
                OldValue = originalConfig.PasswordAgeLimit.ToString(),
                NewValue = cf.PasswordAgeLimit.ToString()
            });
            originalConfig.PasswordAgeLimit = cf.PasswordAgeLimit;
        }
        if(cf.FailedAttempts != originalConfig.FailedAttempts)
        {
            auditService.P11LogAuditData(new Pelmemex.Blackberry.Services.AuditEntry
            {
                EntryType = AuditEntryEventType.ApplicationCategory,
                Description = $"Password requirement changed, failed attempts before lockout changed from: {originalConfig.FailedAttempts} to: {cf.FailedAttempts}",
                OldValue = originalConfig.FailedAttempts.ToString(),
                NewValue = cf.FailedAttempts.ToString()
            });
            originalConfig.FailedAttempts = cf.FailedAttempts;
        }
        if(cf.PasswordAgingEnabled != originalConfig.PasswordAgingEnabled)
        {
            auditService.P11LogAuditData(new Pelmemex.Blackberry.Services.AuditEntry
            {
                EntryType = AuditEntryEventType.ApplicationCategory,
                Description = $"Password Requirement changed, Password aging has been changed from: {originalConfig.PasswordAgingEnabled} to: {cf.PasswordAgingEnabled}",
                OldValue = originalConfig.PasswordAgingEnabled.ToString(),
                NewValue = cf.PasswordAgingEnabled.ToString()
            });
            originalConfig.PasswordAgingEnabled = cf.PasswordAgingEnabled;
        }
        return new List<string>();
    }

    /// <summary>
    /// Throws when no row with Id 1 exists, so it never returns null.
    /// </summary>
    public Configuration? GetConfiguration()
    {
        Configuration? configuration = _context.Configurations.Where(c => c.Id == 1).OrderBy(c => c.Id).FirstOrDefault();

        if (configuration == null)
        {
            throw new Exception("No Configuration found");
        }

        return configuration;
    }

    /// <summary>
    /// Commits the changes ChangeConfigValue made to the tracked configuration row.
    /// </summary>
    public void Save()
    {
        _context.SaveChanges();
    }
}
