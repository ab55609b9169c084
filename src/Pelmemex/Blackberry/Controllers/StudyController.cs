/*
 * Serves the study endpoints under api/study, all working on the study that a user currently has
 * open. They cover creating, loading, saving, closing and renaming a study, importing sample
 * manifests and run data, normalization, removing plates and manifests, anonymizing sample IDs,
 * and choosing dataset samples and assays. Every action reads a userToken header and resolves it
 * with the inherited GetUserStudyData into that user's IStudyData. It then hands that state, plus
 * the audit helper, appData or user repository where needed, to a static StudyUtils method.
 * GetCurrentStudy and GetCurrentStudyEvents lock on the state object while translating it. Results
 * carrying a Problem string become 400 problem responses, and otherwise their view model is
 * returned.
 */
using EFDataAccessLibrary.Models;
using EFDataAccessLibrary.Repositories;
using Pelmemex.Blackberry.BusinessLogic;
using Pelmemex.Blackberry.Helpers;
using Pelmemex.Blackberry.Interfaces;
using Pelmemex.Blackberry.Services;
using Pelmemex.Blackberry.Translation;
using Pelmemex.Blackberry.ViewModels;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using PrilaLix;
using PrilaLix.Import;
using PrilaLix.Logger;

namespace Pelmemex.Blackberry.Controllers
{
    [Route("api/study/[Action]")]
    [ApiController]
    public class StudyController : DefaultController
    {
        /// <summary>
        /// The repository is created once per controller from the factory; it is passed, together
        /// with _userManager, only by NewStudy and LoadStudy.
        /// </summary>
        private readonly UserRepository _repo;
        private readonly UserManager<P11User> _userManager;
        /// <summary>
        /// Passed to the StudyUtils calls that change the study; ValidateSampleManifestFile and the
        /// getter actions do not receive it.
        /// </summary>
        private readonly AuditHelper _auditHelper;


        public StudyController(UserRepositoryFactory userRepositoryFactory, UserManager<P11User> userManager, IBlackberryDatabase database, IBlackberryAppData appData, OLoggerBase logger, AuditHelper auditHelper, IAuditServiceFactory auditServiceFactory)
            : base(database, appData, logger, auditServiceFactory.Create())
        {
            _repo = userRepositoryFactory.Create();
            _userManager = userManager;
            _auditHelper = auditHelper;
        }

        #region Post / Get options

        /// <summary>
        /// No [FromBody] is needed on data: under [ApiController], complex parameters are bound
        /// from the body by inference.
        /// </summary>
        [HttpPost]
        public ActionResult PerformNormalization(StudyUtils.NormalizationData data, [FromHeader] string userToken)
        {
            StudyUtils.PerformNormalization(data, GetUserStudyData(userToken), _auditHelper);
            return Ok();
        }

        [HttpPost]
        public ActionResult<StudyVM> RemoveStudyPlates([FromBody] StudyUtils.RemoveStudyPlatesData fd, [FromHeader] string userToken)
        {
            return Ok(StudyUtils.RemoveStudyPlates(fd, GetUserStudyData(userToken), _auditHelper));
        }


        [HttpPost]
        public ActionResult RemoveSampleManifests([FromBody] StudyUtils.RemovePlateManifestData fd, [FromHeader] string userToken)
        {
            StudyUtils.RemoveSampleManifests(fd, GetUserStudyData(userToken), _auditHelper);
            return Ok();
        }


        [HttpPost]
        public ActionResult<SamplePlateManifestFile> ImportSampleManifestFile([FromBody] ImportFileData fd, [FromHeader] string userToken)
        {
            return Ok(StudyUtils.ImportSampleManifestFile(fd.FilePath, GetUserStudyData(userToken), _auditHelper));
        }

        /// <summary>
        /// Takes the same ImportFileData as ImportSampleManifestFile, but StudyUtils gets no audit
        /// helper here.
        /// </summary>
        [HttpPost]
        public ActionResult<SamplePlateManifestFile> ValidateSampleManifestFile([FromBody] ImportFileData fd, [FromHeader] string userToken)
        {
            return Ok(StudyUtils.ValidateSampleManifestFile(fd.FilePath, GetUserStudyData(userToken)));
        }


