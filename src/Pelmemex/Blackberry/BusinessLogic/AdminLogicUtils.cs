/*
 * Gives admin endpoints a guarded way to list users and roles, read the signed-in user, ask
 * whether that user may edit, reset, disable or re-role another user, and apply an edit. Every
 * public method except GetUserWithRole and WriteUser first runs CheckIfOkToCall, which needs a
 * repository, an audit service and an authenticated session. Methods that act on a pair of users
 * then go through CheckUsersExists, which loads the acting user and the target user before
 * AuthenticationService is asked. Errors come back as strings on small result classes: Problem for
 * unavailable dependencies or a failed write, BadRequest for a missing user or a denied action,
 * and an empty string means no error. UpdateUser chains these steps: lookup, a permission check
 * for each changed aspect, then WriteUser, which writes one audit entry per changed field before
 * saving.
 */
using EFDataAccessLibrary.Models;
using EFDataAccessLibrary.Repositories;
using Pelmemex.Blackberry.Services;
using Microsoft.AspNetCore.Identity;
namespace Pelmemex.Blackberry.BusinessLogic;
using AuthenticationLibrary.Session;

public static class AdminLogicUtils
{
    /// <summary>
    /// Internal result of CheckUsersExists. CurrentUser is filled once the acting user is found,
    /// and OtherUser only when the target is found too. Both are non-null exactly when Problem and
    /// BadRequest are both empty, which is the condition every caller tests before using them.
    /// </summary>
    private class ReturnClassUsers
    {
        public UserWithRole? CurrentUser { get; set; }
        public UserWithRole? OtherUser   { get; set; }
        public string?       Problem     { get; set; }
        public string?       BadRequest  { get; set; }
    }
    
    /// <summary>
    /// Result stays false whenever Problem or BadRequest is set, because every producer returns
    /// before assigning it.
    /// </summary>
    public class ReturnClassBool
    {
        public bool Result { get; set; }
        public string? Problem { get; set; }
        public string? BadRequest { get; set; }
    }
    
    /// <summary>
    /// Inside AdminLogicUtils this nested type hides the namespace-level ReturnClassString. Only
    /// this one carries BadRequest, and all three strings start empty, so empty strings mean
    /// success.
    /// </summary>
    public class ReturnClassString
    {
        public string? Message { get; set; }
        public string? Problem { get; set; }
        public string? BadRequest { get; set; }
    }

    /// <summary>
    /// As in the two classes below, ReturnValue stays null whenever Problem is non-empty, because
    /// the producers return before filling it.
    /// </summary>
    public class ReturnClassListOfString
    {
        public List<string>? ReturnValue { get; set; }
        public string? Problem { get; set; }
    }

    public class ReturnClassListUserWithRole
    {
        public List<UserWithRole>?  ReturnValue { get; set; }
        public string?              Problem     { get; set; }
    }

    public class ReturnClassUserWithRole
    {
        public UserWithRole?  ReturnValue { get; set; }
        public string?        Problem     { get; set; }
    }

    public static ReturnClassListUserWithRole 
                          GetUsers(UserRepository         repo,
                                   AuditService           auditService,
                                   IUserSession           session)
    {
        ReturnClassListUserWithRole retVal = new ReturnClassListUserWithRole();
        retVal.ReturnValue = null;
        retVal.Problem     = "";
        
        // The guard overwrites the empty Problem set above. A non-empty message means the
        // repository is never queried.
        retVal.Problem = CheckIfOkToCall(repo, auditService, session);
        if (!string.IsNullOrEmpty(retVal.Problem))
        {
            return retVal;
        }
        
        var result = repo.GetUsers();
        // Each repository tuple becomes a UserWithRole. A null second item becomes an empty role
        // string instead of throwing.
        retVal.ReturnValue = result.Select(x => new UserWithRole(x.Item1, x.Item2?.ToString() ?? "")).ToList();
        return retVal;
    }

    public static ReturnClassUserWithRole
                          GetCurrentUser(IP11User             currentUser,
                                         UserRepository       repo,
                                         UserManager<P11User> userManager,
                                         AuditService         auditService,
                                         IUserSession         session)
    {
        ReturnClassUserWithRole retVal = new ReturnClassUserWithRole();
        retVal.ReturnValue = null;
        retVal.Problem     = "";

        retVal.Problem = CheckIfOkToCall(repo, auditService, session);
        if (!string.IsNullOrEmpty(retVal.Problem))
        {
            return retVal;
        }

        // The signed-in user is looked up by email. If no record matches, an empty UserWithRole
        // replaces null, so a caller that passes the guard always receives a non-null ReturnValue.
        retVal.ReturnValue = GetUserWithRole(currentUser.Email, repo, userManager);
        retVal.ReturnValue ??= new UserWithRole();

        return retVal;
    }
    
