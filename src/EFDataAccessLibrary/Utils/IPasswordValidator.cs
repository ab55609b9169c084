using EFDataAccessLibrary.Models;
using System;
using System.Collections.Generic;

namespace EFDataAccessLibrary.Utils;

public interface IPasswordValidator
{
    /// <summary>
    /// Returns messages when the new hash matches a kept old password.
    /// </summary>
    IEnumerable<string> CheckRecentPasswords(string username, Password newPasswordHashed);
    bool IsPasswordTooOld(DateTimeOffset currentAge);

    /// <summary>
    /// Checks password requirements not related to username, salt and recent passwords
    /// </summary>
    /// <param name="password"></param>
    /// <returns></returns>
    IEnumerable<string> Validate(string password);
}
