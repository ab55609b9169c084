/*
 * Decides whether a study action is allowed for the current user session. Each Validate returns a
 * SpecificationResult carrying a message when the action is refused, or
 * SpecificationResult.Success to allow it. The common rule ties the project's IsPart11 flag to
 * authentication: Part 11 projects need a signed-in user, and other projects need the user signed
 * out. Create and Load also refuse users whose role is "Admin" or "Superadmin". Save and Load
 * throw exceptions for missing inputs instead of returning a result.
 */
using System;
using AuthenticationLibrary.Session;
using EFDataAccessLibrary.Models;
using EFDataAccessLibrary.Repositories;
using Pelmemex.Blackberry.FileFormats;
using Microsoft.AspNetCore.Identity;
using PrilaLix;

namespace Pelmemex.Blackberry.BusinessLogic
{
    /// <summary>
    /// Only checks roles; when the user is not authenticated, creation is always allowed.
    /// </summary>
    public class CreateStudySpecification : IStudySpecification
    {
        private readonly IUserSession _userSession;
        private readonly UserRepository _repo;
        private readonly UserManager<P11User> _userManager;

        public CreateStudySpecification(IUserSession userSession, UserRepository repo, UserManager<P11User> userManager)
        {
            _userSession = userSession;
            _repo = repo;
            _userManager = userManager;
        }

        public SpecificationResult Validate()
        {
            // The role lookup is skipped, and the result is success, when either the user manager
            // or the repository is null.
            if (_userManager != null && _repo != null && _userSession.IsAuthenticated == true)
            {
                // The async lookups are waited on synchronously through .Result, so Validate
                // blocks until both complete.
                var user = _userManager.FindByEmailAsync(_userSession.CurrentUser.Email);
                var userRole = _repo.GetUserRole(user.Result, _userManager);
                // Role names are compared exactly and case-sensitively, so "admin" does not match.
                if (userRole.Result == "Admin" || userRole.Result == "Superadmin")
                {
                    return new SpecificationResult("Admin users do not have permission create studies.");
                }
            }
            return SpecificationResult.Success;
        }
    }

    public class LoadStudySpecification : IStudySpecification
    {
        private readonly Project _project;
        private readonly IUserSession _userSession;
        private readonly UserRepository _repo;
        private readonly UserManager<P11User> _userManager;

        public LoadStudySpecification(Project project, IUserSession userSession, UserRepository repo, UserManager<P11User> userManager)
        {
            _project = project;
            _userSession = userSession;
            _repo = repo;
            _userManager = userManager;
        }

        public SpecificationResult Validate()
        {
            // A missing project is treated as a programming error and thrown, not returned as a
            // refusal.
            if (_project == null)
            {
                throw new NullReferenceException("Can not load study. Project is null.");
            }
            // These two checks together allow only Part 11 with a signed-in user, or non-Part 11
            // with a signed-out user. For example, a Part 11 project with a signed-out user gets
            // the first message.
            if (_project.IsPart11 && !_userSession.IsAuthenticated)
            {
                return new SpecificationResult("Only authenticated users are allowed to load study.");
            }
            if (!_project.IsPart11 && _userSession.IsAuthenticated)
            {
                return new SpecificationResult("Sign out to be able to load study.");
            }
            // The role check runs only after the authentication checks pass, and only when the
            // user manager and repository are both present.
            if (_userManager != null && _repo != null && _userSession.IsAuthenticated == true)
            {
                var user = _userManager.FindByEmailAsync(_userSession.CurrentUser.Email);
                var userRole = _repo.GetUserRole(user.Result, _userManager);
                if (_userSession.IsAuthenticated == true && userRole.Result == "Admin" || userRole.Result == "Superadmin")
                {
                    return new SpecificationResult("Admin users do not have permission to load studies.");
                }
            }
            return SpecificationResult.Success;
        }
    }

    public class SaveStudySpecification : IStudySpecification
    {
        private readonly Project _project;
        private readonly StudyFile _studyFile;
        private readonly IUserSession _userSession;

        public SaveStudySpecification(Project project, StudyFile studyFile, IUserSession userSession)
        {
            _project = project;
            _studyFile = studyFile;
            _userSession = userSession;
        }

        /// <summary>
        /// Checks run in order: archive, file path, project, then the authentication rule. The
        /// first missing input throws NullReferenceException.
        /// </summary>
        public SpecificationResult Validate()
        {
            if (_studyFile == null)
            {
                throw new NullReferenceException("Can not save study. Archive is null.");
            }
            if (string.IsNullOrWhiteSpace(_studyFile.FilePath))
            {
                throw new NullReferenceException("Can not save study. File name is empty.");
            }
            if (_project == null)
            {
                throw new NullReferenceException("Can not save study. Project is null.");
            }
            if (_project.IsPart11 && !_userSession.IsAuthenticated)
            {
                return new SpecificationResult("Can not save protected study. User must be logged in.");
            }
            if (!_project.IsPart11 && _userSession.IsAuthenticated)
            {
                return new SpecificationResult("Can not save study. When you are in authenticated mode.");
            }
            return SpecificationResult.Success;
        }
    }

    /// <summary>
    /// Specification for importing CSV files has to not be authenticated for unauthenticated runs
    /// </summary>
    public class CsvImportSpecification : IStudySpecification
    {
        private readonly Project _project;
        private readonly IUserSession _userSession;

        public CsvImportSpecification(Project project, IUserSession userSession)
        {
            _project = project;
            _userSession = userSession;
        }

        public SpecificationResult Validate()
        {
            if (_project.IsPart11 || _userSession.IsAuthenticated)
            {
                return new SpecificationResult("Only non-authenticated users can import csv files.");
            }
            return SpecificationResult.Success;
        }
    }

    /// <summary>
    /// Same rule as CsvImportSpecification; only the message differs.
    /// </summary>
    public class CsvxImportSpecification : IStudySpecification
    {
        private readonly Project _project;
        private readonly IUserSession _userSession;

        public CsvxImportSpecification(Project project, IUserSession userSession)
        {
            _project = project;
            _userSession = userSession;
        }

        public SpecificationResult Validate()
        {
            if (_project.IsPart11 || _userSession.IsAuthenticated)
            {
                return new SpecificationResult("Only non-authenticated users can import csvx files.");
            }
            return SpecificationResult.Success;
        }
    }
}
