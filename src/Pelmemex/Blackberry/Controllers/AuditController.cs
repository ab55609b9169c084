/*
 * Exposes audit endpoints for querying the audit log with filters, reading the current study id,
 * listing event types and exporting the log to a file. Every endpoint here requires an
 * authenticated user. The controller forwards each call to an AuditControllerLogic built from the
 * injected database, app data, logger, audit repository and a factory-made audit service.
 */
using AuthenticationLibrary.Session;
using EFDataAccessLibrary.Repositories;
using Pelmemex.Blackberry.Interfaces;
using Pelmemex.Blackberry.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using AuditService = Pelmemex.Blackberry.Services.AuditService;

namespace Pelmemex.Blackberry.Controllers
{
    [Route("api/[controller]/[action]")]
    [ApiController]
    public sealed class AuditController : ControllerBase
    {
        readonly AuditControllerLogic? _controller;

        static readonly string unavailable = "Audit service unavailable due to missing dependencies. Check that the database is available.";

        public AuditController(IBlackberryDatabase database, IBlackberryAppData appData, PrilaLix.Logger.OLoggerBase logger,
            AuditRepository repo, IAuditServiceFactory auditServiceFactory)
        {
            var auditService = auditServiceFactory.Create();
            // Only the factory-made audit service is checked here. When it is null, every action
            // returns the unavailable problem with status 500.
            if (auditService is not null)
            {
                _controller = new AuditControllerLogic(database, appData, logger, repo, auditService);
            }
        }

        [HttpGet]
        [Authorize]
        public IActionResult GetAudit([FromQuery] Filters filters)
        {
            if (_controller == null)
            {
                return Problem(unavailable);
            }
            return _controller.GetAudit(filters);
        }
        /// <summary>
        /// The token is bound from a request header named after the parameter, userToken, in
        /// addition to the authentication the attribute requires.
        /// </summary>
        [HttpGet]
        [Authorize]
        public IActionResult GetCurrentStudyId([FromHeader] string userToken)
        {
            if (_controller == null)
            {
                return Problem(unavailable);
            }
            return _controller.GetCurrentStudyId(userToken);
        }
        [HttpGet]
        [Authorize]
        public IActionResult EventTypes()
        {
            if (_controller == null)
            {
                return Problem(unavailable);
            }
            return _controller.EventTypes();
        }
        /// <summary>
        /// Export options come from the JSON body. When the logic object is missing, the action
        /// returns a completed task that holds the problem result.
        /// </summary>
        [HttpPost]
        [Authorize]
        public Task<IActionResult> ExportToFile([FromBody] ExportAuditLogDto body)
        {
            if (_controller == null)
            {
                return Task.FromResult<IActionResult>(Problem(unavailable));
            }
            return _controller.ExportToFile(body);
        }
    }
}
