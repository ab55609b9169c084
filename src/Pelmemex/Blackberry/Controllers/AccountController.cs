/*
 * Exposes the account endpoints for login, password change and reset, registration, logout and
 * setup queries, and forwards each one to an AccountControllerLogic. AccountController builds that
 * object from a factory-created repository, validator, configuration and audit service. If any of
 * these is missing, the object stays null and every action returns the shared unavailable problem
 * instead. AccountControllerLogic calls the matching AccountLogicUtils method and maps the result
 * object it gets back to an HTTP result. The status-code choices therefore live here, while the
 * account rules live in AccountLogicUtils.
 */
using EFDataAccessLibrary.Models;
using EFDataAccessLibrary.Repositories;
using EFDataAccessLibrary.Utils;
using Pelmemex.Blackberry.BusinessLogic;
using static Pelmemex.Blackberry.BusinessLogic.AccountLogicUtils;
using Pelmemex.Blackberry.Helpers;
using Pelmemex.Blackberry.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using AuditService = Pelmemex.Blackberry.Services.AuditService;
using AuthenticationLibrary.Session;
using AuthenticationLibrary.Jwt;
using DataModelAndInterfaces.ModelAndInterfaces;

namespace Pelmemex.Blackberry.Controllers
{
    [Route("api/Account/[action]")]
    [ApiController]
    public sealed class AccountController : ControllerBase
    {
        /// <summary>
        /// Null when the constructor could not get every dependency; each action tests it before
        /// delegating.
        /// </summary>
        readonly AccountControllerLogic? _controller;
        readonly IStudyService _studyService;
        /// <summary>
        /// Message for the ProblemDetails response returned when _controller is null; because no
        /// status code is given to Problem, the response status is 500.
        /// </summary>
        static readonly string unavailable = "Account service unavailable due to missing dependencies. Check that the database is available.";
        public AccountController(
            IStudyService studyService, 
            UserRepositoryFactory userRepositoryFactory, IUserSession session,
            UserManager<P11User> userManager, Jwthandler jwthandler, PasswordRequirementValidatorFactory validatorFactory, AuditHelper auditHelper, IAuditServiceFactory auditServiceFactory)
        {
            _studyService = studyService;

            // The factories are called once per controller instance. A null repository, validator,
            // audit service or configuration leaves _controller unset rather than throwing, so the
            // endpoints still respond.
            UserRepository repo = userRepositoryFactory.Create();
            PasswordRequirementValidator? validator = validatorFactory.Create();
            AuditService auditService = auditServiceFactory.Create();
            Configuration? config = repo?.GetConfig();
            if (repo != null && auditService != null && validator != null && config != null)
            {
                _controller = new AccountControllerLogic(repo, session, userManager, jwthandler, validator, config, auditService, auditHelper);
            }
        }
        [HttpPost]
        public Task<IActionResult> LogIn([FromBody] UserForAuthenticationDto userForAuth)
        {
            // The open-study check runs before the dependency check, so while a study is open a
            // login gets 400 even if the account service is unavailable.
            if (_studyService.IsAnyStudyOpen())
            {
                return Task.FromResult<IActionResult>(Problem("You must close the open study first!", statusCode: 400));
            }
            if (_controller == null)
            {
                return Task.FromResult<IActionResult>(Problem(unavailable));
            }
            return _controller.LogIn(userForAuth);
        }
        [HttpPost]
        [Authorize]
        public Task<IActionResult> ChangePassword([FromBody] ChangePasswordDto changePassword)
        {
            if(_controller == null)
            {
                return Task.FromResult<IActionResult>(Problem(unavailable));
            }
            return _controller.ChangePassword(changePassword);
        }
        [HttpPost]
        [Authorize(Roles = "Admin,Superadmin")]
        public Task<IActionResult> ResetPassword([FromBody] ResetPasswordDto resetPassword)
        {
            if (_controller == null)
            {
                return Task.FromResult<IActionResult>(Problem(unavailable));
            }
            return _controller.ResetPassword(resetPassword);
        }

        [HttpPost]
        public Task<IActionResult> Registration([FromBody] UserForRegistrationDto userForRegistration)
        {
            if (_controller == null)
            {
                return Task.FromResult<IActionResult>(Problem(unavailable));
            }
            return _controller.Register(userForRegistration);
        }
        [HttpPost]
        public IActionResult LogOut()
        {
            if (_controller != null)
            {
                return _controller.LogOut();
            }
            return Problem(unavailable);
        }
        [HttpGet]
        public IActionResult GetAllowedUsernameCharacters()
        {
            if (_controller == null)
            {
                return Problem(unavailable);
            }
            return _controller.GetAllowedUsernameCharacters();
        }
        [HttpGet]
        public Task<IActionResult> CanRegisterRole(string role)
        {
            if (_controller == null)
            {
                return Task.FromResult<IActionResult>(Problem(unavailable));
            }
            return _controller.CanRegisterRole(role);
        }
        [HttpGet]
        public IActionResult IsSuperadminSetupDone()
        {
            if (_controller == null)
            {
                return Problem(unavailable);
            }
            return _controller.IsSuperadminSetupDone();
        }
    }
    /// <summary>
    /// Holds the actual account handling and derives from ControllerBase so it can build results
    /// such as Ok, Unauthorized and Problem. Because it is not public, it is not discovered as a
    /// controller and is created by AccountController instead.
    /// </summary>
    sealed class AccountControllerLogic : ControllerBase
    {
        readonly UserRepository _repo;
        readonly IUserSession _session;
        readonly UserManager<P11User> _userManager;
        readonly Jwthandler _jwtHandler;
        readonly PasswordRequirementValidator _validator;
        readonly Configuration _config;
        readonly AuditService _auditService;
        readonly AuditHelper _auditHelper;
        /// <summary>
        /// Machine name read from the COMPUTERNAME environment variable, or "Unknown" when that
        /// variable is unset; it is passed into each login.
        /// </summary>
        readonly string _computerName;

