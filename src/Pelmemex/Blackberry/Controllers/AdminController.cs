/*
 * Provides admin endpoints for listing and updating users, listing roles, and asking whether the
 * signed-in user may edit, reset, disable or change the role of another account. AdminController
 * builds an AdminControllerLogic only when the repository and audit service exist and the session
 * holds an authenticated user. Otherwise each action reports the unavailable problem, except
 * GetCurrentUser, which returns an empty user. AdminControllerLogic passes the captured current
 * user, repository, user manager, audit service and session to the matching AdminLogicUtils
 * method. It then turns the BadRequest, Problem and value fields of the result into 400, 500 or
 * 200.
 */
using AuditService = Pelmemex.Blackberry.Services.AuditService;
using EFDataAccessLibrary.Models;
using EFDataAccessLibrary.Repositories;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Identity;
using Pelmemex.Blackberry.Services;
using AuthenticationLibrary.Session;
using Pelmemex.Blackberry.BusinessLogic;
using Pelmemex.Blackberry.Helpers;
using Microsoft.AspNetCore.Authorization;

namespace Pelmemex.Blackberry.Controllers
{
    [Route("api/[controller]/[action]")]
    [ApiController]
    public sealed class AdminController : ControllerBase
    {
        readonly AdminControllerLogic? _controller;
        /// <summary>
        /// ProblemDetails message used when _controller is null. It names missing dependencies, but
        /// an unauthenticated session also leaves _controller null.
        /// </summary>
        static readonly string unavailable = "Admin service unavailable due to missing dependencies. Check that the database is available.";
        public AdminController(
            UserRepositoryFactory userRepositoryFactory, IUserSession session, UserManager<P11User> userManager, IAuditServiceFactory auditServiceFactory
            )
        {
            UserRepository? repo = userRepositoryFactory.Create();
            AuditService auditService = auditServiceFactory.Create();
            // The authenticated-session test is part of the dependency check, so a request without
            // a signed-in user gets the unavailable problem even when the database is reachable.
            // The CurrentUser checked here is the value that AdminControllerLogic captures.
            if (repo != null && auditService != null && session.CurrentUser != null && session.Status == AuthenticationLibrary.Session.Status.Authenticated)
            {
                _controller = new AdminControllerLogic(repo, session, userManager, auditService);
            }
        }
        [HttpGet]
        [Authorize(Roles = "Admin,Superadmin")]
        public IActionResult GetUsers()
        {
            if (_controller == null)
            {
                return Problem(unavailable);
            }
            return _controller.GetUsers();
        }
        [HttpGet]
        public IActionResult GetCurrentUser()
        {
            // With no logic object, the response is 200 with a default UserWithRole instead of a
            // problem. This endpoint has no Authorize attribute, so anonymous callers reach it.
            if (_controller == null) return Ok(new UserWithRole());
            return _controller.GetCurrentUser();
        }

        [HttpPost]
        [Authorize(Roles = "Admin,Superadmin")]
        public Task<IActionResult> UpdateUser([FromBody] UserWithRole updatedUser)
        {
            if (_controller == null)
            {
                return Task.FromResult<IActionResult>(Problem(unavailable));
            }

            return _controller.UpdateUser(updatedUser);
        }

        [HttpGet]
        [Authorize]
        public IActionResult GetRoles()
        {
            if (_controller == null)
            {
                return Problem(unavailable);
            }
            return _controller.GetRoles();
        }

        /// <summary>
        /// Any authenticated user may ask this; the permission decision itself comes from
        /// AdminLogicUtils.CanEditUserInfo, using the caller captured in the logic object.
        /// </summary>
        [HttpGet]
        [Authorize]
        public IActionResult CanEditUserInfo(string email)
        {
            if (_controller == null)
            {
                return Problem(unavailable);
            }
            return _controller.CanEditUserInfo(email);
        }
        /// <summary>
        /// Unlike CanEditUserInfo, CanDisableUser and CanSetRole, this check is limited to Admin
        /// and Superadmin by its attribute.
        /// </summary>
        [HttpGet]
        [Authorize(Roles = "Admin,Superadmin")]
        public IActionResult CanResetPassword(string email)
        {
            if (_controller == null)
            {
                return Problem(unavailable);
            }
            return _controller.CanResetPassword(email);
        }
        [HttpGet]
        [Authorize]
        public IActionResult CanDisableUser(string email)
        {
            if (_controller == null)
            {
                return Problem(unavailable);
            }
            return _controller.CanDisableUser(email);
        }
        [HttpGet]
        [Authorize]
        public IActionResult CanSetRole(string email, string role)
        {
            if (_controller == null)
            {
                return Problem(unavailable);
            }
            return _controller.CanSetRole(email, role);
        }
    }

