/*
 * Exposes integrity endpoints, each forwarding to a static IntegrityUtils method with one of the
 * constructor's services. Status reads from a signing service built once per controller instance,
 * the two superadmin queries consult the authentication service, and Activate hands the request
 * body to the activator. Only Activate turns a failure into an error response.
 */
using Pelmemex.Blackberry.BusinessLogic;
using Pelmemex.Blackberry.Services;
using Microsoft.AspNetCore.Mvc;

namespace Pelmemex.Blackberry.Controllers
{
    [Route("api/integrity/[Action]")]
    [ApiController]
    public sealed class IntegrityController : ControllerBase
    {
        private readonly SigningService _signingService;
        private readonly AuthenticationService _authenticationService;
        private readonly DataIntegrityActivator _dataIntegrityActivator;

        public IntegrityController(SigningServiceFactory signingServiceFactory, AuthenticationService authenticationService,
            DataIntegrityActivator dataIntegrityActivator)
        {
            // The factory runs on every construction, so each controller instance gets its own
            // signing service from it.
            _signingService = signingServiceFactory.Create();
            _authenticationService = authenticationService;
            _dataIntegrityActivator = dataIntegrityActivator;
        }

        [HttpGet]
        public ActionResult<IntegrityUtils.IntegrityStatusResponseDto> Status()
        {
            return IntegrityUtils.Status(_signingService);
        }

        [HttpGet]
        public IActionResult IsSuperadminConfigMode()
        {
            return Ok(IntegrityUtils.IsSuperadminConfigMode(_authenticationService));
        }

        [HttpGet]
        public IActionResult IsSuperadminSetupDone()
        {
            return Ok(IntegrityUtils.IsSuperadminSetupDone(_authenticationService));
        }
        [HttpPost]
        public ActionResult<bool> Activate([FromBody] IntegrityUtils.IntegrityActivationRequestDto? request)
        {
            var ret = IntegrityUtils.Activate(request!, _dataIntegrityActivator);
            // A null or empty Problem counts as success and returns Result; any other text becomes
            // a problem response with status 400.
            return string.IsNullOrEmpty(ret.Problem) ? Ok(ret.Result) : Problem(ret.Problem, statusCode: 400);
        }
    }
}
