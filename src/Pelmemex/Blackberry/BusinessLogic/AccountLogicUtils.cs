/*
 * Holds the account workflows behind login, logout, password change, admin password reset and user
 * registration, together with the request and response shapes they use. Each public workflow first
 * checks that its repository, audit service, password validator and configuration are present, and
 * returns an error message instead of throwing when any is missing. LogIn issues a JWT and can
 * flag a required password change, handing back a reset token that ChangePassword accepts in place
 * of the current password. Registration is gated by IsAllowedToRegister: until two Superadmins
 * exist, only Superadmin accounts can be created; after that, the logged-in caller's role decides.
 */
using System.ComponentModel.DataAnnotations;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using AuthenticationLibrary.Jwt;
using AuthenticationLibrary.Providers;
using AuthenticationLibrary.Session;
using EFDataAccessLibrary.Models;
using EFDataAccessLibrary.Repositories;
using EFDataAccessLibrary.Utils;
using Pelmemex.Blackberry.Helpers;
using Pelmemex.Blackberry.Services;
using Microsoft.AspNetCore.Identity;
using Microsoft.IdentityModel.Tokens;

namespace Pelmemex.Blackberry.BusinessLogic;

public static class AccountLogicUtils
{
	/// <summary>
	/// Returned to the client for a registration attempt; Errors carries validator or Identity
	/// messages when IsSuccessfulRegistration is false.
	/// </summary>
	public sealed class RegistrationResponseDto
	{
		public bool IsSuccessfulRegistration { get; set; }

		public IEnumerable<string>? Errors { get; set; }

		public string? Token { get; set; }
	}

	/// <summary>
	/// Wraps a registration outcome for the caller: Problem is set for dependency or missing-field
	/// failures, ReturnValue plus ReturnValueIsBadrequest for rejected requests, and statusCode
	/// becomes 201 only on success.
	/// </summary>
	public class ReturnClassRegistrationResponseDto
	{
		public RegistrationResponseDto? ReturnValue { get; set; }
		public bool ReturnValueIsBadrequest { get; set; }
		public string? Problem { get; set; }

		public int statusCode { get; set; }
	}

	public sealed class UserForRegistrationDto
	{
		[Required(ErrorMessage = "First name is required")]
		public string? FirstName { get; set; }

		[Required(ErrorMessage = "Last name is required")]
		public string? LastName { get; set; }

		[Required(ErrorMessage = "Email is required")]
		public string? Email { get; set; }

		[Required(ErrorMessage = "Username is required")]
		public string? Username { get; set; }

		[Required(ErrorMessage = "Company is required")]
		public string? Company { get; set; }

		[Required(ErrorMessage = "City is required")]
		public string? City { get; set; }

		[Required(ErrorMessage = "Phone number is required")]
		public string? PhoneNumber { get; set; }

		[Required(ErrorMessage = "Role is required")]
		public string? Role { get; set; }

		[Required(ErrorMessage = "Password is required")]
		public string? Password { get; set; }

		/// <summary>
		/// Nothing in Register rechecks this; it only takes effect where data-annotation validation
		/// runs on the DTO.
		/// </summary>
		[Compare(nameof(Password), ErrorMessage = "The password do not match")]
		public string? ConfirmPassword { get; set; }
	}

	/// <summary>
	/// BadRequest stays an empty string on success; on failure ReturnValue stays null.
	/// </summary>
	public class ReturnClassResetPasswordResponseDto
	{
		public ResetPasswordResponseDto? ReturnValue { get; set; }
		public string? BadRequest { get; set; }
	}

	public sealed class ResetPasswordResponseDto
	{
		public string? TemporaryPassword { get; set; }
	}

	public sealed class ResetPasswordDto
	{
		[Required(ErrorMessage = "Email is required")]
		public string Email { get; set; } = string.Empty;
	}