        public AccountControllerLogic(UserRepository repo, IUserSession session, UserManager<P11User> userManager, Jwthandler jwthandler, PasswordRequirementValidator validator, Configuration config, AuditService auditService, AuditHelper auditHelper)
        {
            _repo = repo;
            _session = session;
            _userManager = userManager;
            _jwtHandler = jwthandler;
            _validator = validator;
            _config = config;
            _auditService = auditService;
            _auditHelper = auditHelper;
            _computerName = Environment.GetEnvironmentVariable("COMPUTERNAME") ?? "Unknown";
        }

        public async Task<IActionResult> LogIn(UserForAuthenticationDto userForAuth)
        {
            // The result type is qualified with AccountLogicUtils so that it binds to that type
            // rather than to the AuthResponseDto declared at the end of this namespace.
            AccountLogicUtils.AuthResponseDto result = await AccountLogicUtils.LogIn(
                _computerName,
                userForAuth, _repo, _auditService, _validator, _config, _userManager, _session, _jwtHandler, _auditHelper);
            // Either a false success flag or any non-empty error message produces 401, so a result
            // flagged as successful but carrying an error text is still rejected. The same object
            // is the response body in both branches.
            if (!result.IsAuthSuccessful || !String.IsNullOrEmpty(result.ErrorMessage))
            {
                return Unauthorized(result);
            }
            else
            {
                return Ok(result);
            }
        }
        public async Task<IActionResult> ChangePassword(ChangePasswordDto changePassword)
        {
            var result = await AccountLogicUtils.ChangePassword(
                changePassword, _userManager,
                _validator, _auditService, _repo, _config, _auditHelper);
            // When Errors is null, the null-conditional comparison is false, which counts as no
            // errors. For example, IsSuccessfulChange true with Errors null or empty returns 200,
            // while IsSuccessfulChange true with two errors returns 400.
            if (result.IsSuccessfulChange && !(result.Errors?.Count() > 0))
            {
                return Ok(result);
            }
            else
            {
                return BadRequest(result);
            }
        }
        // ONLY ADMINS OR ABOVE ARE ALLOWED TO CALL THIS MTHD
        public async Task<IActionResult> ResetPassword([FromBody] ResetPasswordDto resetPassword)
        {
            var result = await AccountLogicUtils.ResetPassword(resetPassword, _userManager,
                _auditService, _repo, _session, _config, _validator, _auditHelper);
            // A non-empty BadRequest string becomes the 400 body; otherwise ReturnValue is
            // returned with 200.
            if (!String.IsNullOrEmpty(result.BadRequest))
            {
                return BadRequest(result.BadRequest);
            }
            return Ok(result.ReturnValue);
        }
        public async Task<IActionResult> Register([FromBody] UserForRegistrationDto userForRegistration)
        {
            // A null body or an invalid model state returns a generic 500 problem before any
            // registration work is attempted.
            if (userForRegistration == null || !ModelState.IsValid) return Problem("Bad request");

            var result = await AccountLogicUtils.Register(userForRegistration, _userManager, _config, _validator, _repo, _session, _auditService, _auditHelper);
            // Order matters here: the bad-request flag wins over a problem text. Only when neither
            // is set is the status code chosen by AccountLogicUtils returned, with no body.
            if (result.ReturnValueIsBadrequest) return BadRequest(result.ReturnValue);
            if (!String.IsNullOrEmpty(result.Problem)) return Problem(result.Problem);

            return StatusCode(result.statusCode);
        }

        public IActionResult LogOut()
        {
            // Logout always answers 200; no outcome from this call is inspected.
            AccountLogicUtils.LogOut(_session, _auditHelper);
            return Ok();
        }
        public IActionResult GetAllowedUsernameCharacters()
        {
            var result = AccountLogicUtils.GetAllowedUsernameCharacters(_userManager, _validator, _repo, _auditService, _config);
            // A non-empty Problem text takes priority and becomes a 500 problem; otherwise Message
            // is returned with 200.
            if (!String.IsNullOrEmpty(result.Problem)) return Problem(result.Problem);
            return Ok(result.Message);
        }

        public async Task<IActionResult> CanRegisterRole(string role)
        {
            // A non-empty Problem text becomes a 500 problem; otherwise the Result value is
            // returned with 200. IsSuperadminSetupDone below follows the same mapping.
            var result = await AccountLogicUtils.CanRegisterRole(role, _repo, _userManager, _session, _auditService, _config, _validator);
            if (!String.IsNullOrEmpty(result.Problem)) return Problem(result.Problem);
            return Ok(result.Result);
        }
        public IActionResult IsSuperadminSetupDone()
        {
            var result = AccountLogicUtils.IsSuperadminSetupDone(_repo, _auditService, _config, _validator);
            if (!String.IsNullOrEmpty(result.Problem)) return Problem(result.Problem);
            return Ok(result.Result);
        }
    }
    /// <summary>
    /// Login response model with success and password-change flags plus an optional error message,
    /// token and reset token. LogIn in this file returns the AccountLogicUtils type of the same
    /// name instead.
    /// </summary>
    public sealed class AuthResponseDto
    {
        public bool IsAuthSuccessful { get; set; }
        public bool IsPasswordChangeRequired { get; set; }
        public string? ErrorMessage { get; set; }
        public string? Token { get; set; }
        public string? ResetToken { get; set; }
    }
}
