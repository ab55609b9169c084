/*
 * Reads and writes per-user preference data under api/user/{action}: certificate name and logo,
 * the MRU list, export settings, user options, interface options and study options. Every action
 * passes the inherited userDataPath, plus the request body for writes, to a static UserUtil method
 * and returns that method's result with a 200. No action reads a header or token, so which stored
 * data is touched depends only on userDataPath. Each save answers with UserUtil's result, typed
 * like the matching get, so the client can replace its copy without fetching again.
 */
using Microsoft.AspNetCore.Mvc;
using Pelmemex.Blackberry.Interfaces;
using Pelmemex.Blackberry.Services;
using Microsoft.AspNetCore.Hosting;
using System.IO;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Configuration;
using System.Data.SqlClient;
using PrilaLix.Logger;
using ElectronNET.API;
using ElectronNET.API.Entities;
using System.Runtime.Loader;
using Microsoft.AspNetCore.Http;
using System.Drawing.Imaging;
using Microsoft.AspNetCore.Http.Features;
using Pelmemex.Blackberry.BusinessLogic;
using PrilaLix;
using Pelmemex.Blackberry.Data;

namespace Pelmemex.Blackberry.Controllers
{
  [Route("api/user/[Action]")]
  [ApiController]
  public class UserController : DefaultController
  {
    /// <summary>
    /// This is the same base wiring as the template controller: the database, shared appData,
    /// logger and a fresh audit service are handed to DefaultController.
    /// </summary>
    public UserController( IBlackberryDatabase database, IBlackberryAppData appData, OLoggerBase logger, IAuditServiceFactory auditServiceFactory )
      : base(database, appData, logger, auditServiceFactory.Create())
    { }

    [HttpGet]
    public ActionResult<UserCustomCertificate> GetUserCertificateConfig()
    {
      // The action is named GetUserCertificateConfig but calls
      // UserUtil.GetUserCertificationConfig. The route follows the action name, so renaming the
      // action would change its URL.
      return Ok(Pelmemex.Blackberry.BusinessLogic.UserUtil.GetUserCertificationConfig(userDataPath));
    }

    [HttpPost]
    public ActionResult<UserCustomCertificate> SetUserCertificateName([FromBody] UserCustomCertificate fd)
    {
      // The name and logo endpoints both receive the whole UserCustomCertificate, and UserUtil
      // decides which field each one applies.
      return Ok(Pelmemex.Blackberry.BusinessLogic.UserUtil.SetUserCertificateName(userDataPath, fd));
    }

    [HttpPost]
    public ActionResult<UserCustomCertificate> SetUserCertificateLogo([FromBody] UserCustomCertificate fd)
    {
      return Ok(Pelmemex.Blackberry.BusinessLogic.UserUtil.SetUserCertificateLogo(userDataPath, fd));
    }

    [HttpGet]
    public ActionResult<Pelmemex.Blackberry.Data.MRU[]> GetUserMRU()
    {
      return Ok(Pelmemex.Blackberry.BusinessLogic.UserUtil.GetUserMRU(userDataPath));
    }

    [HttpPost]
    public ActionResult<Pelmemex.Blackberry.Data.MRU[]> SaveUserMRU([FromBody] Pelmemex.Blackberry.Data.MRU[] mrus)
    {
      // The whole array arrives in one body. Under [ApiController], a body that fails to bind is
      // answered with a 400 before this method runs.
      return Ok(Pelmemex.Blackberry.BusinessLogic.UserUtil.SaveUserMRU(userDataPath, mrus));
    }

    [HttpGet]
    public ActionResult<ExportDataSettings> GetUserExportSettings()
    {
      return Ok(Pelmemex.Blackberry.BusinessLogic.UserUtil.GetUserExportSettings(userDataPath));
    }

    [HttpPost]
    public ActionResult<ExportDataSettings> SaveUserExportSettings([FromBody] ExportDataSettings settings)
    {
      return Ok(Pelmemex.Blackberry.BusinessLogic.UserUtil.SaveUserExportSettings(userDataPath, settings));
    }

    [HttpGet]
    public ActionResult<UserOptions> GetUserOptions()
    {
      return Ok(Pelmemex.Blackberry.BusinessLogic.UserUtil.GetUserOptions(userDataPath));
    }

    [HttpPost]
    public ActionResult<UserOptions> SaveUserOptions([FromBody] UserOptions settings)
    {
      return Ok(Pelmemex.Blackberry.BusinessLogic.UserUtil.SaveUserOptions(userDataPath, settings));
    }

    [HttpGet]
    public ActionResult<InterfaceOptions> GetInterfaceOptions()
    {
      return Ok(Pelmemex.Blackberry.BusinessLogic.UserUtil.GetInterfaceOptions(userDataPath));
    }

    [HttpPost]
    public ActionResult<InterfaceOptions> SaveInterfaceOptions([FromBody] InterfaceOptions settings)
    {
      return Ok(Pelmemex.Blackberry.BusinessLogic.UserUtil.SaveInterfaceOptions(userDataPath, settings));
    }

    [HttpGet]
    public ActionResult<StudyOptions> GetStudyOptions()
    {
      return Ok(Pelmemex.Blackberry.BusinessLogic.UserUtil.GetStudyOptions(userDataPath));
    }

    [HttpPost]
    public ActionResult<StudyOptions> SaveStudyOptions([FromBody] StudyOptions settings)
    {
      return Ok(Pelmemex.Blackberry.BusinessLogic.UserUtil.SaveStudyOptions(userDataPath, settings));
    }

  }

}