	public sealed class AuthResponseDto
	{
		public bool IsAuthSuccessful { get; set; }
		/// <summary>
		/// When true, the client is expected to change the password before normal use; ResetToken
		/// is then set as well.
		/// </summary>
		public bool IsPasswordChangeRequired { get; set; }
		public string? ErrorMessage { get; set; }
		public string? Token { get; set; }
		public string? ResetToken { get; set; }
	}

	public sealed class ChangePasswordDto
	{
		[Required(ErrorMessage = "Email is required")]
		public string? Email { get; set; }

		/// <summary>
		/// Leave empty to change the password with the current Password; when set, it is used as an
		/// Identity reset token and Password is not checked.
		/// </summary>
		public string? Token { get; set; }

		public string? Password { get; set; }

		[Required(ErrorMessage = "New password is required")]
		public string? NewPassword { get; set; }

		[Compare(nameof(NewPassword), ErrorMessage = "The password do not match")]
		public string? NewPasswordConfirm { get; set; }
	}

	public sealed class ChangePasswordResponseDto
	{
		public bool IsSuccessfulChange { get; set; }
		public IEnumerable<string>? Errors { get; set; }
	}

	public sealed class UserForAuthenticationDto
	{
		[Required(ErrorMessage = "Email is required")]
		public string? Email { get; set; }

		[Required(ErrorMessage = "Password is required")]
		public string? Password { get; set; }
	}

	/// <summary>
	/// Message holds the result and Problem an error; both start as empty strings rather than null.
	/// </summary>
	public class ReturnClassString
	{
		public string? Message { get; set; }
		public string? Problem { get; set; }
	}

	public class ReturnClassBool
	{
		public bool Result { get; set; }
		public string? Problem { get; set; }
	}

	/// <summary>
	/// Returns an empty string when every dependency is present, otherwise a user-facing message;
	/// callers test the result with string.IsNullOrEmpty.
	/// </summary>
	private static string CheckIfOkToCall(IUserRepository? repo, IAuditService? auditService,
		IPasswordValidator? validator, Configuration? config)
	{
		if (repo == null || auditService == null || validator == null || config == null)
		{
			return "Admin service unavailable due to missing dependencies. Check that the database is available.";
		}
		return "";
	}

