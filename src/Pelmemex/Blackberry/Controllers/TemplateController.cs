/*
 * Exposes sample-template operations under api/template/{action}, where each action passes its
 * input to a static TemplateUtils method along with the shared appData. Listing, creating, saving,
 * deleting and importing templates use the inherited userDataPath, while SaveSampleTemplateFile
 * uses configDataPath instead. The two file-producing actions wrap the utility's result in a file
 * response with a fixed content type. Only the export action reads the caller's userToken header
 * and takes a lock.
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
using PrilaLix.Import;

namespace Pelmemex.Blackberry.Controllers
{
  [Route("api/template/[Action]")]
  [ApiController]
  public class TemplateController : DefaultController
  {
    /// <summary>
    /// The audit factory is called each time a controller is built, and ASP.NET Core builds one per
    /// request, so every request gets its own audit service.
    /// </summary>
    public TemplateController( IBlackberryDatabase database, IBlackberryAppData appData, OLoggerBase logger, IAuditServiceFactory auditServiceFactory )
      : base(database, appData, logger, auditServiceFactory.Create())
    { }

    [HttpGet]
    public ActionResult<PlateSampleTemplate[]> GetSampleTemplates()
    {
      return Ok(Pelmemex.Blackberry.BusinessLogic.TemplateUtils.GetSampleTemplates(appData));
    }

    [HttpGet]
    public ActionResult<IFCMapping[]> GetSampleIFCMappings()
    {
      return Ok(Pelmemex.Blackberry.BusinessLogic.TemplateUtils.GetSampleIFCMappings(appData));
    }

    [HttpGet]
    public ActionResult<IFCMapping[]> GetAssayIFCMappings()
    {
      return Ok(Pelmemex.Blackberry.BusinessLogic.TemplateUtils.GetAssayIFCMappings(appData));
    }

    [HttpPost]
    public ActionResult<PlateSampleTemplate> SaveSampleTemplate( [FromBody] PlateSampleTemplate template )
    {
      return Ok(Pelmemex.Blackberry.BusinessLogic.TemplateUtils.SaveSampleTemplateewMethod(userDataPath, template, appData));
    }

    [HttpPost]
    public ActionResult DeleteSampleTemplate( [FromBody] PlateSampleTemplate template )
    {
      // The delete returns nothing, so a 200 with an empty body only signals that TemplateUtils
      // returned without throwing.
      Pelmemex.Blackberry.BusinessLogic.TemplateUtils.DeleteSampleTemplate(userDataPath, appData, template);
      return Ok();
    }

    [HttpPost]
    public ActionResult<PlateSampleTemplate> NewSampleTemplate()
    {
      return Ok(Pelmemex.Blackberry.BusinessLogic.TemplateUtils.NewSampleTemplate(appData));
    }

    [HttpPost]
    public ActionResult ImportSampleTemplateFile( [FromBody] DefaultController.ImportFileData fd )
    {
      // The file is named by a path the client sends in the body, which is handed on unchanged;
      // the action returns only an empty 200.
      Pelmemex.Blackberry.BusinessLogic.TemplateUtils.ImportSampleTemplateFile(userDataPath, appData, fd.FilePath);
      return Ok();
    }

    [HttpPost]
    public ActionResult SaveSampleTemplateFile( [FromBody] DefaultController.SaveFileData fd )
    {
      return File(Pelmemex.Blackberry.BusinessLogic.TemplateUtils.SaveSampleTemplateFile(configDataPath, fd.FilePath, appData), "application/excel");
    }

    [HttpPost]
    public ActionResult ExportSampleTemplates( [FromBody] DefaultController.SaveFileData fd, [FromHeader] string userToken )
    {
      // Locking appData stops other code that locks the same object from running while the user's
      // study data is looked up and the export is built. The lock is released when the return
      // leaves the block.
      lock (appData)
      {
        IStudyData studyData = GetUserStudyData(userToken);
        return File(Pelmemex.Blackberry.BusinessLogic.TemplateUtils.ExportSampleTemplates(fd.FilePath, appData, studyData), "application/json");
      }
    }
  }

}
