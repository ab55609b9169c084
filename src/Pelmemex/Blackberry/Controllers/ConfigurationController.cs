/*
 * Serves reading and setting of the password policy over HTTP. The constructor keeps the
 * repository and an audit service only when the EF context reports it is operational, and each
 * action answers with the unavailable problem when they are missing. Reading needs any signed-in
 * user; writing needs the Superadmin role and hands the work, and the audit service, to
 * ConfigurationLogicUtils.
 */
using EFDataAccessLibrary.Contexts;
using EFDataAccessLibrary.Repositories;
using Pelmemex.Blackberry.BusinessLogic;
using Pelmemex.Blackberry.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using AuditService = Pelmemex.Blackberry.Services.AuditService;

namespace Pelmemex.Blackberry.Controllers
{
    /// <summary>
    /// The password policy; it lives in the database, so it is there only while the database is
    /// operational (active "Data integrity" licence).
    /// </summary>
    [Route("api/configuration/[action]")]
    [ApiController]
    public sealed class ConfigurationController : ControllerBase
    {
        /// <summary>
        /// Null when the context was not operational at construction, so a null check on it stands
        /// for the database being usable.
        /// </summary>
        readonly ConfigurationRepository? _repo;
        readonly AuditService? _auditService;
        static readonly string unavailable = "Configuration service unavailable due to missing dependencies. Check that the database is available.";

        public ConfigurationController(EFContext efContext, ConfigurationRepository repo, IAuditServiceFactory auditServiceFactory)
        {
            // The factory is called only here, so no audit service is created while the database
            // is down.
            if (efContext.IsOperational)
            {
                _repo = repo;
                _auditService = auditServiceFactory.Create();
            }
        }

        [HttpGet]
        [Authorize]
        public ActionResult<ConfigurationDto> GetConfig()
        {
            if (_repo == null)
            {
                return Problem(unavailable);
            }
            return Ok(ConfigurationLogicUtils.GetConfig(_repo));
        }

        [HttpPost]
        [Authorize(Roles = "Superadmin")]
        public IActionResult SetConfig([FromBody] ConfigurationDto config)
        {
            // Setting also needs the audit service, since ConfigurationLogicUtils.SetConfig takes
            // it.
            if (_repo == null || _auditService == null)
            {
                return Problem(unavailable);
            }
            var problem = ConfigurationLogicUtils.SetConfig(config, _repo, _auditService);
            // An empty problem text means success with no body; any other text is returned as a
            // 400 problem carrying that text.
            return string.IsNullOrEmpty(problem) ? Ok() : Problem(problem, statusCode: 400);
        }
    }
}
