/*
 * Serves QC control endpoints by forwarding to static QCControlUtils methods, in the same layout
 * as the panel controller. Datafile import and removal, and both catalogue listings, use the
 * shared application data and the base class's userDataPath. The per-study lookups resolve the
 * caller's study data from the userToken header.
 */
using Pelmemex.Blackberry.BusinessLogic;
using Pelmemex.Blackberry.Interfaces;
using Pelmemex.Blackberry.Services;
using Pelmemex.Blackberry.ViewModels;
using Microsoft.AspNetCore.Mvc;
using PrilaLix.Logger;

namespace Pelmemex.Blackberry.Controllers
{
    [Route("api/qccontrol/[Action]")]
    [ApiController]
    public class QCControlController : DefaultController
    {

        public QCControlController(IBlackberryDatabase database, IBlackberryAppData appData, OLoggerBase logger, IAuditServiceFactory auditServiceFactory) : base(database, appData, logger, auditServiceFactory.Create())
        {
        }

        [HttpPost]
        public ActionResult ImportQCControlDatafile([FromBody] ImportFileData fd)
        {
            // QCControlUtils takes userDataPath before appData, the reverse of the PanelUtils file
            // methods, so keep the argument order when editing either one.
            QCControlUtils.ImportQCControlDatafile(fd.FilePath!, userDataPath!, appData);

            return Ok();
        }

        [HttpPost]
        public ActionResult RemoveQCControlDatafile([FromBody] ImportFileData fd)
        {
            QCControlUtils.RemoveQCControlDatafile(fd.FilePath!, userDataPath!, appData);

            return Ok();
        }

        [HttpGet]
        public ActionResult<QCControlVM> GetStudyQCControl([FromQuery] string guid, [FromHeader] string userToken)
        {
            return Ok(QCControlUtils.GetStudyQCControl(guid, GetUserStudyData(userToken)));
        }

        [HttpGet]
        public ActionResult<IEnumerable<QCControlVM>> GetQCControlInfos()
        {
            return Ok(QCControlUtils.GetQCControlInfos(appData));
        }
        /// <summary>
        /// Reads the same application data as GetQCControlInfos but through a separate
        /// QCControlUtils method; neither needs a user token.
        /// </summary>
        [HttpGet]
        public ActionResult<IEnumerable<QCControlVM>> GetValidQCControlInfos()
        {
            return Ok(QCControlUtils.GetValidQCControlInfos(appData));
        }

        [HttpGet]
        public ActionResult<IEnumerable<QCControlVM>> GetStudyQCControls([FromHeader] string userToken)
        {
            var studyData = GetUserStudyData(userToken);
            return Ok(QCControlUtils.GetStudyQCControls(GetUserStudyData(userToken)));
        }

    }
}
