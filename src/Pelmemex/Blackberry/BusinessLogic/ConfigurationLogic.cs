/*
 * Carries password-policy settings between callers and the stored Configuration. SetConfig copies
 * a ConfigurationDto into a new Configuration, packing the four character-class minimums into one
 * comma-separated string. It saves only when ChangeConfigValue reports no failures. GetConfig
 * reads the stored record and unpacks that string in the same order.
 */
using System.ComponentModel.DataAnnotations;
using EFDataAccessLibrary.Models;
using EFDataAccessLibrary.Repositories;
using Pelmemex.Blackberry.Services;

namespace Pelmemex.Blackberry.BusinessLogic;

/// <summary>
/// The Range attributes take effect only when a caller validates the object, for example through
/// model validation. RecentPasswords and PasswordAgeLimit have no initializer, so a new instance
/// holds 0, which is outside PasswordAgeLimit's range of 30 to 730.
/// </summary>
public sealed class ConfigurationDto
{
    [Range(0,30)]
    public int RecentPasswords    { get; set; }
    [Range(30,730)]
    public int PasswordAgeLimit   { get; set; }
    [Range(8,20)]
    public int MinPasswordLength  { get; set; } = 10;
    [Range(5,20)]
    public int MinUniqueChars     { get; set; } = 7;
    [Range(0,5)]
    public int MinUpperCase       { get; set; } = 1;
    [Range(0,5)]
    public int MinLowerCase       { get; set; } = 1;
    [Range(0,5)]
    public int MinNumbers         { get; set; } = 1;
    [Range(0,5)]
    public int MinNonAlpha        { get; set; } = 1;
    
    public bool PasswordAgingEnabled { get; set; } = true;
    [Range(3,99)]
    public int FailedAttempts     { get; set; } = 5;
}

public static class ConfigurationLogicUtils
{
    public static string SetConfig(ConfigurationDto inConf, 
                                   ConfigurationRepository repo,
                                   AuditService auditService)
    {
        Configuration updatedConfig = new Configuration();

        updatedConfig.MinPasswordLength                  = inConf.MinPasswordLength;
        updatedConfig.MinUniqueChars                     = inConf.MinUniqueChars;
        // The order is upper, lower, numbers, non-alpha. For example, 1, 2, 1, 0 becomes
        // "1,2,1,0", and GetConfig depends on this same order.
        updatedConfig.MinCharacterTypes                  = $"{inConf.MinUpperCase},{inConf.MinLowerCase},{inConf.MinNumbers},{inConf.MinNonAlpha}";
        updatedConfig.NumberOfRecentPasswords            = inConf.RecentPasswords;
        updatedConfig.PasswordAgeLimit                   = inConf.PasswordAgeLimit;
        updatedConfig.PasswordAgingEnabled               = inConf.PasswordAgingEnabled;
        updatedConfig.FailedAttempts                 = inConf.FailedAttempts;
        // An empty collection from ChangeConfigValue means every value was accepted, and only then
        // is the repository saved. On failure nothing is saved and a message is returned; an empty
        // string means success.
        if (repo.ChangeConfigValue(updatedConfig, auditService).Count == 0)
        {
            repo.Save();
        }
        else
        {
            return "Validation of requirement rules failed";
        }

        return "";
    }
    
    public static ConfigurationDto GetConfig(ConfigurationRepository  repo)
    {
        Configuration config = repo.GetConfiguration();

        // Convert.ToInt32 throws FormatException on a non-numeric part. A string with fewer than
        // four parts throws IndexOutOfRangeException.
        string[] characterTypes = config.MinCharacterTypes.Split(',');

        int minUpperCase = Convert.ToInt32(characterTypes[0]);
        int minLowerCase = Convert.ToInt32(characterTypes[1]);
        int minNumbers   = Convert.ToInt32(characterTypes[2]);
        int minNonAlpha  = Convert.ToInt32(characterTypes[3]);
        
        return new ConfigurationDto()
        {
                MinPasswordLength        = config.MinPasswordLength,
                MinUniqueChars           = config.MinUniqueChars,
                MinUpperCase             = minUpperCase,
                MinLowerCase             = minLowerCase,
                MinNumbers               = minNumbers,
                MinNonAlpha              = minNonAlpha,
                RecentPasswords          = config.NumberOfRecentPasswords,
                PasswordAgeLimit         = config.PasswordAgeLimit,
                PasswordAgingEnabled     = config.PasswordAgingEnabled,
                FailedAttempts          = config.FailedAttempts
        };
    }
}