    /// <summary>
    /// The checks run in a fixed order: dependencies and both users, then permission for each
    /// changed aspect, then the write. Only a fully successful run leaves Problem, BadRequest and
    /// Message all empty.
    /// </summary>
    public static async Task<ReturnClassString>  UpdateUser(UserWithRole         updatedUser,
                                                            IP11User             theCurrentUser, 
                                                            UserRepository       repo, 
                                                            UserManager<P11User> userManager,
                                                            AuditService         auditService,
                                                            IUserSession         session)
    {
        ReturnClassString retVal = new ReturnClassString()
                                   {
                                       Problem    = "",
                                       BadRequest = "",
                                       Message    = ""
                                   };
        
        // The target is looked up by the email in the submitted data. Its stored copy, OtherUser,
        // is the baseline that the submitted values are compared against.
        ReturnClassUsers result = CheckUsersExists(theCurrentUser, updatedUser.Email, repo, userManager, auditService, session);
        if (!string.IsNullOrEmpty(result.BadRequest) || !string.IsNullOrEmpty(result.Problem))
        {
            retVal.Problem = result.Problem;
            retVal.BadRequest = result.BadRequest;
            return retVal;
        }

        // A denial on any one changed aspect rejects the whole update before anything is written
        // or logged.
        if (!IsAllowedToModify(result.OtherUser, updatedUser, result.CurrentUser, repo))
        {
            retVal.BadRequest = $"User {result.CurrentUser.Email} is not allowed to modify user {result.OtherUser.Email}";
            return retVal;
        }

        // WriteUser returns false only when no user has the submitted email as its username. That
        // case is reported as a Problem, not a BadRequest.
        if (await WriteUser(updatedUser, repo, userManager, theCurrentUser, auditService))
        {
            return retVal;
        }
        else
        {
            retVal.Problem = "Could not modify user";
            return retVal;
        }

    }

    /// <summary>
    /// Same guard as GetUsers, but typed on the repository and audit interfaces. The role names are
    /// returned as the repository gives them.
    /// </summary>
    public static ReturnClassListOfString 
                          GetRoles(IUserRepository         repo,
                                   IAuditService           auditService,
                                   IUserSession            session)
    {
        ReturnClassListOfString retVal = new ReturnClassListOfString();
        retVal.Problem                 = "";
        retVal.ReturnValue             = null;
        
        retVal.Problem = CheckIfOkToCall(repo, auditService, session);
        if (!string.IsNullOrEmpty(retVal.Problem))
        {
            return retVal;
        }
        
        retVal.ReturnValue = repo.GetRoles();
        return retVal;
    }
    
    /// <summary>
    /// Delegates to RunMethod, which calls AuthenticationService.CanEditUserInfo with the acting
    /// user first and the target second.
    /// </summary>
    public static ReturnClassBool CanEditUserInfo(IP11User             theCurrentUser,
                                                  string               email,
                                                  UserRepository       repo, 
                                                  UserManager<P11User> userManager,
                                                  AuditService         auditService,
                                                  IUserSession         session)
    {
        return RunMethod(theCurrentUser, 
                         email,
                         repo,
                         userManager, 
                         auditService,
                         session,
                         AuthenticationService.CanEditUserInfo);

    }
    
    /// <summary>
    /// Same path as CanEditUserInfo, with AuthenticationService.CanResetPassword as the decision.
    /// </summary>
    public static ReturnClassBool CanResetPassword(IP11User                 theCurrentUser, 
                                                   string                   email,
                                                   UserRepository           repo, 
                                                   UserManager<P11User>     userManager,
                                                   AuditService             auditService,
                                                   IUserSession             session)
    {
        return RunMethod(theCurrentUser, 
                         email, 
                         repo,
                         userManager,  
                         auditService,
                         session,
                         AuthenticationService.CanResetPassword);

    }
    
