using EFDataAccessLibrary.Repositories;
using Pelmemex.Blackberry.BusinessLogic;
using Pelmemex.Blackberry.Interfaces;
using Microsoft.AspNetCore.Mvc;
using PrilaLix.Logger;
using AuditService = Pelmemex.Blackberry.Services.AuditService;

namespace Pelmemex.Blackberry.Controllers
{
    /// <summary>
    /// Holds the wired dependencies and maps results from AuditLogicUtils onto HTTP responses. It
    /// is not routed itself and is only constructed by AuditController, once an audit service
    /// exists.
    /// </summary>
    sealed class AuditControllerLogic : ControllerBase
    {
        readonly IBlackberryDatabase _database;
        readonly IBlackberryAppData _appData;
        readonly OLoggerBase _logger;
        readonly AuditRepository _repo;
        readonly AuditService _auditService;

        public AuditControllerLogic(IBlackberryDatabase database, IBlackberryAppData appData, OLoggerBase logger, AuditRepository repo, AuditService auditService)
        {
            _database = database;
            _appData = appData;
            _logger = logger;
            _repo = repo;
            _auditService = auditService;
        }

        public IActionResult GetAudit(Filters filters)
        {
            var result = AuditLogicUtils.GetAudit(filters, _repo, _auditService);
            if (!String.IsNullOrEmpty(result.Problem)) return Problem(result.Problem);
            return Ok(result.ReturnValue);
        }

        /// <summary>
        /// The short id of the open study of the user the token names; empty when no study is open.
        /// </summary>
        public IActionResult GetCurrentStudyId(string userToken)
        {
            var result = AuditLogicUtils.GetCurrentStudyId(_database.GetUserStudyData(userToken), _auditService);
            if (!String.IsNullOrEmpty(result.Problem)) return Problem(result.Problem);
            return Ok(result.Message);
        }

        /// <summary>
        /// The names of the audit event types, the values the AuditEventTypes filter takes.
        /// </summary>
        public IActionResult EventTypes()
        {
            return Ok(Enum.GetNames(typeof(AuditEntryEventType)));
        }

        /// <summary>
        /// Writes the filtered entries as a signed CSV and answers the path of the file.
        /// </summary>
        public async Task<IActionResult> ExportToFile(ExportAuditLogDto body)
        {
            var result = await AuditLogicUtils.ExportToFile(body, _repo, _auditService);
            if (!String.IsNullOrEmpty(result.Problem)) return Problem(result.Problem);
            return Ok(result.Message);
        }
    }
}