	/// <summary>
	/// Order matters: the disabled flag and lockout are checked before the password, so a locked or
	/// disabled account never has its password tested or its failure count raised here.
	/// </summary>
	public static async Task<AuthResponseDto> LogIn(string computerName, UserForAuthenticationDto userForAuth, UserRepository repo,
		IAuditService auditService, IPasswordValidator validator, Configuration config, UserManager<P11User> userManager,
		IUserSession session, IJwthandler jwtHandler, AuditHelper auditHelper)
	{
		var stringOpt = CheckIfOkToCall(repo, auditService, validator, config);
		if (!string.IsNullOrEmpty(stringOpt))
		{
			return new AccountLogicUtils.AuthResponseDto {IsAuthSuccessful = false, ErrorMessage = stringOpt};
		}
		var user = await userManager.FindByEmailAsync(userForAuth.Email!);
		if (user != null)
		{
			if (user.Disabled)
			{
				// Execute is needed to actually write the audit entry built by the helper.
				auditHelper.LogUserLoginFailed(user, $"Login failed, user {user.Email} is disabled, on host {computerName}").Execute();
				return new AccountLogicUtils.AuthResponseDto {IsAuthSuccessful = false, ErrorMessage = "Your account is disabled, please contact an administrator"};
			}
			if (await IsUserLockedOut(user, userManager, computerName, auditHelper))
			{
				// Minutes left come from LockoutEnd minus now and are rounded as a decimal, e.g.
				// 7.4 minutes shows as 7; with no LockoutEnd the difference is zero.
				return new AccountLogicUtils.AuthResponseDto {IsAuthSuccessful = false, ErrorMessage = $"Your account is locked from too many login attempts." +
				$" You will be able to try again in: {Math.Round((decimal) ((user.LockoutEnd ?? DateTimeOffset.Now) - DateTimeOffset.Now).TotalMinutes)} minute(s)" };
			}
		}
		// An unknown email and a wrong password fall through to the same reply, so the response
		// does not reveal whether the account exists.
		if (user is null || !await userManager.CheckPasswordAsync(user, userForAuth.Password!))
		{
			if(user != null)
			{
				// Raises the Identity failed-attempt count, which may trip the lockout just
				// checked again below; this attempt then gets the lockout message instead of the
				// generic one.
				await userManager.AccessFailedAsync(user);
				if (await IsUserLockedOut(user, userManager, computerName, auditHelper))
				{
					return new AccountLogicUtils.AuthResponseDto {IsAuthSuccessful = false, ErrorMessage = $"Your account is locked from too many login attempts." +
					$" You will be able to try again in: {Math.Round((decimal) ((user.LockoutEnd ?? DateTimeOffset.Now) - DateTimeOffset.Now).TotalMinutes)} minute(s)" };
				}
			}

			// This same audit entry is written for an existing account with a wrong password as
			// well as for an unknown email.
			auditHelper.LogUserNotFoundLoginFailed(userForAuth.Email, computerName).Execute();
			
			// IsAuthSuccessful is left at its default of false.
			return new AccountLogicUtils.AuthResponseDto {ErrorMessage = "Wrong username or password"};
		}
		
		// The token is built before the reset checks, so even a password-change-required reply
		// carries a working JWT and the session is already logged in.
		var signingCredentials = jwtHandler.GetSigningCredentials();
		var claims = await jwtHandler.GetClaims(user);
		var token = jwtHandler.GenerateJwtToken(jwtHandler.GenerateTokenOptions(signingCredentials, claims));
		
		session.LogIn(user);
		// ResetRequired is set by Register or ResetPassword when the configuration forces a change
		// on new or reset passwords.
		if (user.ResetRequired)
		{
			// This reset token lets the client call ChangePassword with Token instead of the
			// current password.
			string resetToken = await userManager.GeneratePasswordResetTokenAsync(user);
			
			auditHelper.LogUserLoginSuccess(user, computerName).Execute();
			return new AccountLogicUtils.AuthResponseDto
			{
				IsAuthSuccessful = true,
				IsPasswordChangeRequired = true,
				ResetToken = resetToken,
				Token = token
			};
		}
		// An account with no recorded password change skips the age check entirely.
		if (user.LastPasswordChange != null)
		{
			if (validator.IsPasswordTooOld((DateTimeOffset)user.LastPasswordChange))
			{
				string resetToken = await userManager.GeneratePasswordResetTokenAsync(user);
				
				auditHelper.LogUserLoginSuccessRestPass(user, computerName).Execute();
				return new AccountLogicUtils.AuthResponseDto
				{
					IsAuthSuccessful = true,
					IsPasswordChangeRequired = true,
					ResetToken = resetToken,
					Token = token
				};
			}
		}
		// Only this normal-success path clears the failed-attempt count; the two change-required
		// returns above leave it as it was.
		await userManager.ResetAccessFailedCountAsync(user);
		
		auditHelper.LogUserLoginSuccessWithEmail(user, computerName).Execute();
		return new AccountLogicUtils.AuthResponseDto {IsAuthSuccessful = true, IsPasswordChangeRequired = false, Token = token};
	}

