/*
 * Serves panel endpoints by forwarding to static PanelUtils methods. Actions that take a userToken
 * header first resolve that user's study data through the inherited GetUserStudyData, so
 * selections and study lookups are scoped per user. Import, removal and the full panel listing
 * work on the shared application data, and the file actions also use the base class's
 * userDataPath. Selecting a panel stores it in the study data that GetSelectedPanels later reads
 * back.
 */
using Pelmemex.Blackberry.BusinessLogic;
using Pelmemex.Blackberry.Helpers;
using Pelmemex.Blackberry.Interfaces;
using Pelmemex.Blackberry.Services;
using Pelmemex.Blackberry.ViewModels;
using Microsoft.AspNetCore.Mvc;
using PrilaLix.Logger;

namespace Pelmemex.Blackberry.Controllers
{
    [Route("api/panel/[Action]")]
    [ApiController]
    public class PanelController : DefaultController
    {

        public PanelController(IBlackberryDatabase database, IBlackberryAppData appData, OLoggerBase logger, IAuditServiceFactory auditServiceFactory) : base(database, appData, logger, auditServiceFactory.Create())
        {
        }

        [HttpPost]
        public ActionResult SelectPanel([FromBody] PanelVM panel, [FromHeader] string userToken)
        {
            PanelUtils.SelectPanel(panel, GetUserStudyData(userToken));
            return Ok();
        }

        [HttpGet]
        public ActionResult<IEnumerable<PanelVM>> GetSelectedPanels([FromHeader] string userToken)
        {
            return Ok(PanelUtils.GetSelectedPanels(GetUserStudyData(userToken)));
        }

        [HttpPost]
        public ActionResult ImportPanelDatafile([FromBody] ImportFileData fd)
        {
            // The datafile path comes from the request body and is resolved against the
            // application data and userDataPath; no user token is involved, so the import is not
            // tied to a study.
            PanelUtils.ImportPanelDatafile(fd.FilePath!, appData, userDataPath!);

            return Ok();
        }

        [HttpPost]
        public ActionResult RemovePanelDatafile([FromBody] ImportFileData fd)
        {
            PanelUtils.RemovePanelDatafile(fd.FilePath!, appData, userDataPath!);

            return Ok();
        }

        [HttpGet]
        public ActionResult<PanelVM> GetStudyPanel([FromQuery] string guid, [FromHeader] string userToken)
        {
            // The guid query value picks one panel out of the user's study data.
            return Ok(PanelUtils.GetStudyPanel(guid, GetUserStudyData(userToken)));
        }

        [HttpGet]
        public ActionResult<IEnumerable<PanelVM>> GetAllPanelInfos()
        {
            return Ok(PanelUtils.GetAllPanelInfos(appData));
        }

        [HttpGet]
        public ActionResult<IEnumerable<PanelVM>> GetStudyPanels([FromHeader] string userToken)
        {
            return Ok(PanelUtils.GetStudyPanels(GetUserStudyData(userToken)));
        }
    }
}
