using AuthenticationLibrary.Session;
using PrilaLix;

namespace Pelmemex.Blackberry.BusinessLogic
{
    /// <summary>
    /// Specification for importing zip files have to be authenticated for protected runs,
    /// and not be authenticated for unauthenticated runs
    /// </summary>
    public class Q100ImportSpecification : IStudySpecification
    {
        private readonly Project _project;
        private readonly IUserSession _userSession;

        /// <summary>
        /// Specification to import a q100 file that contains a IFCG file to 
        /// be added to an existing study.
        /// </summary>
        /// <param name="project"></param>
        /// <param name="userSession"></param>
        public Q100ImportSpecification(Project project, IUserSession userSession)
        {
            _project = project;
            _userSession = userSession;
        }


        /// <summary>
        /// The session must match the project: Part11 needs a signed-in user and other projects
        /// need a signed-out one. There is no role check, so admins pass.
        /// </summary>
        public SpecificationResult Validate()
        {
            if (_project.IsPart11 && !_userSession.IsAuthenticated)
            {
                return new SpecificationResult("Only authenticated users allowed to import compressed studies.");
            }
            if (!_project.IsPart11 && _userSession.IsAuthenticated)
            {
                return new SpecificationResult("Sign out to be able to import data to non restricted studies.");
            }
            return SpecificationResult.Success;
        }
    }

    public class ZipImportSpecification : IStudySpecification
    {
        private readonly Project _project;
        private readonly IUserSession _userSession;

        public ZipImportSpecification(Project project, IUserSession userSession)
        {
            _project = project;
            _userSession = userSession;
        }

        /// <summary>
        /// The rules and messages match Q100ImportSpecification exactly.
        /// </summary>
        public SpecificationResult Validate()
        {
            if (_project.IsPart11 && !_userSession.IsAuthenticated)
            {
                return new SpecificationResult("Only authenticated users allowed to import compressed studies.");
            }
            if (!_project.IsPart11 && _userSession.IsAuthenticated)
            {
                return new SpecificationResult("Sign out to be able to import data to non restricted studies.");
            }
            return SpecificationResult.Success;
        }
    }
}