	/// <summary>
	/// Two modes share this method: with no Token the current Password must match and
	/// ChangePasswordAsync is used; with a Token, ResetPasswordAsync checks it and the old password
	/// is not needed.
	/// </summary>
	public static async Task<AccountLogicUtils.ChangePasswordResponseDto> ChangePassword(AccountLogicUtils.ChangePasswordDto changePassword, UserManager<P11User> userManager,
		IPasswordValidator validator, IAuditService auditService, IUserRepository repo, Configuration config, AuditHelper auditHelper)
	{
		var stringOpt = CheckIfOkToCall(repo, auditService, validator, config);
		if (!string.IsNullOrEmpty(stringOpt))
		{
			return new AccountLogicUtils.ChangePasswordResponseDto {IsSuccessfulChange = false, Errors = new List<string>() {stringOpt}};
		}
		var user = await userManager.FindByEmailAsync(changePassword.Email!);
		if (user is null)
		{
			return new AccountLogicUtils.ChangePasswordResponseDto
				{IsSuccessfulChange = false, Errors = new List<string> {$"Could not find user {changePassword.Email}"}};
		}

		// Example: Token "" gives true, so the current password is verified; Token from LogIn's
		// ResetToken gives false.
		bool shouldChangePassword = string.IsNullOrEmpty(changePassword.Token);

		if (shouldChangePassword && !await userManager.CheckPasswordAsync(user, changePassword.Password!))
		{
			return new AccountLogicUtils.ChangePasswordResponseDto {IsSuccessfulChange = false, Errors = new List<string> {"Incorrect password"}};
		}

		if (changePassword.NewPassword is null)
		{
			return new AccountLogicUtils.ChangePasswordResponseDto {IsSuccessfulChange = false, Errors = new List<string> {"A new password is required"}};
		}

		// Reuse is checked against a hash built with the user before the strength rules run; a
		// non-null list means rejection.
		var recentPassMessages = validator.CheckRecentPasswords(user.Email!, PasswordUtils.GeneratePasswordHash(user, changePassword.NewPassword!));

		if (recentPassMessages != null)
		{
			return new AccountLogicUtils.ChangePasswordResponseDto {IsSuccessfulChange = false, Errors = recentPassMessages};
		}
		
		var validationMessages = validator.Validate(changePassword.NewPassword!);

		if (validationMessages != null)
		{
			return new AccountLogicUtils.ChangePasswordResponseDto {IsSuccessfulChange = false, Errors = validationMessages};
		}
		
		// Overwritten by one of the two branches below; the initial instance is never read.
		var result = new IdentityResult();
		
		if (shouldChangePassword)
		{
			result = await userManager.ChangePasswordAsync(user, changePassword.Password!, changePassword.NewPassword!);
		}
		else
		{
			result = await userManager.ResetPasswordAsync(user, changePassword.Token!, changePassword.NewPassword!);
		}

		if (!result.Succeeded)
		{
			var errors = result.Errors.Select(e => e.Description);
			return new AccountLogicUtils.ChangePasswordResponseDto {IsSuccessfulChange = false, Errors = errors};
		}
		
		// Bookkeeping runs only after Identity accepted the new password: the forced-change flag
		// is cleared, the change time is set for the age check in LogIn, and the hash is stored as
		// history for later reuse checks.
		var password = PasswordUtils.GeneratePasswordHash(user, changePassword.NewPassword ?? "default");
		repo.SetResetRequired(user, false);
		repo.SetLatestPasswordChange(user, DateTime.UtcNow);
		repo.AddToPasswordHistory(password);
		repo.Save();
		
		auditHelper.LogUserChangedPassword(user).Execute();
		return new AccountLogicUtils.ChangePasswordResponseDto {IsSuccessfulChange = true};
	}

