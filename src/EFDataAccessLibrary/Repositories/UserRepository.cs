/*
 * Wraps one EF context to read and change Identity users, their roles, stored password history and
 * the policy configuration. Setters and the add or remove calls only change tracked entities, so
 * nothing reaches the database until Save calls SaveChanges, while UpdateUser saves at once. Role
 * lookups either join the Identity tables directly or go through a passed UserManager. A form
 * model copies a user's profile fields and role name, with required-field validation.
 */
using EFDataAccessLibrary.Contexts;
using EFDataAccessLibrary.Models;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;

namespace EFDataAccessLibrary.Repositories
{
    public sealed class UserRepository : IUserRepository
    {
        private readonly EFContext _context;
        public UserRepository(EFContext context)
        {
            _context = context;
        }

        public P11User? GetUserById(string userId)
        {
            // Find checks entities already tracked by the context before querying, and returns
            // null when no user has that id.
            return _context.Users.Find(userId);
        }

        public P11User? GetUserByUsername(string emailAddress)
        {
            // Matches on Email rather than UserName and gives the first match or null.
            return _context.Users.FirstOrDefault(u => u.Email == emailAddress);
        }

        public void SetResetRequired(P11User user, bool resetRequired)
        {
            user.ResetRequired = resetRequired;
        }

        public void SetLatestPasswordChange(P11User user, DateTime now)
        {
            user.LastPasswordChange = now;
        }

        public List<(P11User user, IdentityRole role)> GetUsers()
        {
            // Left joins each user to role mappings and roles, ordered by email, so a user with
            // two roles yields two rows and a user with none yields one row with a null role.
            var query = from user in _context.Users.OrderBy(user => user.Email)
                        from userRoleMapEntry in _context.UserRoles.Where(userRoleMapEntry => user.Id == userRoleMapEntry.UserId).DefaultIfEmpty()
                        from role in _context.Roles.Where(role => role.Id == userRoleMapEntry.RoleId).DefaultIfEmpty()
                        select new
                        {
                            User = user,
                            RoleMapEntry = userRoleMapEntry,
                            Role = role
                        };

            var finalList = query.ToList();
            // ToList runs the join in the database, and the tuple projection then runs in memory
            // and drops the mapping entry.
            return finalList.Select(x => (x.User, x.Role)).ToList();
        }

        public bool UpdateUser(P11User user)
        {
            _context.Users.Update(user);
            Save();
            return true;
        }

        public List<string> GetRoles()
        {
            var roles = _context.Roles;
            List<string> rolesReturnList = new List<string>();
            foreach(var role in roles)
            {
                rolesReturnList.Add(role.Name!);
            }

            return rolesReturnList;
        }

        public Configuration? GetConfig()
        {
            // Takes the row with the highest Id, or null when the table is empty.
            return _context.Configurations.OrderByDescending(c => c.Id).FirstOrDefault();
        }

        public bool AddToPasswordHistory(Password pass)
        {
            _context.Passwords.Add(pass);
            // Always returns true because the row is only staged until Save.
            return true;
        }

        public IEnumerable<Password> GetOldPasswords(P11User user)
        {
            // Returns the user's entries newest LastUsed first, already loaded into a list.
            return _context.Passwords.Where(x => x.UserId == user.Id)
                                     .OrderByDescending(p => p.LastUsed)
                                     .ToList();
        }

        public bool RemovePasswords(IEnumerable<Password> passwords)
        {
            _context.Passwords.RemoveRange(passwords);
            return true;
        }

        public void Save()
        {
            _context.SaveChanges();
        }

        public int GetNumSuperadmins()
        {
            // Counts enabled rows from the GetUsers join whose role name is Superadmin, since
            // IdentityRole.ToString returns the name; users without a role give null and never
            // match.
            return GetUsers().Where(x => !x.user.Disabled && x.role?.ToString() == "Superadmin").Count();
        }

        public async Task<string> GetUserRole(P11User user, UserManager<P11User> userManager)
        {
            var roles = await userManager.GetRolesAsync(user);
            // Zero roles or more than one both give an empty string, and exactly one gives that
            // role's name.
            if(roles.Count != 1)
            {
                return ""; //error
            }
            return roles.First().ToString();
        }

        public UserWithRole GetUserWithRole(string email, UserManager<P11User> userManager)
        {
            var user = GetUserByUsername(email);
            if(user != null)
            {
                // Blocks on the async role lookup through Result.
                return new UserWithRole(user, GetUserRole(user, userManager).Result);
            }
            else
            {
                // Returns null when no user has that email, even though the return type is
                // non-nullable.
                return null!;
            }
        }
    }

    public class UserWithRole
    {
        /// <summary>
        /// Leaves every string empty and Disabled false.
        /// </summary>
        public UserWithRole() { }

        public UserWithRole(P11User user, string role)
        {
            FirstName = user.FirstName;
            LastName = user.LastName;
            Email = user.Email;
            Company = user.Company;
            City = user.City;
            PhoneNumber = user.PhoneNumber;
            Disabled = user.Disabled;
            // Empty unless the lockout ends after the current UTC time: a lockout that ended an
            // hour ago gives an empty string, and one ending tomorrow gives an ISO 8601 string in
            // the local time zone.
            LockoutEnd = (user.LockoutEnd == null || !(user.LockoutEnd.Value > DateTimeOffset.UtcNow)) ? "" : P11UtilsLibrary.Time.Iso8601.ToIso8601LocalTz(user.LockoutEnd.Value);
            Role = role;
        }

        [Required(ErrorMessage = "First name is required")]
        public string FirstName { get; set; } = string.Empty;

        [Required(ErrorMessage = "Last name is required")]
        public string LastName { get; set; } = string.Empty;

        [Required(ErrorMessage = "Email is required")]
        public string Email { get; set; } = string.Empty;

        [Required(ErrorMessage = "Company is required")]
        public string Company { get; set; } = string.Empty;

        [Required(ErrorMessage = "City is required")]
        public string City { get; set; } = string.Empty;

        [Required(ErrorMessage = "Phone number is required")]
        public string PhoneNumber { get; set; } = string.Empty;

        public bool Disabled { get; set; }

        public string LockoutEnd { get; set; } = string.Empty;

        [Required(ErrorMessage = "Role is required")]
        public string Role { get; set; } = string.Empty;
    }
}
