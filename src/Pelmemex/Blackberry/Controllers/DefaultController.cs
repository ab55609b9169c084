using Pelmemex.Blackberry.Interfaces;
using Pelmemex.Blackberry.Services;
using Microsoft.AspNetCore.Mvc;
using PrilaLix.Logger;

namespace Pelmemex.Blackberry.Controllers
{
    /// <summary>
    /// Base of the controllers that work on the shared application data and on a user's study
    /// data. The folders and the integrity password are server settings, set once at start.
    /// </summary>
    public class DefaultController : ControllerBase
    {
        /// <summary>
        /// The user data folder (user panels, templates, settings, licences); set at start.
        /// </summary>
        public static string UserDataFolder { get; set; } = "";

        /// <summary>
        /// The system data folder shipped with the server (Datafiles, Mappings, Templates); set at start.
        /// </summary>
        public static string SystemDataFolder { get; set; } = "";

        /// <summary>
        /// The password of the instrument's integrity files and of sample ID anonymization; set at start.
        /// </summary>
        public static string IntegrityPassword { get; set; } = "";

        private readonly IBlackberryDatabase _database;
        protected readonly IBlackberryAppData appData;
        protected readonly OLoggerBase _logger;
        /// <summary>
        /// Null when no one is signed in or data integrity is not active.
        /// </summary>
        protected readonly AuditService _auditService;
        protected readonly string userDataPath;
        protected readonly string configDataPath;
        protected readonly string integrityPassword;

        public DefaultController(IBlackberryDatabase database, IBlackberryAppData appData, OLoggerBase logger, AuditService auditService)
        {
            _database = database;
            this.appData = appData;
            _logger = logger;
            _auditService = auditService;
            userDataPath = UserDataFolder;
            configDataPath = SystemDataFolder;
            integrityPassword = IntegrityPassword;
        }

        #region Consts data

        public class ImportFileData
        {
            public string FilePath { get; set; }
        }

        public class SaveFileData
        {
            public string FilePath { get; set; }
        }

        #endregion

        /// <summary>
        /// The study data of the user the token names, created on first use.
        /// </summary>
        protected IStudyData GetUserStudyData(string userToken)
        {
            return _database.GetUserStudyData(userToken);
        }

        /// <summary>
        /// The version of the server assembly.
        /// </summary>
        protected string GetVersion()
        {
            return typeof(DefaultController).Assembly.GetName().Version?.ToString() ?? "";
        }
    }
}