	/// <summary>
	/// Lets the logged-in caller replace another user's password with a generated temporary one,
	/// which is returned in the response rather than sent anywhere by this code.
	/// </summary>
	public static async Task<AccountLogicUtils.ReturnClassResetPasswordResponseDto> ResetPassword(AccountLogicUtils.ResetPasswordDto resetPassword, 
		UserManager<P11User> userManager, AuditService auditService, UserRepository repo, IUserSession session, Configuration config, 
		PasswordRequirementValidator validator, AuditHelper auditHelper)
	{
		var returnFunction = new AccountLogicUtils.ReturnClassResetPasswordResponseDto();
		returnFunction.BadRequest = "";
		returnFunction.ReturnValue = null;

		var stringOpt = CheckIfOkToCall(repo, auditService, validator, config);
		if (!string.IsNullOrEmpty(stringOpt))
		{
			returnFunction.BadRequest = stringOpt;
			return returnFunction;
		}
		// The target must be found both by Identity and by the repository with a role; a miss on
		// either gives the same message.
		var user = await userManager.FindByEmailAsync(resetPassword.Email);

		var withRole = GetUserWithRole(resetPassword.Email, repo, userManager);

		if (user == null || withRole == null)
		{
			returnFunction.BadRequest = $"Could not find user {resetPassword.Email}";
			return returnFunction;
		}
		
		// The caller is the session user; with no session, the email is null and GetUserWithRole
		// returns null.
		var userCaller = GetUserWithRole(session.CurrentUser?.Email, repo, userManager);
		if (userCaller == null)
		{
			returnFunction.BadRequest = $"User with email {session.CurrentUser?.Email} does not exist";
			return returnFunction;
		}
		
		// Role rules for who may reset whom live in AuthenticationService.CanResetPassword.
		if (!AuthenticationService.CanResetPassword(userCaller, withRole!))
		{
			returnFunction.BadRequest = $"User {userCaller.Email} is not allowed to reset password for user {user.Email}";
			return returnFunction;
		}

		var newRandomPassword = PasswordUtils.GenerateTempPassword();

		// The reset token is generated and consumed at once, so no token leaves this method.
		var resetToken = await userManager.GeneratePasswordResetTokenAsync(user);
		var result = await userManager.ResetPasswordAsync(user, resetToken, newRandomPassword);

		if (!result.Succeeded)
		{
			returnFunction.BadRequest = $"Password reset failed";
			return returnFunction;
		}

		// When forced, the next LogIn returns IsPasswordChangeRequired so the temporary password
		// must be replaced.
		if (config.ForcePasswordChangeOnNewOrReset)
		{
			repo.SetResetRequired(user, true);
		}
		
		repo.SetLatestPasswordChange(user, DateTime.UtcNow);
		
		repo.Save();
		
		auditHelper.LogUserResetPassword(session.CurrentUser, user).Execute();
		returnFunction.ReturnValue = new AccountLogicUtils.ResetPasswordResponseDto {TemporaryPassword = newRandomPassword};
		return returnFunction;
	}

