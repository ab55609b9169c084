/*
 * Serves the server-wide HTTP endpoints under api/app: file upload and download, version and
 * capability queries, a ping, log flushing, and license and startup checks. Each action hands its
 * input to a static ServerUtils method and turns the result into an HTTP response. The capability
 * actions pass the appData inherited from DefaultController, and the license and startup actions
 * pass the two config stores injected in the constructor. For results that carry a Problem string,
 * a non-empty Problem becomes a problem response; otherwise the boolean is returned. Exceptions in
 * the file and license actions are caught and turned into responses.
 */
using Pelmemex.Blackberry.BusinessLogic;
using Pelmemex.Blackberry.ConfigStore;
using Pelmemex.Blackberry.Data;
using Pelmemex.Blackberry.Interfaces;
using Pelmemex.Blackberry.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using PrilaLix.Logger;

namespace Pelmemex.Blackberry.Controllers
{
    /// <summary>
    /// The [Action] token makes each method name the last path segment, so both Licenses overloads
    /// share api/app/Licenses and differ only by GET versus POST.
    /// </summary>
    [Route("api/app/[Action]")]
    [ApiController]
    public class ServerController : DefaultController
    {
        private readonly IConfigStore<LicenseConfig> _licenseConfigStore;

        private readonly IConfigStore<DatabaseConfig> _databaseConfigStore;

        /// <summary>
        /// One audit service is created from the factory for each controller instance and handed to
        /// the base class; the two config stores are kept for the license and startup-failure
        /// actions.
        /// </summary>
        public ServerController(IBlackberryDatabase database, IBlackberryAppData appData, OLoggerBase logger, IAuditServiceFactory auditServiceFactory, IConfigStore<LicenseConfig> licenseConfigStore, IConfigStore<DatabaseConfig> databaseConfigStore)
            : base(database, appData, logger, auditServiceFactory.Create())
        {
            this._licenseConfigStore = licenseConfigStore;
            this._databaseConfigStore = databaseConfigStore;
        }


        #region Consts data

        /// <summary>
        /// Body of Downloadfile: FilePath is handed to ServerUtils.Downloadfile, and FileContent
        /// becomes the content type of the returned file.
        /// </summary>
        public class DownloadFileData
        {
            public string FilePath { get; set; }
            public string FileContent { get; set; }
        }

        /// <summary>
        /// Because the action binds this type with [FromHeader], Purpose is read from a request
        /// header named Purpose rather than from the query or the body.
        /// </summary>
        public sealed class LicenseCheckRequestDto
        {
            [FromHeader]
            public string Purpose { get; set; }
        }

        #endregion

        #region Post / Get options


        [HttpPost]
        [DisableRequestSizeLimit]
        public IActionResult UploadFile()
        {
            try
            {
                // Only the first file of the multipart form is read; a form with no files makes
                // this index throw, and the catch turns that into a 500.
                var file = Request.Form.Files[0];
                // A zero-length file gets a 400 before ServerUtils is called at all.
                if ((file != null) && (file.Length > 0))
                {
                    object uploadResult = ServerUtils.UploadFile(file);
                    // ServerUtils signals failure with null, which gives a 400; any other object
                    // is sent back as the 200 body.
                    return (uploadResult == null) ? BadRequest() : Ok(uploadResult);
                }
                return BadRequest();
            }
            catch (Exception e)
            {
                // Interpolating the exception calls its ToString, so both the message and the
                // stack trace go into the 500 body.
                return StatusCode(500, $"Internal server error: {e}");
            }
        }


        [HttpPost]
        public IActionResult Downloadfile([FromBody] DownloadFileData fd)
        {
            try
            {
                byte[] fc = ServerUtils.Downloadfile(fd.FilePath);
                // Null bytes give a 400; otherwise the bytes are returned as a file whose MIME
                // type is whatever the caller sent in FileContent.
                return (fc != null) ? File(fc, fd.FileContent) : BadRequest();
            }
            catch (Exception e)
            {
                return StatusCode(500, $"Internal server error: {e}");
            }
        }

        [HttpGet]
        public ActionResult<string> ServerVersion()
        {
            return Ok(GetVersion());

        }

        /// <summary>
        /// This flag and the two capability answers below come only from appData, not from anything
        /// in the request.
        /// </summary>
        [HttpGet]
        public ActionResult<bool> SupportsOctave()
        {
            return Ok(ServerUtils.SupportsOctave(appData));
        }

        [HttpGet]
        public ActionResult<int> MaxPlatesToShowInHeatmap()
        {
            return Ok(ServerUtils.MaxPlatesToShowInHeatmap(appData));
        }


        [HttpGet]
        public ActionResult<bool> SupportsRnD()
        {
            return Ok(ServerUtils.SupportsRnD(appData));
        }


        [HttpGet]
        public ActionResult<bool> Ping()
        {
            // Always answers 200 with true, so any reply shows that the server is reachable.
            return Ok(true);
        }



        [HttpPost]
        public IActionResult FlushLog()
        {
            _logger.Flush();
            return Ok();
        }

        [HttpGet]
        public ActionResult<bool> HasActiveLicense([FromHeader] LicenseCheckRequestDto licenseCheckReq)
        {
            try
            {
                var result = ServerUtils.HasActiveLicense(licenseCheckReq.Purpose, _licenseConfigStore);
                // A non-empty Problem takes precedence over the boolean, and Problem() without a
                // status code yields 500; thrown exceptions also produce a problem response
                // carrying only their message.
                return (string.IsNullOrEmpty(result.Problem)) ? Ok(result.theBolean) : Problem(result.Problem);

            }
            catch (Exception ex)
            {
                return Problem(ex.Message);
            }
        }



        [HttpGet]
        public ActionResult<ServerUtils.LicenseResponseDto[]> Licenses()
        {
            try
            {
                // The array converts implicitly to ActionResult and is sent back with status 200.
                return ServerUtils.Licenses(_licenseConfigStore);
            }
            catch (Exception ex)
            {
                return Problem(ex.Message);
            }
        }


        [HttpPost]
        public ActionResult<bool> Licenses([FromBody] ServerUtils.LicenseKeyRequestDto license)
        {
            try
            {
                var result = ServerUtils.Licenses(license, _licenseConfigStore);
                return (string.IsNullOrEmpty(result.Problem)) ? Ok(result.theBolean) : Problem(result.Problem);

            }
            catch (Exception ex)
            {
                return Problem(ex.Message);
            }
        }

        [HttpGet]
        public ActionResult<ServerUtils.StartupFailureResponseDto[]> StartupFailures()
        {
            // Unlike the license actions, this call has no try/catch, so an exception from
            // ServerUtils leaves the action unhandled.
            return ServerUtils.StartupFailures(_licenseConfigStore, _databaseConfigStore);
        }

        #endregion

    }

}
