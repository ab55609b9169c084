/*
 * Serves audit-log reads, CSV export and the current study's short id, each gated by a check that
 * an audit service is present. GetAudit and ExportToFile both pull filtered entries from
 * AuditRepository. GetAudit pairs each entry with its verification text and an ISO 8601 timestamp.
 * ExportToFile has the audit service turn the entries into CSV text and writes that text to disk.
 * Results come back in small classes where a non-empty Problem string marks failure.
 */
using EFDataAccessLibrary.Repositories;
using P11UtilsLibrary;
using P11UtilsLibrary.Time;
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using AuthenticationLibrary.Session;
using Pelmemex.Blackberry.Interfaces;
using Pelmemex.Blackberry.Services;

namespace Pelmemex.Blackberry.BusinessLogic
{
    /// <summary>
    /// Namespace-level result used by AuditLogicUtils. Message carries the written file path or the
    /// short study id, and stays empty on failure.
    /// </summary>
    public class ReturnClassString
    {
        public string Message { get; set; }
        public string Problem { get; set; }
    }


    public class ReturnClassAuditEntriesDto
    {
        public AuditEntriesDto ReturnValue { get; set; }
        public string Problem              { get; set; }
    }
    
    public static class AuditLogicUtils
    {
        private static class FileManager
        {
            /// <summary>
            /// Builds a path in the current user's Documents folder. The file name is "AuditLog_"
            /// followed by a stamp from local time and a .csv extension.
            /// </summary>
            public static string GetDefaultFilePath()
            {
                string documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                
                string fileName = "AuditLog_" + DateTime.Now.ToString("yyyMMdd_HHmmss") + ".csv";

                return Path.Combine(documents, fileName);
            }
        }

        public static ReturnClassAuditEntriesDto GetAudit(Filters        filters,
                                                          AuditRepository auditRepository,
                                                          AuditService    auditService)
        {
            ReturnClassAuditEntriesDto returnClassAuditEntriesDto = new ReturnClassAuditEntriesDto();
            returnClassAuditEntriesDto.Problem                    = string.Empty;
            returnClassAuditEntriesDto.ReturnValue                = null;
            
            returnClassAuditEntriesDto.Problem = CheckIfOkToCall(auditService);
            if (!string.IsNullOrEmpty(returnClassAuditEntriesDto.Problem))
            {
                return returnClassAuditEntriesDto;
            }
            
            var entries = auditRepository.GetAuditEntriesDb(filters);
            
            // Each entry is mapped to an AuditDto. If verification returns null, the text "Error:
            // signing info unavailable" is used. If the timestamp is null, the entry's own
            // TimeStamp is converted with Iso8601.ToIso8601UTC.
            var audits = entries.Audits.Select(audit => new AuditDto(audit,
                                                                     auditService?.VerifyAuditEntry(audit) 
                                                                  ?? "Error: signing info unavailable",
                                                                     auditService?.GetIso8601TimeStamp(audit)
                                                                  ?? Iso8601.ToIso8601UTC(audit.TimeStamp)
                                                                     )
                                              ).ToList();

            // NumberOfEntries is copied from the repository result, not counted from the mapped
            // list.
            var rv = new AuditEntriesDto()
                     {
                         NumberOfEntries = entries.NumberOfEntries,
                         Audits = audits
                     };
            returnClassAuditEntriesDto.ReturnValue = rv;
            return returnClassAuditEntriesDto;
        }
        
        public static async Task<ReturnClassString>  ExportToFile(ExportAuditLogDto    body,
                                                                  AuditRepository      auditRepository,
                                                                  AuditService         auditService)
        {
            ReturnClassString returnClassString = new ReturnClassString();
            returnClassString.Message           = "";
            returnClassString.Problem           = "";
            
            returnClassString.Problem = CheckIfOkToCall(auditService);
            if (!string.IsNullOrEmpty(returnClassString.Problem))
            {
                return returnClassString;
            }
            
            var entries = auditRepository.GetAuditEntriesDb(body.Filter);

            // An empty match stops here, before any CSV is built or any file is touched.
            if (entries.NumberOfEntries == 0)
            {
                returnClassString.Problem = "No audit entries match current filter";
                return returnClassString;
            }

            // An empty CSV string, whether returned by the service or produced by the null
            // fallback, is reported as an invalid log.
            string csvString = auditService?.ConvertAuditListToCSV(entries.Audits) ?? "";
            if (csvString == "")
            {
                returnClassString.Problem = "Audit log is invalid";
                return returnClassString;
            }
            
            try
            {
                // A null FileName falls back to the Documents default. WriteAllTextAsync replaces
                // any file that already exists at the path.
                string filePath = body.FileName ?? FileManager.GetDefaultFilePath();

                await File.WriteAllTextAsync(filePath, csvString, Encoding.UTF8);

                returnClassString.Message = filePath;
                return returnClassString;
            }
            catch (Exception ex)
            {
                // Any failure while writing, such as a missing directory or denied access, is
                // turned into Problem via the exception message instead of propagating.
                returnClassString.Problem = ex.Message;
                return returnClassString;
            }
        }
        
        public static ReturnClassString 
                                   GetCurrentStudyId(IStudyData             studyData,
                                                     AuditService           auditService)
        {
            ReturnClassString returnClassString = new ReturnClassString();
            returnClassString.Message           = "";
            returnClassString.Problem           = "";
            
            returnClassString.Problem = CheckIfOkToCall(auditService);
            if (!string.IsNullOrEmpty(returnClassString.Problem))
            {
                return returnClassString;
            }
            
            // Without study data or a current project, Message stays empty and no Problem is set.
            // Otherwise the project GUID in its hyphenated "D" form is passed to
            // IdConverter.ToShortId.
            if (studyData != null && studyData.CurrentProject != null)
            {
                returnClassString.Message = IdConverter.ToShortId(studyData.CurrentProject.GUID.ToString("D"));
                return returnClassString;
            }
            
            return returnClassString;
        }
        
        /// <summary>
        /// Only the audit service is checked here; the repository and the study data are not.
        /// </summary>
        private static String CheckIfOkToCall(AuditService auditService)
        {
            if (auditService == null) 
            {
                return "Audit service unavailable due to missing dependencies. Check that the database is available.";
            }

            return "";
        }
    }
}
