/*
 * Builds a semicolon-delimited CSV export of audit entries: a header block of quoted key/value
 * lines, then a column-title row and one quoted row per non-genesis entry. Each exported entry's
 * Base58 checksum is decoded to raw bytes and concatenated in row order. The SHA-256 of that
 * concatenation is Base58-encoded and signed, and both go into the header so the export as a whole
 * can be checked. The finished text must pass the CSV validator, or an empty string is returned.
 */
using EFDataAccessLibrary.Models;
using P11UtilsLibrary.BaseEncoding;
using P11UtilsLibrary.Time;
using Pelmemex.Blackberry.Services.Internal;
using System.Data;
using System.Text;
using EFDataAccessLibrary.Contexts;
using EFDataAccessLibrary.Repositories;
using System.Security.Cryptography;

namespace Pelmemex.Blackberry.Services;

public static class AuditImportExport
{
    internal static string ConvertAuditListToCSV(List<EFDataAccessLibrary.Models.Audit> auditList, AuditRepository auditRepository, AuditService auditService, SigningService signingService)
    {
        // An empty input list is filled in place from the repository, so the caller's list object
        // changes; a null Audits result leaves it empty.
        if (auditList.Count <= 0)
        {
            var auditEntires = auditRepository.GetAuditEntriesDb(new EFDataAccessLibrary.Repositories.Filters(100, 0));
            if(auditEntires.Audits != null)
                auditList.AddRange(auditEntires.Audits);
        }           


        var exportHeaderSb = new StringBuilder();
        var exportContentSb = new StringBuilder();
        // Column order must match the field order of AuditService.AuditEntryToString plus the
        // three fields appended per row below.
        exportContentSb.Append("[Iso8601TimeStamp];");
        exportContentSb.Append("[BaseUTCOffset];");
        exportContentSb.Append("[StudyName];");
        exportContentSb.Append("[StudyId];");
        exportContentSb.Append("[ImportedRunIds];");
        exportContentSb.Append("[Fullname];");
        exportContentSb.Append("[Username];");
        exportContentSb.Append("[EventType];");
        exportContentSb.Append("[ChangedProperty];");
        exportContentSb.Append("[Oldvalue];");
        exportContentSb.Append("[Newvalue];");
        exportContentSb.Append("[Description];");
        exportContentSb.Append("[Base58EncodedSHA256];");
        exportContentSb.Append("[Secp256k1Base58EncodedSignature];");
        exportContentSb.Append("[TimezoneID]");
        exportContentSb.Append("\r\n");

        var exportAuditMs = new MemoryStream();
        foreach (var auditEntry in auditList)
        {
            // Genesis entries are left out of both the rows and the hash input.
            if (!AuditHelper.IsAuditEntryGenesis(auditEntry))
            {
                var valuesLine = auditService.AuditEntryToString(auditEntry, "\"", ";");
                // Item2 holds the fields in double quotes joined by ";", with no trailing
                // delimiter, so one is added before the checksum column.
                exportContentSb.Append(valuesLine.Item2 + ";");

                exportContentSb.Append("\"" + auditEntry.Checksum + "\";");
                exportContentSb.Append("\"" + auditEntry.SignatureBase58 + "\";");
                exportContentSb.Append("\"" + auditEntry.TimeZoneKey.ToString() + "\"");
                exportContentSb.Append("\r\n");

                // Because bytes are appended in list order, reordering the entries changes the
                // combined hash.
                var bytes = Base58.Decode(auditEntry.Checksum);
                exportAuditMs.Write(bytes, 0, bytes.Length);  // raw bytes (32 each)
            }
        }

        var result = "";
        // Create SHA256 and verifying all export data

        exportAuditMs.Seek(0, SeekOrigin.Begin);
        // With no exported entries the buffer is empty and the header carries the SHA-256 of zero
        // bytes.
        var auditHashchain = new byte[exportAuditMs.Length];
        exportAuditMs.Read(auditHashchain, 0, auditHashchain.Length);

        // SHA256
        var encryptedHashchain = System.Security.Cryptography.SHA256.Create().ComputeHash(auditHashchain);
        if (encryptedHashchain.Length == 0)
        {
            return "";
        }
        var sha256Base58 = Base58.Encode(encryptedHashchain);

        // Secp256k1 Signature
        var signatureExportSha256 = signingService.Sign(encryptedHashchain);

        exportHeaderSb.Append("\"AuditexportVersion\";\"1\"\r\n");
        exportHeaderSb.Append("\"LorlemexTrustedPublicKey\";\"" + signingService.OlinkPublicKey + "\"\r\n");
        exportHeaderSb.Append("\"CustomerPublicKey\";\"" + signingService.VerifyingPublicKey + "\"\r\n");
        exportHeaderSb.Append("\"LorlemexApprovalSignature\";\"" + signingService.ApprovalSignature + "\"\r\n");
        exportHeaderSb.Append("\"UnsignedBigEndianByteOrderEncoding\";\"true\"\r\n");
        exportHeaderSb.Append("\"Base58Encoding\";\"true\"\r\n");

        exportHeaderSb.Append("\"NumberOfEntries\";\"" + auditList.Count.ToString() + "\"\r\n");
        exportHeaderSb.Append("\"ExportDate\";\"" + Iso8601.ToIso8601ms(DateTime.Now) + "\"\r\n");
        // The "hh\:mm" TimeSpan format drops the sign, so "-" is added by hand: an offset of
        // -05:00 gives "-05:00" and +01:00 gives "01:00".
        exportHeaderSb.Append("\"ExportDateBaseDiff\";\"" + (TimeZoneInfo.Local.BaseUtcOffset < TimeSpan.Zero ? "-" : "") + TimeZoneInfo.Local.BaseUtcOffset.ToString(@"hh\:mm") + "\"\r\n");

        exportHeaderSb.Append("\"SHA256OfSHA256\";\"" + sha256Base58 + "\"\r\n");
        exportHeaderSb.Append("\"Secp256k1Signature\";\"" + signatureExportSha256 + "\"\r\n");
        // Export timezone info
        var allTimezones = auditList.Select(p => p.TimeZoneKey).Distinct().ToList();
        // One header line per distinct timezone key; keys with no IANA match in the repository get
        // no line.
        foreach (var tzitem in allTimezones)
        {
            var iana = auditRepository.GetIANAIdentifier(tzitem);
            if (iana != null)
                exportHeaderSb.Append(string.Format("\"IANATimZoneID\";\"{0}\";\"{1}\"\r\n", tzitem, iana.TimeZoneIdIANA));
        }

        result = exportHeaderSb.ToString() + exportContentSb.ToString();
        // The validator returns "" for valid input; any other text discards the whole export.
        if( ValidateExportedAuditCSV(result) != "")
        {
          return "";
        }
        return result;
    }

    public static string ValidateExportedAuditCSV(string input)
    {
      return P11UtilsLibrary.LorlemexCSVValidator.ValidateExportedAuditCSV(input);
    }
}