    /// <summary>
    /// Non-public ControllerBase subclass used for its result helpers; AdminController creates it
    /// only after confirming an authenticated session.
    /// </summary>
    sealed class AdminControllerLogic : ControllerBase
    {
        readonly UserRepository _repo;
        readonly IUserSession _session;
        /// <summary>
        /// Snapshot of session.CurrentUser taken at construction; AdminController constructs this
        /// class only when that value is non-null. It is the acting user passed to GetCurrentUser,
        /// UpdateUser and each Can* check.
        /// </summary>
        readonly IP11User? _currentUser;
        readonly UserManager<P11User> _userManager;
        readonly AuditService _auditService;

        public AdminControllerLogic(
            UserRepository repo, 
            IUserSession session, UserManager<P11User> userManager, AuditService auditService)
        {
            _repo = repo;
            _session = session;
            _currentUser = session.CurrentUser;
            _userManager = userManager;
            _auditService = auditService;
        }

        public IActionResult GetUsers()
        {
            var result = AdminLogicUtils.GetUsers(_repo, _auditService, _session);

            // A non-empty Problem text wins; otherwise ReturnValue is returned with 200. GetRoles
            // uses the same mapping.
            if(!String.IsNullOrEmpty(result.Problem)) return Problem(result.Problem);

            return Ok(result.ReturnValue);
        }
        public IActionResult GetCurrentUser()
        {
            var result = AdminLogicUtils.GetCurrentUser(_currentUser, _repo, _userManager, _auditService, _session);
            if (!String.IsNullOrEmpty(result.Problem)) return Problem(result.Problem);

            return Ok(result.ReturnValue);
        }

        public async Task<IActionResult> UpdateUser(UserWithRole updatedUser)
        {
            var result = await AdminLogicUtils.UpdateUser(updatedUser, _currentUser, _repo, _userManager, _auditService, _session);
            // The BadRequest text is checked before Problem, so when both are set the caller sees
            // 400. Success returns 200 with no body.
            if (!String.IsNullOrEmpty(result.BadRequest)) return BadRequest(result.BadRequest);
            if (!String.IsNullOrEmpty(result.Problem)) return Problem(result.Problem);
            
            return Ok();
        }
        public IActionResult GetRoles()
        {
            var result = AdminLogicUtils.GetRoles(_repo, _auditService, _session);
            if (!String.IsNullOrEmpty(result.Problem)) return Problem(result.Problem);
            return Ok(result.ReturnValue);
        }

        public IActionResult CanEditUserInfo(string email)
        {
            // The Can* methods share one mapping: BadRequest text gives 400, Problem text gives
            // 500, and otherwise Result is returned with 200.
            var result = AdminLogicUtils.CanEditUserInfo(_currentUser, email, _repo, _userManager, _auditService, _session);
            if (!String.IsNullOrEmpty(result.BadRequest)) return BadRequest(result.BadRequest);
            if (!String.IsNullOrEmpty(result.Problem)) return Problem(result.Problem);
            return Ok(result.Result);
        }

        public IActionResult CanResetPassword(string email)
        {
            var result = AdminLogicUtils.CanResetPassword(_currentUser, email, _repo, _userManager, _auditService, _session);
            if (!String.IsNullOrEmpty(result.BadRequest)) return BadRequest(result.BadRequest);
            if (!String.IsNullOrEmpty(result.Problem)) return Problem(result.Problem);
            return Ok(result.Result);
        }

        public IActionResult CanDisableUser(string email)
        {
            var result = AdminLogicUtils.CanDisableUser(_currentUser, email, _repo, _userManager, _auditService, _session);
            if (!String.IsNullOrEmpty(result.BadRequest)) return BadRequest(result.BadRequest);
            if (!String.IsNullOrEmpty(result.Problem)) return Problem(result.Problem);
            return Ok(result.Result);
        }
        public IActionResult CanSetRole(string email, string role)
        {
            var result = AdminLogicUtils.CanSetRole(_currentUser, email, role, _repo, _userManager, _auditService, _session);
            if (!String.IsNullOrEmpty(result.BadRequest)) return BadRequest(result.BadRequest);
            if (!String.IsNullOrEmpty(result.Problem)) return Problem(result.Problem);
            return Ok(result.Result);
        }
    }
}