        [HttpPost]
        public ActionResult<RunVM> ImportDataFile([FromBody] ImportRunFileData fd, [FromHeader] string userToken)
        {
            IStudyData userData = GetUserStudyData(userToken);
            var result = StudyUtils.ImportDataFile(fd, userData, appData, _auditHelper);
            // The 400 status is given explicitly, unlike the Problem() calls in ServerController,
            // which default to 500.
            return (string.IsNullOrEmpty(result.Problem)) ? Ok(result.RunVM) : Problem(result.Problem, null, 400);
        }

        [HttpPost]
        public ActionResult<StudyVM> SaveStudy([FromBody] StudyUtils.SaveStudyFileData fd, [FromHeader] string userToken)
        {
            var result = StudyUtils.SaveStudy(fd, GetUserStudyData(userToken), appData, _auditHelper, false);
            return (string.IsNullOrEmpty(result.Problem)) ? Ok(result.StudyVM) : Problem(result.Problem, null, 400);
        }



        [HttpPost]
        public ActionResult SetStudyName(StudyVM study, [FromHeader] string userToken)
        {
            StudyUtils.SetStudyName(study, GetUserStudyData(userToken), _auditHelper);
            return Ok();
        }

        [HttpGet]
        public ActionResult<string> GetCurrentStudyName([FromHeader] string userToken)
        {
            var userData = GetUserStudyData(userToken);
            // A missing state or no open project throws instead of returning a status, so the
            // response depends on the pipeline's exception handling.
            if (((userData == null) || (userData.CurrentProject == null)))
            {
                throw new ArgumentException("No study opened");
            }
            // A full StudyVM is built from CurrentProject and CurrentArchive just to read
            // StudyName, and it is done without the lock that GetCurrentStudy takes.
            var cpVM = StudyTranslator.GetStudyVMFromOlink(userData.CurrentProject, userData.CurrentArchive);
            return Ok(cpVM.StudyName);
        }

        [HttpGet]
        public ActionResult<SamplePlateManifest> GetSamplePlateManifests([FromHeader] string userToken)
        {
            var userData = GetUserStudyData(userToken);
            if (((userData == null) || (userData.CurrentProject == null)))
            {
                throw new ArgumentException("No study opened");
            }
            // The project's manifest collection is returned as it stands, with no translation into
            // a view model.
            return Ok(userData.CurrentProject.SamplePlateManifests);
        }


        [HttpGet]
        public ActionResult<EventLogVM[]> GetCurrentStudyEvents([FromHeader] string userToken)
        {
            var userData = GetUserStudyData(userToken);
            if (((userData == null) || (userData.CurrentProject == null)))
            {
                // Unlike GetCurrentStudyName, having no open study is not an error here; the
                // client gets a 200 with a null body.
                return Ok(null);
            }
            // Locking on the per-user state keeps this translation from interleaving with other
            // code that locks on the same object.
            lock (userData)
            {
                return Ok(StudyTranslator.GetEventVMsFromOlink(userData.CurrentProject));
            }
        }



        /// <summary>
        /// The nullable StudyVM matches the null body sent when no study is open.
        /// </summary>
        [HttpGet]
        public ActionResult<StudyVM?> GetCurrentStudy([FromHeader] string userToken)
        {
            var userData = GetUserStudyData(userToken);
            if (((userData == null) || (userData.CurrentProject == null)))
            {
                return Ok(null);
            }
            lock (userData)
            {
                return Ok(StudyTranslator.GetStudyVMFromOlink(userData.CurrentProject, userData.CurrentArchive));
            }
        }


        [HttpPost]
        public ActionResult<StudyVM> UpdateStudy([FromBody] StudyVM studyVM, [FromHeader] string userToken)
        {
            var result = StudyUtils.UpdateStudy(studyVM, GetUserStudyData(userToken), _auditHelper);
            return Ok(result);
        }

