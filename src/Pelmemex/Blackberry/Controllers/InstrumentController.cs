/*
 * Serves endpoints for remote instruments: the list of configured hosts, which is kept under the
 * user data path, and live queries against one host. The host-list actions return the list that
 * InstrumentUtils gives back. The query actions get a result with a Problem text and a
 * ReturnObject. An empty or null Problem means success and the object is returned; otherwise
 * ASP.NET Core's Problem response carries the text, with status 500 because none is given. Only
 * fetching a run data file needs the userToken header, to resolve study data.
 */
using Pelmemex.Blackberry.BusinessLogic;
using Pelmemex.Blackberry.Data;
using Pelmemex.Blackberry.Interfaces;
using Pelmemex.Blackberry.Services;
using Microsoft.AspNetCore.Mvc;
using PrilaLix.Logger;

namespace Pelmemex.Blackberry.Controllers
{
    [Route("api/instrument/[Action]")]
    [ApiController]
    public class InstrumentController : DefaultController
    {

        public InstrumentController(IBlackberryDatabase database, IBlackberryAppData appData, OLoggerBase logger, IAuditServiceFactory auditServiceFactory) : base(database, appData, logger, auditServiceFactory.Create())
        {
        }

        /// <summary>
        /// Request body for FetchInstrumentRunDatafile: the instrument host and the run barcode to
        /// fetch.
        /// </summary>
        public class FetchRunDatafileData
        {
            public string Host { get; set; }
            public string Barcode { get; set; }
        }

        [HttpGet]
        public ActionResult<IEnumerable<RemoteInstrumentConfig>> GetRemoteInstrumentHosts()
        {
            return Ok(InstrumentUtils.GetRemoteInstrumentHosts(userDataPath));
        }

        [HttpPost]
        public ActionResult<List<RemoteInstrumentConfig>> AddRemoteHost([FromBody] RemoteInstrumentConfig bm)
        {
            return Ok(InstrumentUtils.AddRemoteHost(userDataPath, bm));
        }

        [HttpPost]
        public ActionResult<List<RemoteInstrumentConfig>> RemoveRemoteHost([FromBody] RemoteInstrumentConfig bm)
        {
            return Ok(InstrumentUtils.RemoveRemoteHost(userDataPath, bm));
        }

        [HttpPost]
        public ActionResult<RemoteInstrumentConfig> UpdateInstrumentStatus([FromBody] RemoteInstrumentConfig bm)
        {
            var ret = InstrumentUtils.UpdateInstrumentStatus(bm);
            // The reply is chosen by the Problem text alone, so a success with a null ReturnObject
            // still returns 200.
            return string.IsNullOrEmpty(ret.Problem) ? Ok(ret.ReturnObject) : Problem(ret.Problem);
        }

        [HttpPost]
        public ActionResult FetchInstrumentRunDatafile([FromBody] FetchRunDatafileData data, [FromHeader] string userToken)
        {
            // Study data resolved from the token is passed to InstrumentUtils along with the host
            // and barcode taken from the body.
            var ret = InstrumentUtils.FetchInstrumentRunDatafile(data.Host, data.Barcode, GetUserStudyData(userToken));
            return string.IsNullOrEmpty(ret.Problem) ? Ok(ret.ReturnObject) : Problem(ret.Problem);
        }

        [HttpPost]
        public ActionResult GetInstrumentScreenshot([FromBody] RemoteInstrumentConfig bm)
        {
            var ret = InstrumentUtils.GetInstrumentScreenshot(bm);
            // The cast requires ReturnObject to be a byte array on success, and anything else
            // throws InvalidCastException. The bytes are sent as a JPEG file.
            return string.IsNullOrEmpty(ret.Problem) ? File((byte[])ret.ReturnObject, "image/jpeg") : Problem(ret.Problem);
        }

        [HttpPost]
        public ActionResult GetInstrumentRunData([FromBody] RemoteInstrumentConfig bm)
        {
            var ret = InstrumentUtils.GetInstrumentRunData(bm);
            return string.IsNullOrEmpty(ret.Problem) ? Ok(ret.ReturnObject) : Problem(ret.Problem);
        }
    }
}
