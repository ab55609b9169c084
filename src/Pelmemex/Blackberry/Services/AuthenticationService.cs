/*
 * Reads the current user's authentication state, role and superadmin setup status once, in the
 * constructor, from a user repository and the user session; the properties do not refresh
 * afterwards. The static rules decide whether one user may edit, reset the password of, change the
 * role of, or disable another. They compare the Role strings "Superadmin" and "Admin" and, for
 * role and status changes, block acting on oneself by email.
 */
using AuthenticationLibrary.Session;
using EFDataAccessLibrary.Models;
using Microsoft.AspNetCore.Identity;
using EFDataAccessLibrary.Repositories;
using DataModelAndInterfaces;

namespace Pelmemex.Blackberry.Services;

public sealed class AuthenticationService
{
    public bool IsSuperadminConfigMode { get; private set; }
    public bool IsSuperadminSetupDone { get; private set; }
    public bool IsAuthenticated => AuthenticatedUser != null;

    public P11User? AuthenticatedUser { get; private set; }
    public string AuthenticatedUserRole { get; private set; } = string.Empty;

    public AuthenticationService(
        UserRepositoryFactory userRepoFactory, 
        UserManager<P11User> userMgr, 
        IUserSession userSession)
    {
        var userRepo = userRepoFactory.Create();
        if (userRepo is not null)
        {
            // The two flags are exact opposites: fewer than two superadmins means config mode, two
            // or more means setup is done.
            IsSuperadminConfigMode = userRepo.GetNumSuperadmins() < 2;
            IsSuperadminSetupDone = userRepo.GetNumSuperadmins() >= 2;

            if (userSession.Status == Status.Authenticated)
            {
                // The as-cast yields null if the session user is not a P11User, leaving
                // IsAuthenticated false.
                AuthenticatedUser = userSession.CurrentUser as P11User;
            }

            if (AuthenticatedUser != null)
            {
                // .Result blocks the constructor until the asynchronous role lookup finishes.
                AuthenticatedUserRole = userRepo.GetUserRole(AuthenticatedUser, userMgr).Result;
            }

        }
        else
        {
            // Without a user repository the session is cleared and marked not authenticated.
            userSession.CurrentUser = null;
            userSession.Status = Status.NotAuthenticated;
        }
    }

    /// <summary>
    /// A superadmin may edit anyone and an admin anyone except a superadmin; unlike role changes,
    /// editing oneself is not excluded.
    /// </summary>
    public static bool CanEditUserInfo(UserWithRole currentUser, UserWithRole otherUser)
        => IsSuperadmin(currentUser)
        || IsAdmin(currentUser) && !IsSuperadmin(otherUser);

    public static bool CanResetPassword(UserWithRole currentUser, UserWithRole otherUser)
        => CanEditUserInfo(currentUser, otherUser);

    /// <summary>
    /// Example: an admin setting anyone to "Superadmin" gets false; a superadmin demoting another
    /// active superadmin with no redundant superadmin also gets false.
    /// </summary>
    public static bool CanSetRole(UserWithRole currentUser, UserWithRole otherUser, string role, bool redundantSuperadminExists)
        => CanSetRoleOrDisable(currentUser, otherUser, role, redundantSuperadminExists);

    /// <summary>
    /// The target's current role is passed as the role, so an admin can never disable a superadmin.
    /// </summary>
    public static bool CanDisable(UserWithRole currentUser, UserWithRole otherUser, bool redundantSuperadminExists)
        => CanSetRoleOrDisable(currentUser, otherUser, otherUser.Role, redundantSuperadminExists);

    /// <summary>
    /// Nobody may change their own role or status. A superadmin may change another superadmin only
    /// if a spare superadmin exists or the target is already disabled. An admin may act unless the
    /// role involved or the target's current role is Superadmin.
    /// </summary>
    private static bool CanSetRoleOrDisable(
        UserWithRole currentUser,
        UserWithRole otherUser,
        string role,
        bool redundantSuperadminExists)
        => currentUser.Email != otherUser.Email && (
            IsSuperadmin(currentUser) && (!IsSuperadmin(otherUser) || redundantSuperadminExists || otherUser.Disabled)
            || IsAdmin(currentUser) && role != "Superadmin" && !IsSuperadmin(otherUser)
        );

    /// <summary>
    /// Exact, case-sensitive string comparison; any other role value grants none of these rights.
    /// </summary>
    private static bool IsSuperadmin(UserWithRole user) => user.Role == "Superadmin";
    private static bool IsAdmin(UserWithRole user) => user.Role == "Admin";
}