	/// <summary>
	/// Steps run in order: dependency and required-field checks, role permission, duplicate email,
	/// password strength, Identity creation, password history, role assignment and audit; a failure
	/// at any step returns early and skips the rest.
	/// </summary>
	public static async Task<AccountLogicUtils.ReturnClassRegistrationResponseDto> Register(AccountLogicUtils.UserForRegistrationDto userForRegistration, 
		UserManager<P11User> userManager, Configuration config, PasswordRequirementValidator validator, UserRepository repo, IUserSession session, AuditService auditService, AuditHelper auditHelper)
	{
		var returnFunction = new AccountLogicUtils.ReturnClassRegistrationResponseDto();
		
		returnFunction.ReturnValue = null;
		returnFunction.statusCode = 0;
		returnFunction.Problem = "";
		returnFunction.ReturnValueIsBadrequest = false;

		var stringOpt = CheckIfOkToCall(repo, auditService, validator, config);
		if (!string.IsNullOrEmpty(stringOpt))
		{
			returnFunction.Problem = stringOpt;
			return returnFunction;
		}

		// Password and Role are checked here even though the DTO marks them required, because this
		// method may be reached without model validation.
		if (userForRegistration.Password == null)
		{
			returnFunction.Problem = "User password is required";
			return returnFunction;
		}
		
		if (userForRegistration.Role == null)
		{
			returnFunction.Problem = "User role is required";
			return returnFunction;
		}

		// Permission is decided before the duplicate-email check, so an unauthorized caller learns
		// nothing about existing accounts.
		var (allowed, message) = await IsAllowedToRegister(userForRegistration.Role, repo, session, userManager, auditService,  config, validator);
		if (!allowed)
		{
			returnFunction.ReturnValueIsBadrequest = true;
			returnFunction.ReturnValue = new AccountLogicUtils.RegistrationResponseDto{IsSuccessfulRegistration = false, Errors = new List<string> {message}};
			return returnFunction;
		}
		
		var userExists = await userManager.FindByEmailAsync(userForRegistration.Email!);
		if (userExists != null)
		{
			returnFunction.ReturnValueIsBadrequest = true;
			returnFunction.ReturnValue = new AccountLogicUtils.RegistrationResponseDto
			{
				IsSuccessfulRegistration = false,
				Errors = new List<string> {$"Failed to register {userForRegistration.Email}, user already exists"}
			};
			return returnFunction;
		}

		var passwordDateTime = DateTime.UtcNow;
		var forceChange = config.ForcePasswordChangeOnNewOrReset;

		// New accounts start with the current time as their last password change, so the age check
		// in LogIn counts from registration.
		var user = new P11User
		{
			FirstName = userForRegistration.FirstName ?? string.Empty,
			LastName = userForRegistration.LastName ?? string.Empty,
			Email = userForRegistration.Email,
			UserName = userForRegistration.Username,
			Company = userForRegistration.Company ?? string.Empty,
			City = userForRegistration.City ?? string.Empty,
			PhoneNumber = userForRegistration.PhoneNumber,
			LastPasswordChange = passwordDateTime,
			ResetRequired = forceChange,
			Salt = PasswordUtils.GenerateSalt()
		};

		// Strength rules are applied before CreateAsync, so Identity only sees passwords that
		// already passed the custom validator.
		var validationMessages = validator.Validate(userForRegistration.Password);

		if (validationMessages != null)
		{
			returnFunction.ReturnValueIsBadrequest = true;
			returnFunction.ReturnValue = new AccountLogicUtils.RegistrationResponseDto{IsSuccessfulRegistration = false, Errors = validationMessages};
			return returnFunction;
		}
		
		var result = await userManager.CreateAsync(user, userForRegistration.Password);

		if (!result.Succeeded)
		{
			var errors = result.Errors.Select(e => e.Description);
			returnFunction.ReturnValueIsBadrequest = true;
			returnFunction.ReturnValue = new AccountLogicUtils.RegistrationResponseDto {Errors = errors};
			return returnFunction;
		}
		
		// History is saved after the user exists, so the hash is built from the created user.
		var password = PasswordUtils.GeneratePasswordHash(user, userForRegistration.Password);
		repo.AddToPasswordHistory(password);
		repo.Save();

		// The role is added last; IsSuperadminSetupDone counts Superadmins, so the setup gate only
		// changes once this succeeds.
		await userManager.AddToRoleAsync(user, userForRegistration.Role);
		// During initial Superadmin setup nobody may be logged in, so no edit audit is written in
		// that case.
		if (session.CurrentUser != null)
		{
			auditHelper.LogUserEdited(session.CurrentUser, user).Execute();
		}
		
		// On success ReturnValue stays null and only the 201 status signals the result.
		returnFunction.statusCode = 201;

		return returnFunction;
	}

	public static void LogOut(IUserSession session, AuditHelper auditHelper)
	{
		
		// The session user is read for the audit entry before LogOut clears the session.
		auditHelper.LogLogOut(session.CurrentUser);
		session.LogOut();
	}
	
	/// <summary>
	/// Exposes the character set Identity accepts in user names, so clients can check a user name
	/// before submitting it.
	/// </summary>
	public static AccountLogicUtils.ReturnClassString GetAllowedUsernameCharacters(UserManager<P11User> userManager, 
		PasswordRequirementValidator validator, UserRepository repo, AuditService auditService, Configuration config)
	{
		var returnClassString = new AccountLogicUtils.ReturnClassString();
		returnClassString.Message = "";
		returnClassString.Problem = "";

		var stringOpt = CheckIfOkToCall(repo, auditService, validator, config);
		if (!string.IsNullOrEmpty(stringOpt))
		{
			returnClassString.Problem = stringOpt;
			return returnClassString;
		}

		returnClassString.Message = userManager.Options.User.AllowedUserNameCharacters;
		return returnClassString;
	}

