/*
 * Routes database setup requests to DatabaseUtils, passing in access flags worked out here from
 * the caller's role, the stored connection password and whether the EF context is operational. No
 * action carries an Authorize attribute, so the gating rests on those flags. Each action turns a
 * result with a non-empty Problem into a problem response and otherwise returns the result's
 * value.
 */
using EFDataAccessLibrary.Contexts;
using Pelmemex.Blackberry.BusinessLogic;
using Pelmemex.Blackberry.ConfigStore;
using Pelmemex.Blackberry.Data;
using Microsoft.AspNetCore.Mvc;
using static Pelmemex.Blackberry.BusinessLogic.DatabaseUtils;

namespace Pelmemex.Blackberry.Controllers
{
    /// <summary>
    /// The database connection settings. A signed-in Superadmin sees and sets them directly; anyone
    /// else must give the connection (emergency) password once the database works or a password
    /// is stored. Before that (first setup) they are open.
    /// </summary>
    [Route("api/database/[Action]")]
    [ApiController]
    public sealed class DatabaseController : ControllerBase
    {
        private readonly EFContext _efContext;
        private readonly IConfigStore<DatabaseConfig> _dbConfigStore;

        public DatabaseController(EFContext efContext, IConfigStore<DatabaseConfig> dbConfigStore)
        {
            _efContext = efContext;
            _dbConfigStore = dbConfigStore;
        }

        /// <summary>
        /// Taken from the current request's principal, so it is false for an anonymous caller.
        /// </summary>
        private bool IsAuthorized => User.IsInRole("Superadmin");
        /// <summary>
        /// Evaluated on each use from the store's current Data, not cached in the controller.
        /// </summary>
        private bool HasPassword => !string.IsNullOrEmpty(_dbConfigStore.Data.ConnectionPassword);
        /// <summary>
        /// Example: a non-Superadmin with no stored password and a non-operational database is not
        /// masked (first setup); the same caller once a password is stored is masked; a Superadmin
        /// is never masked.
        /// </summary>
        private bool IsMasked => !IsAuthorized && (HasPassword || _efContext.IsOperational);

        private ActionResult FromProblem(string problem, int? statusCode)
        {
            // A null, zero or negative status code falls back to 500; for example 403 is kept and
            // null becomes 500.
            return Problem(problem, statusCode: (statusCode ?? 0) > 0 ? statusCode : 500);
        }

        [HttpGet]
        public ActionResult<int> Status()
        {
            return Ok(DatabaseUtils.Status(_efContext));
        }

        [HttpPost]
        public ActionResult<DbConfigResponseDto> GetConnectionString([FromBody] EmergencyDbConfigRequestDto req)
        {
            // DatabaseUtils gets the flags, the store and the request, and decides whether to
            // reveal the settings; on success its ReturnValue is sent.
            var ret = DatabaseUtils.GetConnectionString(req, HasPassword, IsMasked, _dbConfigStore, IsAuthorized, _efContext.IsOperational);
            return string.IsNullOrEmpty(ret.Problem) ? Ok(ret.ReturnValue) : FromProblem(ret.Problem, ret.StatusCode);
        }

        [HttpPost]
        public async Task<ActionResult<bool>> SetConnectionString([FromBody] DbConfigRequestDto dbConfig)
        {
            var ret = await DatabaseUtils.SetConnectionString(dbConfig, IsMasked, _dbConfigStore, _efContext);
            return string.IsNullOrEmpty(ret.Problem) ? Ok(ret.Result) : FromProblem(ret.Problem, ret.StatusCode);
        }

        [HttpPost]
        public async Task<ActionResult<bool>> TestConnectionString([FromBody] TestDbConnectionRequestDto request)
        {
            // No access flags are passed, and the result is always answered with 200.
            return Ok(await DatabaseUtils.TestConnectionString(request, _efContext));
        }

        [HttpPost]
        public ActionResult<bool> ConnectionPassword([FromBody] ConnectionPasswordRequestDto req)
        {
            // Receives operational and role state directly rather than the masked flag.
            var ret = DatabaseUtils.ConnectionPassword(req, _efContext.IsOperational, IsAuthorized, _dbConfigStore);
            return string.IsNullOrEmpty(ret.Problem) ? Ok(ret.Result) : FromProblem(ret.Problem, ret.StatusCode);
        }

        [HttpPost]
        public async Task<ActionResult<bool>> UpdateDatabase([FromBody] EmergencyDbConfigRequestDto req)
        {
            // Only HasPassword is passed, not the role, so the decision rests on the request and
            // whether a password is stored.
            var ret = await DatabaseUtils.UpdateDatabase(req, HasPassword, _dbConfigStore, _efContext);
            return string.IsNullOrEmpty(ret.Problem) ? Ok(ret.Result) : FromProblem(ret.Problem, ret.StatusCode);
        }

        [HttpPost]
        public async Task<ActionResult<string>> AutoInstallLocalDb([FromBody] EmergencyDbConfigRequestDto req)
        {
            // Success answers with the result's Message string, not a boolean.
            var ret = await DatabaseUtils.AutoInstallLocalDb(req, HasPassword, _dbConfigStore, _efContext);
            return string.IsNullOrEmpty(ret.Problem) ? Ok(ret.Message) : FromProblem(ret.Problem, ret.StatusCode);
        }
    }
}