    /// <summary>
    /// Does not use RunMethod, because CanDisable also takes the flag for surplus superadmins.
    /// Otherwise it follows the same lookup and early return.
    /// </summary>
    public static ReturnClassBool CanDisableUser(IP11User                 theCurrentUser, 
                                                 string                   email,
                                                 UserRepository           repo, 
                                                 UserManager<P11User>     userManager,
                                                 AuditService             auditService,
                                                 IUserSession             session)
    {
        ReturnClassBool retVal = new ReturnClassBool()
                                 {
                                     Problem = "",
                                     BadRequest = "",
                                     Result = false
                                 };
        
        ReturnClassUsers result = CheckUsersExists(theCurrentUser, email, repo, userManager, auditService, session);
        if (!string.IsNullOrEmpty(result.BadRequest) || !string.IsNullOrEmpty(result.Problem))
        {
            retVal.Problem = result.Problem;
            retVal.BadRequest = result.BadRequest;
            return retVal;
        }
        
        // The superadmin count is read at call time, so the same pair of users can get a different
        // answer after superadmins are added or removed.
        retVal.Result = AuthenticationService.CanDisable(result.CurrentUser, 
                                                         result.OtherUser, 
                                                         RedundantSuperadminExists(repo));
        return retVal;
    }

    /// <summary>
    /// The requested role name goes to AuthenticationService.CanSetRole as given, together with the
    /// flag for surplus superadmins.
    /// </summary>
    public static ReturnClassBool CanSetRole(IP11User                 theCurrentUser, 
                                             string                   email,
                                             string                   role,
                                             UserRepository           repo, 
                                             UserManager<P11User>     userManager,
                                             AuditService             auditService,
                                             IUserSession             session)
    {
        ReturnClassBool retVal = new ReturnClassBool()
                                 {
                                     Problem = "",
                                     BadRequest = "",
                                     Result = false
                                 };
        
        ReturnClassUsers result = CheckUsersExists(theCurrentUser, email, repo, userManager, auditService, session);
        if (!string.IsNullOrEmpty(result.BadRequest) || !string.IsNullOrEmpty(result.Problem))
        {
            retVal.Problem = result.Problem;
            retVal.BadRequest = result.BadRequest;
            return retVal;
        }
        
        retVal.Result = AuthenticationService.CanSetRole(result.CurrentUser, 
                                                         result.OtherUser, 
                                                         role,
                                                         RedundantSuperadminExists(repo));
        return retVal;
    }

    /// <summary>
    /// Shared body for checks that need only the two users. functionToCall is invoked as (current
    /// user, target user), and only after CheckUsersExists reports neither Problem nor BadRequest,
    /// so neither argument is null.
    /// </summary>
    private static ReturnClassBool RunMethod(IP11User                           theCurrentUser,
                                             string                             email,
                                             UserRepository                     repo, 
                                             UserManager<P11User>               userManager,
                                             AuditService                       auditService,
                                             IUserSession                       session,
                                             Func<UserWithRole, UserWithRole, bool> functionToCall)
    {
        ReturnClassBool retVal = new ReturnClassBool()
                                 {
                                     Problem = "",
                                     BadRequest = "",
                                     Result = false
                                 };

        ReturnClassUsers result = CheckUsersExists(theCurrentUser, email, repo, userManager, auditService, session);
        if (!string.IsNullOrEmpty(result.BadRequest) || !string.IsNullOrEmpty(result.Problem))
        {
            retVal.Problem = result.Problem;
            retVal.BadRequest = result.BadRequest;
            return retVal;
        }

        retVal.Result = functionToCall(result.CurrentUser, result.OtherUser);
        return retVal;
    }

    /// <summary>
    /// Runs three steps in order, and the first failure wins: the dependency guard (Problem), then
    /// the acting user and then the target (each BadRequest).
    /// </summary>
    private static ReturnClassUsers CheckUsersExists(IP11User                 theCurrentUser, 
                                                     string                   email,
                                                     UserRepository           repo, 
                                                     UserManager<P11User>     userManager,
                                                     AuditService             auditService,
                                                     IUserSession             session)
    {
        ReturnClassUsers retVal = new ReturnClassUsers()
                                  {
                                      Problem = "",
                                      BadRequest = "",
                                      CurrentUser = null,
                                      OtherUser = null
                                  };
        
        retVal.Problem = CheckIfOkToCall(repo, auditService, session);
        if (!string.IsNullOrEmpty(retVal.Problem))
        {
            return retVal;
        }        
                
        UserWithRole? currentUser = GetUserWithRole(theCurrentUser.Email, repo, userManager);
        if (currentUser == null)
        {
            retVal.BadRequest = $"User with email {theCurrentUser.Email} does not exist";
            return retVal;
        }

        // Stored before the target lookup, so a missing target leaves CurrentUser set and
        // OtherUser null.
        retVal.CurrentUser = currentUser;

        UserWithRole? otherUser = GetUserWithRole(email, repo, userManager);
        if (otherUser == null)
        {
            retVal.BadRequest = $"User with email {email} does not exist";
            return retVal;
        }

        retVal.OtherUser = otherUser;
        return retVal;
    }

