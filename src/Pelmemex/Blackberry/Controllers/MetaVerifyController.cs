/*
 * Accepts a string payload by POST and runs it through MetaVerifyUtils.Submit with a metadata
 * export service and the audit service set up by the base class. The returned string goes back
 * wrapped in the same SubmitData shape.
 */
using Pelmemex.Blackberry.BusinessLogic;
using Pelmemex.Blackberry.Helpers;
using Pelmemex.Blackberry.Interfaces;
using Pelmemex.Blackberry.Services;
using Microsoft.AspNetCore.Mvc;
using PrilaLix.Logger;

namespace Pelmemex.Blackberry.Controllers
{
    [Route("api/metaverify/[action]")]
    [ApiController]
    public class MetaVerifyController : DefaultController
    {
        private readonly MetaDataExportService _metaDataExportService;

        public MetaVerifyController(IBlackberryDatabase database, IBlackberryAppData appData, OLoggerBase logger, IAuditServiceFactory auditServiceFactory, MetaDataFactory metaDataFactory) : base(database, appData, logger, auditServiceFactory.Create())
        {
            _metaDataExportService = metaDataFactory.Create();
        }

        /// <summary>
        /// Serves as both request and response body, so clients read the result from the same Data
        /// property they sent.
        /// </summary>
        public class SubmitData
        {
            public string? Data { get; set; }
        }
        [HttpPost]
        public IActionResult Submit([FromBody] SubmitData submitData)
        {

            return Ok(new SubmitData { Data = MetaVerifyUtils.Submit(submitData.Data!, _metaDataExportService, _auditService) });
        }
    }
}
