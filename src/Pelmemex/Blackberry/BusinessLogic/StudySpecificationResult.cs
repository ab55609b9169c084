/*
 * SpecificationResult carries a refusal message, and StudySpecificationFactory maps a file
 * extension to the matching import specification. Success is null, so a null result from Validate
 * means the action is allowed.
 */
using System;
using AuthenticationLibrary.Session;
using PrilaLix;

namespace Pelmemex.Blackberry.BusinessLogic
{
    public class SpecificationResult
    {
        private string _errorMessage;

        /// <summary>
        /// Success is null, so callers test a result against null (or Success) rather than reading
        /// ErrorMessage from it.
        /// </summary>
        public static readonly SpecificationResult Success = null;

        public SpecificationResult(string errorMessage)
        {
            _errorMessage = errorMessage;
        }

        public string ErrorMessage { get { return _errorMessage; } set { _errorMessage = value; } }
    }

    public class StudySpecificationFactory
    {
        private readonly Project _project;
        private readonly IUserSession _userSession;

        /// <summary>
        /// userSession defaults to null, but every specification the factory creates reads
        /// IsAuthenticated from it during Validate.
        /// </summary>
        public StudySpecificationFactory(Project project, IUserSession userSession = null)
        {
            _project = project;
            _userSession = userSession;
        }

        public IStudySpecification GetStudyRule(string fileType)
        {
            // Lowercases before matching, so ".Q100" selects Q100ImportSpecification; any other
            // extension throws ArgumentException.
            switch (fileType.ToLower())
            {
                case ".csv":
                    return new CsvImportSpecification(_project, _userSession);
                case ".csvx":
                    return new CsvxImportSpecification(_project, _userSession);
                case ".zip":
                    return new ZipImportSpecification(_project, _userSession);
                case ".q100":
                    return new Q100ImportSpecification(_project, _userSession);
                default:
                    throw new ArgumentException($"Invalid file type: {fileType}");
            }
        }
    }
}
