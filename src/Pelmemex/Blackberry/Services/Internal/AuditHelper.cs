using EFDataAccessLibrary.Models;

namespace Pelmemex.Blackberry.Services.Internal
{
    /// <summary>
    /// Helpers shared by the audit service and the audit export.
    /// </summary>
    internal static class AuditHelper
    {
        /// <summary>
        /// The previous-entry checksum of the genesis row: Base58 of 32 zero bytes.
        /// </summary>
        public const string zeroChecksum = "11111111111111111111111111111111";

        /// <summary>
        /// Makes a value safe for the signed entry string and the CSV export: null becomes "", and
        /// the field separator ';', the quote '"' and line breaks are replaced, so what is stored is
        /// exactly what is exported and verified.
        /// </summary>
        public static string CleanStringWYSIWYG(string? value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "";
            }

            return value
                .Replace("\r\n", " ")
                .Replace('\r', ' ')
                .Replace('\n', ' ')
                .Replace(';', ',')
                .Replace('"', '\'');
        }

        /// <summary>
        /// The genesis row is the first row of the chain: study id "Genesis", chained to the zero
        /// checksum.
        /// </summary>
        public static bool IsAuditEntryGenesis(Audit dbAudit)
        {
            return dbAudit.StudyId == "Genesis" && dbAudit.PreviousEntryChecksum == zeroChecksum;
        }
    }
}