    /// <summary>
    /// A null repository yields null, the same result as an unknown email. The lookup also needs
    /// the UserManager, which the repository uses to resolve the role.
    /// </summary>
    public static UserWithRole? GetUserWithRole(string email, IUserRepository repo, UserManager<P11User> userManager)
    {
        if (repo == null)
        {
            return null;
        }
        return repo.GetUserWithRole(  email, userManager);
    }

    /// <summary>
    /// Only aspects that actually differ are checked. For example, a submission with a changed City
    /// but the same Disabled and Role consults only CanEditUserInfo. All three checks receive the
    /// stored user as the target, not the submitted one.
    /// </summary>
    private static bool IsAllowedToModify(UserWithRole originalUser, UserWithRole updatedUser, UserWithRole currentUser, UserRepository repo)
    {
        if (IsUserInfoModified(originalUser, updatedUser) && 
            !AuthenticationService.CanEditUserInfo(currentUser, originalUser))
        {
            return false;
        }

        if (originalUser.Disabled != updatedUser.Disabled 
         && !AuthenticationService.CanDisable(currentUser, originalUser, RedundantSuperadminExists(repo)))
        {
            return false;
        }

        if (originalUser.Role != updatedUser.Role 
         && !AuthenticationService.CanSetRole(currentUser, originalUser, updatedUser.Role, 
                                              RedundantSuperadminExists(repo)))
            {
                return false;
            }

        return true;
    }

    /// <summary>
    /// Email and Disabled are not compared here. Disabled has its own check in IsAllowedToModify,
    /// and Email is the key used to find the stored user.
    /// </summary>
    private static bool IsUserInfoModified(UserWithRole user, UserWithRole updatedUser)
    {
        return user.FirstName      != updatedUser.FirstName
            || user.LastName       != updatedUser.LastName 
            || user.Company        != updatedUser.Company
            || user.City           != updatedUser.City
            || user.PhoneNumber    != updatedUser.PhoneNumber;
    }
    
    /// <summary>
    /// Returns true only when the repository reports more than two superadmins: a count of 3 gives
    /// true and 2 gives false. Each call queries the repository again.
    /// </summary>
    private static bool RedundantSuperadminExists(UserRepository repo)
    {
        return repo.GetNumSuperadmins() > 2;
    }
    
