using AuthenticationLibrary.Session;
using PrilaLix;
using PrilaLix.Import;
using PrilaLix.Interface;
using PrilaLix.NPXSig.Data;

namespace Pelmemex.Blackberry.BusinessLogic
{
    /// <summary>
    /// The choices for importing one run file, plus the study it goes into, the session that
    /// decides which imports are allowed and the password that checks and decrypts the file.
    /// </summary>
    public class StudyImportParameters : IStudyImportParameters
    {
        public RunInfo RunInfo { get; set; }
        public Panel SelectedPanel { get; set; }
        public IFCMapping AssayPlateMapping { get; set; }
        public IFCMapping SamplePlateMapping { get; set; }

        public Project Project { get; set; }
        public IUserSession UserSession { get; set; }
        public string IntegrityPassword { get; set; }
    }
}
