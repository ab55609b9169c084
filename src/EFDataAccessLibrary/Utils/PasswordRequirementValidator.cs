/*
 * Checks new passwords against rules held in a configuration record fetched through a user
 * repository. The factory resolves the repository and its configuration once, and Create hands
 * both to each validator, or returns null when either is missing. The validator reports problems
 * as lists of messages and returns null when there are none. It also trims each user's stored
 * password history while checking for reuse.
 */
using EFDataAccessLibrary.Models;
using EFDataAccessLibrary.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace EFDataAccessLibrary.Utils;

/// <summary>
/// Used to validate the password requirements
/// </summary>
public sealed class PasswordRequirementValidatorFactory
{
    private readonly UserRepository? _userRepository;
    private readonly Configuration? _config;

    public PasswordRequirementValidatorFactory(UserRepositoryFactory userRepositoryFactory)
    {
        _userRepository = userRepositoryFactory.Create();
        _config = _userRepository?.GetConfig();
    }

    /// <summary>
    /// Callers must handle null here, since no validator is built without both a repository and a
    /// configuration.
    /// </summary>
    public PasswordRequirementValidator? Create()
    {
        if (_userRepository is null || _config is null)
            return null;

        return new PasswordRequirementValidator(_userRepository, _config);
    }
}

public sealed class PasswordRequirementValidator : IPasswordValidator
{
    private readonly UserRepository _repo;
    private readonly Configuration _config;

    public PasswordRequirementValidator(UserRepository userRepository, Configuration config)
    {
        _repo = userRepository;
        _config = config;
    }

    public IEnumerable<string>? CheckRecentPasswords(string username, Password newPasswordHashed)
    {
        // Count is how many earlier passwords are kept besides the current one, so the history
        // keeps Count + 1 entries.
        int Count = _config.NumberOfRecentPasswords;
        P11User targetUser = _repo.GetUserByUsername(username);

        if (targetUser is null)
            return new List<string> { "Password change failed while checking recent passwords" };

        //Retrieving old passwords and ordering from oldest to newest
        var oldPasswords = _repo.GetOldPasswords(targetUser).OrderBy(p => p.LastUsed).ToList();

        //Removing old passwords if there's too many
        if (oldPasswords.Count() > Count + 1)
        {
            // Oldest entries go first; e.g. with Count 3 and six stored passwords, amount is 2 and
            // four remain. The list is reloaded after saving so the reuse check sees only the kept
            // entries.
            int amount = oldPasswords.Count() - (Count + 1);
            _repo.RemovePasswords(oldPasswords.Take(amount));
            _repo.Save();
            oldPasswords = _repo.GetOldPasswords(targetUser).OrderBy(p => p.LastUsed).ToList();
        }

        // A match against any kept entry, the current password included, rejects the change; the
        // message mentions recent passwords only when Count is above zero.
        if (oldPasswords.Where(p => p.PasswordHash == newPasswordHashed.PasswordHash).Any())
        {
            string message = "New password cannot be your current password";
            if (Count > 0)
                message += $", or any of your recent {Count} password(s)";
            return new List<string> { message };
        }

        return null;
    }

    /// <summary>
    /// Checks whether the password has expired or not. How old the passwords are allowed to be
    /// before expiring gets determined by the configuration.
    /// </summary>
    /// <param name="currentAge">The creation age from a specific password</param>
    /// <returns></returns>
    public bool IsPasswordTooOld(DateTimeOffset currentAge)
    {
        // Days truncates, so with a limit of 90 a password aged 90 days and 23 hours still passes,
        // and it counts as too old from 91 days.
        if (_config.PasswordAgingEnabled)
            return (DateTime.UtcNow - currentAge.UtcDateTime).Days > _config.PasswordAgeLimit;
        return false;
    }

    /// <summary>
    /// Checks password requirements not related to username, salt and recent passwords
    /// </summary>
    /// <param name="password"></param>
    /// <returns></returns>
    public IEnumerable<string>? Validate(string password)
    {
        List<string> errors = new();

        // MinCharacterTypes must hold four comma-separated integers in the order upper, lower,
        // digit, special, e.g. "1,1,2,0"; fewer parts or non-numeric parts throw.
        string[] splitString = _config.MinCharacterTypes.Split(new char[] { ','});
        int minUpper = Convert.ToInt32(splitString[0]);
        int minLower = Convert.ToInt32(splitString[1]);
        int minNumber = Convert.ToInt32(splitString[2]);
        int minSpecial = Convert.ToInt32(splitString[3]);

        // The upper bound is fixed rather than configured, so a 50-character password is already
        // rejected while 49 passes.
        int maxPasswordLength = 50;
        if (password.Length >= maxPasswordLength)
            errors.Add($"Password must be less than {maxPasswordLength} characters long");

        if (password.Length < _config.MinPasswordLength)
            errors.Add($"Password does not meet the length requirements, Min: {_config.MinPasswordLength}");

        // These counts use ASCII ranges, so accented letters and non-ASCII digits count toward
        // none of the minimums.
        int countUpper = Regex.Matches(password, @"[A-Z]").Count;
        if (countUpper < minUpper)
            errors.Add($"Password does not have the minumum number of upper-case characters, min: {minUpper}");

        int countLower = Regex.Matches(password, @"[a-z]").Count;
        if (countLower < minLower)
            errors.Add($"Password does not have the minumum number of lower-case characters, min: {minLower}");

        int countNumbers = Regex.Matches(password, @"[0-9]").Count;
        if (countNumbers < minNumber)
            errors.Add($"Password does not have the minimum amount of numbers, min: {minNumber}");

        // Special characters are any Unicode punctuation, the space, or the listed symbols = ^ $ |
        // + < > ` ´ ~.
        int countSpecial = Regex.Matches(password, @"[\p{P} \=\^\$\|\+\<\>\`´\~]").Count;
        if (countSpecial < minSpecial)
            errors.Add($"Password does not have the right number of special characters, min: {minSpecial}");

        // Every failed rule is reported together instead of stopping at the first.
        if(errors.Count > 0)
            return errors;

        return null;
    }

    public void Dispose()
    {
    }
}
