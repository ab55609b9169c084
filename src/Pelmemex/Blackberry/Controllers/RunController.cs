/*
 * Serves run, sample and datafile endpoints by forwarding to static PlateUtils methods. Every
 * action that takes a userToken header resolves that user's study data through the inherited
 * GetUserStudyData, so runs and samples are read and changed within one user's study. Actions that
 * alter runs or samples also receive the injected AuditHelper, and the type, template, manifest,
 * run update and preload calls also get the shared application data. Only SetIncludeQCSamples and
 * PreloadRunDatafile turn a returned problem text into an error response.
 */
using Pelmemex.Blackberry.BusinessLogic;
using Pelmemex.Blackberry.Helpers;
using Pelmemex.Blackberry.Interfaces;
using Pelmemex.Blackberry.Services;
using Pelmemex.Blackberry.ViewModels;
using Microsoft.AspNetCore.Mvc;
using PrilaLix.Import;
using PrilaLix.Logger;
using static Pelmemex.Blackberry.BusinessLogic.PlateUtils;

namespace Pelmemex.Blackberry.Controllers
{
    [Route("api/run/[Action]")]
    [ApiController]
    public class RunController : DefaultController
    {
        /// <summary>
        /// Injected directly, separately from the audit service the factory creates for the base
        /// class, and passed to the PlateUtils calls that alter runs or samples.
        /// </summary>
        private readonly AuditHelper _auditHelper;

        public RunController(IBlackberryDatabase database, IBlackberryAppData appData, OLoggerBase logger, AuditHelper auditHelper, IAuditServiceFactory auditServiceFactory) : base(database, appData, logger, auditServiceFactory.Create())
        {
            _auditHelper = auditHelper;
        }

        [HttpPost]
        public ActionResult SelectRun([FromBody] RunData pd, [FromHeader] string userToken)
        {
            PlateUtils.SelectRun(pd, GetUserStudyData(userToken));
            return Ok();
        }

        [HttpPost]
        public ActionResult<RunVM> UpdateRun([FromBody] RunData data, [FromHeader] string userToken)
        {
            // Whatever PlateUtils.UpdateRun returns is handed back as is, without the Ok wrapper
            // the other actions use.
            return PlateUtils.UpdateRun(data, GetUserStudyData(userToken), _auditHelper, appData);
        }

        [HttpGet]
        public ActionResult<IEnumerable<RunVM>> GetCurrentRuns([FromHeader] string userToken)
        {
            return Ok(PlateUtils.GetCurrentRuns(GetUserStudyData(userToken)));
        }

        [HttpGet]
        public ActionResult<IEnumerable<RunVM>> GetCurrentRunPages([FromQuery] int startIndex, [FromHeader] string userToken)
        {
            // startIndex marks where the requested page of runs begins; if the query omits it,
            // model binding leaves it at 0.
            return Ok(PlateUtils.GetCurrentRunPages(startIndex, GetUserStudyData(userToken)));
        }

        [HttpGet]
        public ActionResult<RunVM> GetRunResults([FromQuery] string guid, [FromHeader] string userToken)
        {
            return Ok(PlateUtils.GetRunResults(guid, GetUserStudyData(userToken)));
        }
        [HttpGet]
        public ActionResult<IEnumerable<RunVM>> GetCurrentRunsNoSamples([FromHeader] string userToken)
        {
            return Ok(PlateUtils.GetCurrentRunsNoSamples(GetUserStudyData(userToken)));
        }

        [HttpGet]
        public ActionResult<SampleVM> GetRunSamples([FromQuery] string runName, [FromHeader] string userToken)
        {
            return Ok(PlateUtils.GetRunSamples(runName, GetUserStudyData(userToken)));
        }


        /// <summary>
        /// This action and the next three mark failures at different levels (run, samples,
        /// datapoints and assays), and each answers Ok once the PlateUtils call returns.
        /// </summary>
        [HttpPost]
        public ActionResult SetFailedRun([FromBody] SampleStatusData data, [FromHeader] string userToken)
        {
            PlateUtils.SetFailedRun(data, GetUserStudyData(userToken), _auditHelper);
            return Ok();
        }

        [HttpPost]
        public ActionResult SetFailedSamples([FromBody] SampleStatusData data, [FromHeader] string userToken)
        {
            PlateUtils.SetFailedSamples(data, GetUserStudyData(userToken), _auditHelper);
            return Ok();
        }

        [HttpPost]
        public ActionResult SetFailedDatapoints([FromBody] SampleStatusData data, [FromHeader] string userToken)
        {
            PlateUtils.SetFailedDatapoints(data, GetUserStudyData(userToken), _auditHelper);
            return Ok();
        }

        [HttpPost]
        public ActionResult SetFailedAssays([FromBody] SampleStatusData data, [FromHeader] string userToken)
        {
            PlateUtils.SetFailedAssays(data, GetUserStudyData(userToken), _auditHelper);
            return Ok();
        }

        [HttpPost]
        public ActionResult SetIncludeQCSamples([FromBody] SampleStatusData data, [FromHeader] string userToken)
        {
            var ret = PlateUtils.SetIncludeQCSamples(data, GetUserStudyData(userToken), _auditHelper);
            // A null or empty string means the change was applied. Any other text goes through
            // Problem without a status code, which ASP.NET Core reports as 500 rather than the 400
            // used by IntegrityController.
            if(string.IsNullOrEmpty(ret))
                return Ok();
            else
                return Problem(ret);
        }


        /// <summary>
        /// Unlike the sample type, template and manifest changes below, this update does not
        /// receive the application data.
        /// </summary>
        [HttpPost]
        public ActionResult UpdateSampleData([FromBody] SampleUpdateData data, [FromHeader] string userToken)
        {
            PlateUtils.UpdateSampleData(data, GetUserStudyData(userToken), _auditHelper);
            return Ok();
        }

        public ActionResult ChangeSampleType([FromBody] SampleTypeChangeData data, [FromHeader] string userToken)
        {
            PlateUtils.ChangeSampleType(data, GetUserStudyData(userToken), _auditHelper, appData);
            return Ok();
        }
        [HttpPost]
        public ActionResult ChangeSampleTypeTemplate([FromBody] SampleTemplateChangeData data, [FromHeader] string userToken)
        {
            PlateUtils.ChangeSampleTypeTemplate(data, GetUserStudyData(userToken), _auditHelper, appData);
            return Ok();
        }
        [HttpPost]
        public ActionResult ChangeSampleManifest([FromBody] SampleTemplateChangeData data, [FromHeader] string userToken)
        {
            PlateUtils.ChangeSampleManifest(data, GetUserStudyData(userToken), _auditHelper, appData);
            return Ok();
        }

        [HttpPost]
        public ActionResult<List<BiomarkCSVFilePreloadInfo>> PreloadRunDatafile([FromBody] ImportFileData data, [FromHeader]  string userToken)
        {
            // integrityPassword comes from the base class and is passed along with the user's
            // study data and the application data. The preload infos are returned only when
            // ret.Problem is null or empty; otherwise its text goes to Problem with the default
            // status.
            var ret=  PlateUtils.PreloadRunDatafile(data.FilePath!, GetUserStudyData(userToken), integrityPassword, appData);
            if (string.IsNullOrEmpty(ret.Problem))
                return Ok(ret.PreLoadInfos);
            else
                return Problem(ret.Problem);
        }


    }
}