        [HttpPost]
        public ActionResult<StudyVM> NewStudy([FromBody] StudyUtils.NewStudyData newStudyData, [FromHeader] string userToken)
        {
            var result = StudyUtils.NewStudy(newStudyData, GetUserStudyData(userToken), appData, _auditHelper, _repo, _userManager);
            return (string.IsNullOrEmpty(result.Problem)) ? Ok(result.StudyVM) : Problem(result.Problem, null, 400);
        }

        [HttpPost]
        public ActionResult<StudyVM> LoadStudy(ImportFileData fd, [FromHeader] string userToken)
        {
            // The inherited _auditService is cast to IAuditService; if that object does not
            // implement the interface, the cast throws InvalidCastException.
            var result = StudyUtils.LoadStudy(fd.FilePath, GetUserStudyData(userToken), appData, (IAuditService)_auditService, _auditHelper, _repo, _userManager);
            return (string.IsNullOrEmpty(result.Problem)) ? Ok(result.StudyVM) : Problem(result.Problem, null, 400);
        }

        [HttpPost]
        public ActionResult CloseStudy([FromHeader] string userToken)
        {
            StudyUtils.CloseStudy(GetUserStudyData(userToken), _auditHelper);
            return Ok();
        }

        [HttpPost]
        public ActionResult<StudyVM> ChangePanelVersion([FromBody] StudyUtils.ChangePanelVersionData data, [FromHeader] string userToken)
        {
            return StudyUtils.ChangePanelVersion(data, GetUserStudyData(userToken), _auditHelper);
        }


        [HttpPost]
        public ActionResult<StudyVM> ChangeQCControl([FromBody] StudyUtils.ChangeQCControlData data, [FromHeader] string userToken)
        {
            return StudyUtils.ChangeQCControl(data, GetUserStudyData(userToken), _auditHelper);
        }


        [HttpPost]
        public ActionResult<StudyVM> DeanonymizeSampleIDs([FromBody] StudyUtils.AnonymizeSamplesData data, [FromHeader] string userToken)
        {
            // integrityPassword goes to StudyUtils together with the sample selection;
            // AnonymizeSampleIDs passes the same argument list.
            return Ok(StudyUtils.DeanonymizeSampleIDs(data, GetUserStudyData(userToken), integrityPassword, _auditHelper));
        }


        [HttpPost]
        public ActionResult<StudyVM> AnonymizeSampleIDs([FromBody] StudyUtils.AnonymizeSamplesData data, [FromHeader] string userToken)
        {
            return Ok(StudyUtils.AnonymizeSampleIDs(data, GetUserStudyData(userToken), integrityPassword, _auditHelper));
        }

        [HttpGet]
        public ActionResult<string> GetDatasetSamples([FromHeader] string userToken)
        {
            return Ok(StudyUtils.GetDatasetSamples(GetUserStudyData(userToken)));

        }

        /// <summary>
        /// The body is a JSON array of sample Guids; whatever StudyUtils returns is wrapped in Ok,
        /// even though the action declares a plain ActionResult.
        /// </summary>
        [HttpPost]
        public ActionResult SetDatasetSamples([FromBody] IEnumerable<Guid> sampleGuids, [FromHeader] string userToken)
        {
            return Ok(StudyUtils.SetDatasetSamples(sampleGuids, GetUserStudyData(userToken)));
        }


        [HttpGet]
        public ActionResult<RunMetricsVM[]> GetStudyMetrics([FromHeader] string userToken)
        {
            return Ok(StudyUtils.GetStudyMetrics(GetUserStudyData(userToken)));
        }


        [HttpGet]
        public ActionResult<string> GetDatasetAssays([FromHeader] string userToken)
        {
            return Ok(StudyUtils.GetDatasetAssays(GetUserStudyData(userToken)));

        }

        /// <summary>
        /// The body is a JSON array of assay ID strings; it is the input counterpart of
        /// GetDatasetAssays, which hands the current selection back as a string.
        /// </summary>
        [HttpPost]
        public ActionResult SetDatasetAssays([FromBody] IEnumerable<string> assaysIDS, [FromHeader] string userToken)
        {
            return Ok(StudyUtils.SetDatasetAssays(assaysIDS, GetUserStudyData(userToken)));
        }





        #endregion

    }
}