	public static async Task<AccountLogicUtils.ReturnClassBool> CanRegisterRole(string role, 
		UserRepository repo, UserManager<P11User> userManager, IUserSession session, AuditService auditService, Configuration config, PasswordRequirementValidator validator)
	{
		var returnBool = new AccountLogicUtils.ReturnClassBool();
		returnBool.Result = false;
		returnBool.Problem = "";

		var stringOpt = CheckIfOkToCall(repo, auditService, validator, config);
		if (!string.IsNullOrEmpty(stringOpt))
		{
			returnBool.Problem = stringOpt;
			return returnBool;
		}

		// Only the yes/no answer is returned; the denial message is dropped.
		var (allowed, message) = await IsAllowedToRegister(role, repo, session, userManager, auditService, config, validator);
		
		returnBool.Result = allowed;
		return returnBool;
	}

	/// <summary>
	/// Setup counts as done once at least two Superadmins exist; e.g. with one Superadmin the
	/// Result is false and only Superadmin registrations are allowed.
	/// </summary>
	public static AccountLogicUtils.ReturnClassBool IsSuperadminSetupDone(UserRepository repo, AuditService auditService, Configuration config, PasswordRequirementValidator validator)
	{
		var returnBool = new AccountLogicUtils.ReturnClassBool();
		returnBool.Result = false;
		returnBool.Problem = "";
		var stringOpt = CheckIfOkToCall(repo, auditService, validator, config);
		if (!string.IsNullOrEmpty(stringOpt))
		{
			returnBool.Problem = stringOpt;
			return returnBool;
		}

		returnBool.Result = repo.GetNumSuperadmins() >= 2;
		return returnBool;
	}
	
	/// <summary>
	/// Example: with one Superadmin and a request for "Admin", the else branch refuses. After
	/// setup, a logged-in Operator is refused, an Admin may create anything except Superadmin, and
	/// any other role passes.
	/// </summary>
	private static async Task<(bool, string)> IsAllowedToRegister(string userForRegistrationRole, UserRepository repo, 
		IUserSession session, UserManager<P11User> userManager, AuditService auditService, Configuration config, PasswordRequirementValidator validator)
	{
		// No session is needed before setup, which lets the first two Superadmins register without
		// logging in.
		if (IsSuperadminSetupDone(repo, auditService, config, validator).Result)
		{
			if (session.CurrentUser == null)
			{
				return (false, "Cannot register user without being authenticated");
			}
			
			var user = await userManager.FindByEmailAsync(session.CurrentUser.Email!);
			// The role is looked up from the stored user by the session email and read
			// synchronously with Result.
			var roleName = repo.GetUserRole(user, userManager).Result;

			if (roleName == "Operator")
			{
				return (false, $"User {user.Email} with Operator role is not allowed to register new users");
			}

			if (roleName == "Admin" && userForRegistrationRole == "Superadmin")
			{
				return (false, $"User {user.Email} with Admin role is not allowed to register Superadmin user");
			}
		}
		else
		{
			if (userForRegistrationRole != "Superadmin")
			{
				return (false, $"Cannot register user with role {userForRegistrationRole} before two Superadmins exist");
			}
		}

		return (true, "");
	}
	
	/// <summary>
	/// Returns null for a null email without querying the repository, which ResetPassword relies on
	/// when no one is logged in.
	/// </summary>
	private static UserWithRole? GetUserWithRole(string? email, UserRepository repo, UserManager<P11User> userManager)
	{
		if (email == null)
		{
			return null;
		}

		return repo.GetUserWithRole(email, userManager);
	}
	
	/// <summary>
	/// Writes a locked-login audit entry each time it finds the account locked, so LogIn can log at
	/// most one per call path.
	/// </summary>
	private static async Task<bool> IsUserLockedOut(P11User user, UserManager<P11User> userManager,
		string computerName, AuditHelper auditHelper)
	{
		if (await userManager.IsLockedOutAsync(user))
		{
			auditHelper.LogUserLoginLocked(user, computerName).Execute();
			return true;
		}

		return false;
	}

}
