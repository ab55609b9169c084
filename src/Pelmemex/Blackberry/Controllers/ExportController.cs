/*
 * Turns export requests into downloadable files. Each action resolves the caller's study data from
 * the userToken header, passes it with the request body to the matching ExportUtils method, and
 * returns the resulting bytes with the content type that ExportUtils reports. The analysis report
 * also receives the server version, the user data path, the audit service, the app data, a fresh
 * metadata object and the audit repository. Both Octave actions check ServerUtils.SupportsOctave
 * first and answer 403 without touching study data when it is off.
 */
using EFDataAccessLibrary.Repositories;
using Pelmemex.Blackberry.BusinessLogic;
using Pelmemex.Blackberry.Helpers;
using Pelmemex.Blackberry.Interfaces;
using Pelmemex.Blackberry.Services;
using Microsoft.AspNetCore.Mvc;
using PrilaLix.Logger;
using static Pelmemex.Blackberry.BusinessLogic.ExportUtils;

namespace Pelmemex.Blackberry.Controllers
{
    /// <summary>
    /// The [Action] token is replaced by the method name, so ExportManifest is reached at POST
    /// api/export/ExportManifest.
    /// </summary>
    [Route("api/export/[Action]")]
    [ApiController]
    public class ExportController : DefaultController
    {
        private readonly AuditHelper _auditHelper;
        private readonly MetaDataFactory _metaDataFactory;
        private readonly AuditRepository _auditRepository;

        /// <summary>
        /// The audit service factory is called once per controller instance, and its product goes
        /// to the base constructor instead of being kept here.
        /// </summary>
        public ExportController(IBlackberryDatabase database, IBlackberryAppData appData, OLoggerBase logger, AuditHelper auditHelper, IAuditServiceFactory auditServiceFactory, MetaDataFactory metaDataFactory, AuditRepository auditRepository) : base(database, appData, logger, auditServiceFactory.Create())
        {
            _auditHelper = auditHelper;
            _metaDataFactory = metaDataFactory;
            _auditRepository = auditRepository;
        }

        [HttpPost]
        public ActionResult ExportData([FromBody] ExportDataSelection fd, [FromHeader] string userToken)
        {
            // The selection is passed by reference, so ExportUtils may replace or change it while
            // building the file.
            var result = ExportUtils.ExportData(ref fd, GetVersion(), GetUserStudyData(userToken), _auditHelper);
            return File(result.FileData, result.FileType);
        }

        [HttpPost]
        public ActionResult ExportManifest([FromBody] ExportManifestFileData fd, [FromHeader] string userToken)
        {
            var result = ExportUtils.ExportManifest(fd, GetUserStudyData(userToken), _auditHelper);
            return File(result.FileData, result.FileType);
        }

        [HttpPost]
        public ActionResult ExportAnalysisReport([FromBody] ExportAnalysisReportData fd, [FromHeader] string userToken)
        {
            // The metadata factory is called on every request, so each report gets its own
            // metadata object.
            var result = ExportUtils.ExportAnalysisReport(fd, GetVersion(), userDataPath, GetUserStudyData(userToken), _auditHelper, _auditService, appData, _metaDataFactory.Create(), _auditRepository);
            return File(result.FileData, result.FileType);
        }

        [HttpPost]
        public ActionResult ExportOctaveData([FromBody] OctaveHelper.ExportOctaveOptions options, [FromHeader] string userToken)
        {
            if (!ServerUtils.SupportsOctave(appData))
            {
                // Problem with statusCode 403 sends a problem-details response that carries this
                // text as its detail.
                return Problem("Octave is not enabled", statusCode: 403);
            }
            var result = ExportUtils.ExportOctaveData(options, GetUserStudyData(userToken), _auditHelper);
            return File(result.FileData, result.FileType);
        }

        [HttpPost]
        public ActionResult ExportOctaveReport([FromBody] OctaveHelper.ExportOctaveOptions options, [FromHeader] string userToken)
        {
            if (!ServerUtils.SupportsOctave(appData))
            {
                return Problem("Octave is not enabled", statusCode: 403);
            }
            var result = ExportUtils.ExportOctaveReport(options, GetUserStudyData(userToken), _auditHelper);
            return File(result.FileData, result.FileType);
        }
    }
}