    /// <summary>
    /// Applies the submitted values to the stored user and writes an audit entry for each field
    /// that differs. Scalar fields are saved through the repository, and the role is then changed
    /// through UserManager. Returns false only when no user matches the submitted email.
    /// </summary>
    public static async Task<bool> WriteUser(UserWithRole         updatedUser, 
                                             IUserRepository       repo, 
                                             UserManager<P11User> userManager,
                                             IP11User              currentUser,
                                             IAuditService         auditService)
    {
        // The user is found by username using the submitted email. With no match, nothing is
        // logged or changed.
        P11User? user = repo.GetUserByUsername(updatedUser.Email);
        if (user == null)
        {
            return false;
        }
        
        // Every field follows the same pattern: log the old and new values, then assign. The audit
        // entry therefore captures the value from before the change.
        if (user.FirstName != updatedUser.FirstName)
        {
            P11LogUserInfoEdited(updatedUser.Email, 
                                 "FirstName", 
                                 user.FirstName, 
                                 updatedUser.FirstName,
                                 currentUser, 
                                 auditService);
            
            user.FirstName = updatedUser.FirstName;
        }
        if (user.LastName != updatedUser.LastName)
        {
            P11LogUserInfoEdited(updatedUser.Email,
                                 "LastName",
                                 user.LastName, 
                                 updatedUser.LastName,
                                 currentUser, 
                                 auditService);
            user.LastName = updatedUser.LastName;
        }
        if (user.Email != updatedUser.Email)
        {
            P11LogUserInfoEdited(updatedUser.Email, 
                                 "Email", 
                                 user.Email, 
                                 updatedUser.Email,
                                 currentUser, 
                                 auditService);
            user.Email = updatedUser.Email;
        }
        if (user.Company != updatedUser.Company)
        {
            P11LogUserInfoEdited(updatedUser.Email,
                                 "Company",
                                  user.Company,
                                  updatedUser.Company,
                                  currentUser,
                                  auditService);
            user.Company = updatedUser.Company;
        }
        if (user.City != updatedUser.City)
        {
            P11LogUserInfoEdited(updatedUser.Email,
                                 "City",
                                 user.City,
                                 updatedUser.City,
                                 currentUser,
                                 auditService);
            user.City = updatedUser.City;
        }
        if (user.PhoneNumber != updatedUser.PhoneNumber)
        {
            P11LogUserInfoEdited(updatedUser.Email, 
                                 "PhoneNumber", 
                                 user.PhoneNumber,
                                 updatedUser.PhoneNumber,
                                 currentUser,
                                 auditService);
            user.PhoneNumber = updatedUser.PhoneNumber;
        }

        // Disabled is logged through bool.ToString, so the entry shows True or False.
        if (user.Disabled != updatedUser.Disabled)
        {
            P11LogUserInfoEdited(updatedUser.Email, 
                                 "Disabled", 
                                 user.Disabled.ToString(), 
                                 updatedUser.Disabled.ToString(),
                                 currentUser,
                                 auditService);
            user.Disabled = updatedUser.Disabled;
        }

        // The field changes go to the repository before the role is read and changed through
        // UserManager.
        repo.UpdateUser(user);
        
        // Reads the role the user currently holds, waiting on the task's Result.
        string role = repo.GetUserRole(user, userManager).Result;
        
        if (updatedUser.Role != role)
        {
            P11LogUserInfoEdited(updatedUser.Email, 
                                 "Role", 
                                 role, 
                                 updatedUser.Role,
                                 currentUser,
                                 auditService);
            // The new role is added first, then every other role listed by GetRoles is removed,
            // which leaves the user in the new role alone. For example, moving from Admin to User
            // adds User, then removes Admin and any other listed role.
            await userManager.AddToRoleAsync(user, updatedUser.Role);

            List<String> roles = repo.GetRoles();

            foreach (string r in roles)
            {
                if (r != updatedUser.Role)
                {
                    await userManager.RemoveFromRoleAsync(user, r);
                }
            }
        }
        return true;
    }
    
    /// <summary>
    /// Returns a fixed message when the repository or audit service is missing, or when the session
    /// has no authenticated current user. Otherwise it returns an empty string, and callers treat
    /// any non-empty result as a Problem.
    /// </summary>
    private static String CheckIfOkToCall(IUserRepository         repo,
                                          IAuditService           auditService,
                                          IUserSession            session)
    {
        if (repo == null 
         || auditService == null 
         || session.CurrentUser == null 
         || session.Status != Status.Authenticated)
        {
            return "Admin service unavailable due to missing dependencies. Check that the database is available.";
        }

        return "";
    }
    
    /// <summary>
    /// Records one UserEdited entry for each changed property, attributed to the acting user's
    /// email and full name. For example, changing City from Oslo to Bergen gives the description
    /// "&lt;actor&gt; updated &lt;target&gt;'s City from Oslo to Bergen". The target email passed
    /// in is the submitted one.
    /// </summary>
    private static void P11LogUserInfoEdited(string    updatedUserEmail, 
                                             string    propertyName, 
                                             string    oldValue, 
                                             string    newValue,
                                             IP11User  currentUser,
                                             IAuditService auditService)
    {
        auditService.P11LogAuditData(
            new AuditEntry()
            {
                UserEmail       = currentUser.Email,
                FullName        = currentUser.GetFullName(),
                EntryType       = AuditEntryEventType.UserEdited,
                ChangedProperty = propertyName,
                OldValue        = oldValue,
                NewValue        = newValue,
                Description     = $"{currentUser.Email} updated {updatedUserEmail}'s "
                             + $"{propertyName} from {oldValue} to {newValue}"
            });
    }
}
