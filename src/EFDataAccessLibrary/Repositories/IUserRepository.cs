/*
 * Declares the user data operations used by callers: finding users by id or username, recording
 * password history, setting the reset flag and password change time, querying roles through a
 * caller-supplied UserManager, and saving.
 */
using EFDataAccessLibrary.Models;
using Microsoft.AspNetCore.Identity;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace EFDataAccessLibrary.Repositories
{
    public interface IUserRepository
    {
        P11User GetUserById(string userId);
        bool AddToPasswordHistory(Password pass);
        void SetResetRequired(P11User user, bool resetRequired);
        void SetLatestPasswordChange(P11User user, DateTime now);
        public void Save();
        List<string> GetRoles();
        public UserWithRole GetUserWithRole(string email, UserManager<P11User> userManager);
        P11User GetUserByUsername(string emailAddress);
        bool UpdateUser(P11User user);
        Task<string> GetUserRole(P11User user, UserManager<P11User> userManager);
    }
}
