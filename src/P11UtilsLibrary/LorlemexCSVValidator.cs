/*
 * Validates two signed CSV exports and the files they reference. ValidateExportedMetaCSV reads
 * header rows and checks that the trusted Lorlemex key approves the customer key. It then checks
 * signed blocks of report, study and Q100 rows through ValidateRowsHelper and fills a map from
 * file path to expected checksum and size. ChecksumCompare takes that map and reports, as text,
 * whether each file exists and matches. ValidateExportedAuditCSV verifies each audit row's
 * checksum and signature, then a hash and signature over all row checksums; each validator returns
 * an empty string on success and a message otherwise.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using P11UtilsLibrary.BaseEncoding;
using P11UtilsLibrary.EllipticCurve;

namespace P11UtilsLibrary;

public static class LorlemexCSVValidator
{
    /// <summary>
    /// Base58 public key that every export must name in its LorlemexTrustedPublicKey header. Both
    /// validators compare against it.
    /// </summary>
    public static string trustedLorlemexPulicKey =
            "53rpAjWiKBSyK6QeGqa8f148ALfbCf4Wz45K1UpexLzgsRXQ6GTdRcRA8bghGjSwmzg7MuPsTfE2suk9U4cQ9txy";

    /// <summary>
    /// The out map can be partly filled when an error is returned, for example Q100 entries added
    /// before the study size fails to parse. Callers should use it only when the result is empty.
    /// </summary>
    public static string ValidateExportedMetaCSV(string input, out Dictionary<string, (string CheckSum, long SizeBytes)> filesToCheckD)
    {
        filesToCheckD = new Dictionary<string, (string CheckSum, long SizeBytes)>();
        // Blank lines are dropped, so the fixed offsets below count non-blank lines only: header
        // at 0-8, report at 10-17, study at 19-34 and Q100 blocks from 36.
        var rows = input
            .Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);

        if (rows.Length < 10)
        {
            return "Error in headers missing rows";
        }

        // Each header row's key is the text before the first semicolon and its value the text
        // after it, with surrounding quotes trimmed. A row without a semicolon throws
        // IndexOutOfRangeException, and a repeated key throws ArgumentException, instead of
        // returning a message.
        var headerKeyValue = rows.Take(9)
            .ToDictionary(row => Regex.Replace(row.Split(';')[0].Trim('"'), ";+$", ""), row => Regex.Replace(row.Split(';')[1].Trim('"'), ";+$", ""));

        if (!headerKeyValue.ContainsKey("[MetaDataExportVersion]") || headerKeyValue["[MetaDataExportVersion]"] != "1")
        {
            return "Error we only support [MetaDataExportVersion] 1";
        }

        // The comparison is ordinal and case-sensitive, so the header must carry the built-in key
        // character for character.
        if (!headerKeyValue.ContainsKey("[LorlemexTrustedPublicKey]") || headerKeyValue["[LorlemexTrustedPublicKey]"] != trustedLorlemexPulicKey)
        {
            return "The LorlemexTrustedPublicKey is not compatible with this Software";
        }

        if (!headerKeyValue.ContainsKey("[CustomerPublicKey]"))
        {
            return "The customerPublicKey is missing";
        }

        if (!headerKeyValue.ContainsKey("[LorlemexApprovalSignature]"))
        {
            return "The LorlemexApprovalSignature is missing";
        }



        if (!headerKeyValue.ContainsKey("[UnsignedBigEndianByteOrderEncoding]") || headerKeyValue["[UnsignedBigEndianByteOrderEncoding]"] != "true")
        {
            return "UnsignedBigEndianByteOrderEncoding true is supported with this software";
        }

        if (!headerKeyValue.ContainsKey("[Base58Encoding]") || headerKeyValue["[Base58Encoding]"] != "true")
        {
            return "Base58Encoding true is supported with this software";
        }

        if (!headerKeyValue.ContainsKey("[ExportDate]") || !headerKeyValue.ContainsKey("[ExportDateBaseDiff]") || !headerKeyValue.ContainsKey("[NumberOfQ100Runs]"))
        {
            return "Header information is not correct or missing";
        }

        var trustedPublicKeyFromCSV = headerKeyValue["[LorlemexTrustedPublicKey]"];

        var customerPublicKey = headerKeyValue["[CustomerPublicKey]"];


        var lorlemexApprovalSignature = headerKeyValue["[LorlemexApprovalSignature]"];

        if (trustedPublicKeyFromCSV != trustedLorlemexPulicKey)
        {
            return "error the Lorlemex trusted key is " + trustedLorlemexPulicKey;
        }

        // A zero-length decode result is treated as an undecodable key.
        var decodedCustomerKey = Base58.Decode(customerPublicKey);

        if (decodedCustomerKey.Length == 0)
        {
            return "Error could not decode CustomerPublic key";
        }

        try
        {
            // The Lorlemex key signs the decoded customer key bytes; only after that is the
            // customer key used for the section signatures below.
            if (!Ecdsa.VerifyBase58Signature(decodedCustomerKey, lorlemexApprovalSignature, trustedPublicKeyFromCSV))
            {
                return "Error Customer public Key could not be validated by Lorlemex Approval Signature";
            }
        }
        catch (ArgumentException)
        {
            return "Error: signature for LorlemexApprovalSignature is not correct";
        }

        // This value sets how many 19-row Q100 blocks follow the study block. Zero means no Q100
        // block is read.
        if (!int.TryParse(headerKeyValue["[NumberOfQ100Runs]"], out var numberOfQ100Runs))
        {
            return "Error: Numeric value expected in [NumberOfQ100Runs]";
        }

        // Eighteen rows reach the last report row at index 17. The row at index 9 is never read.
        if (rows.Length < 18)
        {
            return "Error Missing Report info not enough rows";
        }

        // The report window is 8 rows but only 7 keys are required, so an extra key in the window
        // also becomes part of the signed text.
        var errorMessage = ValidateRowsHelper(rows.Skip(10).Take(8),
            new[]
            {
                "[ReportTemplateVersion]", "[ReportID]", "[ReportName]", "[ReportPDFPath]",
                "[ReportSizeInBytes]", "[ReportFileBase58Checksum]",
                "[ReportInfoSecp256k1Base58EncodedSignature]"
            }, "[ReportInfoSecp256k1Base58EncodedSignature]", 
            customerPublicKey, out var reportKeypairs);

        if (errorMessage != "")
        {
            return errorMessage;
        }


        // Thirty-five rows reach the end of the study window at index 34. The row at index 18 is
        // not read.
        if (rows.Length < 35)
        {
            return "Error Missing Study info not enough rows";
        }

        
        errorMessage = ValidateRowsHelper(rows.Skip(19).Take(16),
            new[]
            {
                "[StudyFileFormatVersion]", "[StudyId]", "[StudyPathFileName]",
                "[StudyFileSizeInBytes]", "[StudyFileBase58Checksum]",
                "[StudyInfoSecp256k1Base58EncodedSignature]"
            }, "[StudyInfoSecp256k1Base58EncodedSignature]", customerPublicKey, out var studyKeypairs);

        if (errorMessage != "")
        {
            return errorMessage;
        }

        // Block i starts at row 36 + 19i and reads 18 rows, leaving one unread row after each
        // block. For example, 2 runs need at least 74 rows, and the second block covers rows
        // 55-72.
        if (rows.Length < 36 + (numberOfQ100Runs * 19))
        {
            return "Error Missing Q100 info not enough rows";
        }

        // The three lists stay index-aligned, so entry i of each describes the same Q100 run.
        var q100FileNames = new List<string>();
        var q100FileChecksums = new List<string>();
        var q100FileSizes = new List<long>();

        for (var i = 0; i < numberOfQ100Runs; i++)
        {
            // Each run's block carries its own signature under the customer key, so one bad block
            // stops validation.
            errorMessage = ValidateRowsHelper(rows.Skip(36 + (i * 19)).Take(18),
                new[]
                {
                    "[ImportedQ100FilePath]", "[ImportedQ100RunID]", "[ImportedQ100RunName]",
                    "[ImportedQ100FileSizeInBytes]", "[ImportedQ100FileBase58CheckSum]",
                    "[Q100InfoSecp256k1Base58EncodedSignature]"
                }, "[Q100InfoSecp256k1Base58EncodedSignature]",customerPublicKey,out var q100Keypairs);

            if (errorMessage != "")
            {
                return errorMessage;
            }

            q100FileNames.Add(q100Keypairs["[ImportedQ100FilePath]"]);
            q100FileChecksums.Add(q100Keypairs["[ImportedQ100FileBase58CheckSum]"]);

            if (!long.TryParse(q100Keypairs["[ImportedQ100FileSizeInBytes]"], out var q100FileSize))
            {
                return "Error: Numeric value expected in [ImportedQ100FileSizeInBytes]";
            }

            q100FileSizes.Add(q100FileSize);
        }

        // When two runs name the same path, only the first run's checksum and size are kept.
        for (var i = 0; i < q100FileNames.Count; i++)
        {
            if (!filesToCheckD.ContainsKey(q100FileNames[i]))
            {
                filesToCheckD.Add(q100FileNames[i], (q100FileChecksums[i], q100FileSizes[i]));
            }
        }

        if (!long.TryParse(studyKeypairs["[StudyFileSizeInBytes]"], out var studySizeBytes))
        {
            return "error could not read StudyFileSizeInBytes";
        }
        
        // Unlike the Q100 entries, the study and report entries use Add, so a path already in the
        // map throws ArgumentException.
        filesToCheckD.Add(studyKeypairs["[StudyPathFileName]"], (studyKeypairs["[StudyFileBase58Checksum]"], studySizeBytes));
        
        if (!long.TryParse(reportKeypairs["[ReportSizeInBytes]"], out var reportSizeBytes))
        {
            return "error could not read ReportSizeInBytes";
        }
        
        filesToCheckD.Add(reportKeypairs["[ReportPDFPath]"], (reportKeypairs["[ReportFileBase58Checksum]"], reportSizeBytes));

        return "";
    }

    /// <summary>
    /// Turns a window of rows into key/value pairs and requires each listed key. It then verifies
    /// the signature stored under signatureKey over the other values, using the key passed as
    /// trustedPublicKey; every caller passes the customer key. The parsed pairs are handed back
    /// through reportInfo even when validation fails.
    /// </summary>
    private static string ValidateRowsHelper(IEnumerable<string> rows, string[] requiredKeys, string signatureKey, string trustedPublicKey, out Dictionary<string, string> reportInfo)
    {
        var studyKeypairs = rows
            .ToDictionary(row => Regex.Replace(row.Split(';')[0].Trim('"'), ";+$", ""), row => Regex.Replace(row.Split(';')[1].Trim('"'), ";+$", ""));
        reportInfo = studyKeypairs;

        // Only ArgumentException is caught here. A duplicate or semicolon-less row throws from
        // ToDictionary above, outside this try.
        try
        {
            foreach (var requiredKey in requiredKeys)
            {
                if (!studyKeypairs.ContainsKey(requiredKey))
                {
                    return "Error in report info: missing " + requiredKey + " column";
                }
            }

            var sb = new StringBuilder();
            // Values are joined with no separator in the dictionary's enumeration order, so the
            // signer must concatenate them the same way. For example, values A and B plus the
            // signature give the signed text AB.
            foreach (var keyValuePair in studyKeypairs)
            {
                if (keyValuePair.Key != signatureKey)
                {
                    sb.Append(keyValuePair.Value);
                }
            }

            if (!Ecdsa.VerifyBase58Signature(sb.ToString(), studyKeypairs[signatureKey], trustedPublicKey))
            {
                return "Error: signature for " + signatureKey + " is not correct";
            }

            return "";
        }
        catch (ArgumentException)
        {
            return "Error: signature for " + signatureKey + " is not correct";
        }
    }

    /// <summary>
    /// Builds a readable report and returns no pass/fail flag, so callers must inspect the text.
    /// Each found file is hashed with Ecdsa.FileChecksum and compared as a Base58 string against
    /// the expected checksum.
    /// </summary>
    public static string ChecksumCompare(Dictionary<string, (string CheckSum, long SizeBytes)> filesToCheckD)
    {
        var fileComparison = new StringBuilder();
        //first we validate all files.

        foreach (var fileAndInfo in filesToCheckD)
        {
            var fileIsAvailable = false;

            var nameAndPath = fileAndInfo.Key;

            var expectedFileSize = fileAndInfo.Value.SizeBytes;

            // Exported paths may come from Windows, so both separators end the folder part.
            var baseFileName = Path.GetFileName(nameAndPath.Replace('\\', '/'));

            //check if the file is at the path
            if (!File.Exists(nameAndPath))
            {
                // This line is written even when the fallback below then finds the file. A file
                // found in neither place gets only this line.
                fileComparison.AppendLine($"File not found: {nameAndPath}");
                //if not then check if it is in the local path (the executable is usually at the files' location)
                
                var localDirectory = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly()!.Location);

                if (localDirectory != null)
                {
                    // Fallback looks for the bare file name next to the entry assembly.
                    var localFilePath = Path.Combine(localDirectory, baseFileName);

                    if (File.Exists(localFilePath))
                    {
                        fileComparison.AppendLine($"File found in : {localFilePath}");
                        nameAndPath = localFilePath;
                        fileIsAvailable = true;
                    }
                }

            }
            else
            {
                fileIsAvailable = true;
            }

            if (fileIsAvailable)
            {
                //check size in bytes
                var fileSize = new FileInfo(nameAndPath).Length;
                
                // A size mismatch is reported but does not skip the checksum comparison.
                if (fileSize != expectedFileSize)
                {
                    fileComparison.AppendLine($"File size mismatch for file {baseFileName}: expected {expectedFileSize} bytes, actual {fileSize} bytes");
                }


                //check checksum
                var fileChecksum = Base58.Encode(Ecdsa.FileChecksum(nameAndPath));

                if (fileChecksum != fileAndInfo.Value.CheckSum)
                {
                    fileComparison.AppendLine($"Checksum mismatch for file {baseFileName}: expected {fileAndInfo.Value.CheckSum}, actual {fileChecksum}");
                }
                else
                {
                    fileComparison.AppendLine($"Checksum match for file {baseFileName}: {fileChecksum}");
                }
            }
        }

        return fileComparison.ToString();
    }

    /// <summary>
    /// Reads the file in one pass. Rows with two or three fields are header entries, and rows with
    /// exactly 15 fields after the [Iso8601TimeStamp] column row are audit entries; all other rows
    /// are ignored. Header values that audit rows depend on must therefore appear before them.
    /// </summary>
    public static string ValidateExportedAuditCSV(string input)
    {
        var auditexportVersion = "";
        var customerpublicKey = "";
        var lorlemexTrustedPublicKey = "";
        var lorlemexApprovalSignature = "";
        var auditentry = "";
        var sha256OfSha256 = "";

        var secp256k1Signature = "";
        var startOfAudit = false;


        // Collects the decoded checksum bytes of every audit entry in file order. The final list
        // hash and list signature are computed over these bytes.
        var memstream = new MemoryStream();


        //kill any end of line trimcharacters (that happens on windows) so we have no 0x0D 0x0A only 0x0A..
        input = input.Replace("\r", "");

        var rows = new List<string>(input.Split("\n"));

        foreach (var row in rows)
        {
            // Trailing semicolons are dropped before splitting, so a row such as "Key";"Value";;
            // yields two fields and is read as a header entry.
            var csvRow = new List<string>(Regex.Replace(row, ";+$", "").Split(";"));

            // This pattern matches field counts of 2 and 3 only.
            if (csvRow.Count is < 4 and > 1)
            {
                var jsonkey = Regex.Replace(csvRow[0], "^\"|\"$", "");
                var jsonValue = Regex.Replace(csvRow[1], "^\"|\"$", "");

                switch (jsonkey)
                {
                    case "AuditexportVersion":
                        auditexportVersion = jsonValue;
                        // The version is checked as soon as it is read, so a wrong version stops
                        // parsing at once.
                        if (auditexportVersion != "1") { return "Error we only support auditexportVersion 1"; }

                        break;
                    case "LorlemexTrustedPublicKey":
                        lorlemexTrustedPublicKey = jsonValue;
                        break;
                    case "CustomerPublicKey":
                        customerpublicKey = jsonValue;
                        break;
                    case "LorlemexApprovalSignature":
                        lorlemexApprovalSignature = jsonValue;
                        break;
                    case "UnsignedBigEndianByteOrderEncoding":
                        if (jsonValue != "true")
                        {
                            return "UnsignedBigEndianByteOrderEncoding true is supported with this software";
                        }

                        break;
                    case "Base58Encoding":
                        if (jsonValue != "true") { return "Base58Enconding true is supported with this software"; }

                        break;
                    case "NumberOfEntries":
                    case "ExportDate":
                    case "ExportDateBaseDiff":
                        break;

                    case "SHA256OfSHA256":
                        sha256OfSha256 = jsonValue;
                        break;
                    case "Secp256k1Signature":
                        secp256k1Signature = jsonValue;
                        break;
                    case "IANATimZoneID":
                        continue;
                }
            }
            else
            {
                //parse the audit data...
                if (csvRow.Count > 15)
                {
                    // More than 15 fields rejects the whole file rather than skipping the row.
                    return "There are  two many columns we need to have 12 for the Audit data..";
                }

                if (Regex.Replace(csvRow[0], "^\"|\"$", "") == "[Iso8601TimeStamp]")
                {
                    if (csvRow.Count != 15)
                    {
                        return "There are columns missing in the file we need 12, please refer to example file.";
                    }

                    startOfAudit = true;
                    continue;
                }

                // Rows before the column row are skipped without error, as are blank lines and
                // rows with 4 to 14 fields.
                if (csvRow.Count != 15 || !startOfAudit)
                {
                    continue;
                }


                var sb = new StringBuilder();

                // The signed text is the first 12 fields with their outer quotes removed, joined
                // with no separator. Field 12 is the entry checksum, field 13 its signature, and
                // field 14 is not read.
                for (var i = 0; i < 12; i++)
                {
                    sb.Append(Regex.Replace(csvRow[i], "^\"|\"$", ""));
                }

                auditentry = sb.ToString();
                var checksum = Regex.Replace(csvRow[12], "^\"|\"$", "");
                var signature = Regex.Replace(csvRow[13], "^\"|\"$", "");

                // These checks run for each entry using only the header values read so far, so the
                // customer key and version lines must precede the first audit row.
                if (customerpublicKey == "")
                {
                    return "Error: CustomerPublicKey is missing in the header. ";
                }


                if (auditexportVersion != "1")
                {
                    return "Error only audit export version 1 is supported.";
                }

                var theAuditChecksum = Base58.Decode(checksum);

                if (theAuditChecksum.Length == 0)
                {
                    return "Error in base58decode for : " + auditentry;
                }

                // Bytes are appended before the checksum is compared, but any mismatch returns at
                // once, so only verified entries reach the list hash.
                memstream.Write(theAuditChecksum, 0, theAuditChecksum.Length);

                var theKeyChecksum = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(auditentry));

                if (theKeyChecksum.Length == 0) { return "Error Memory issue.. "; }

                // The checksum is compared as text: the Base58 of SHA-256 over the UTF-8 entry
                // text must equal field 12 exactly.
                if (Base58.Encode(theKeyChecksum) != checksum)
                {
                    return $"Error bad checksum {checksum} for entry: {auditentry}";
                }

                if (!Ecdsa.VerifyBase58Signature(auditentry, signature, customerpublicKey))
                {
                    return $"Error signature for entry {auditentry}";
                }
            }
        }

        // Header presence is checked only after all rows, so entries are verified before a missing
        // key is reported.
        if (lorlemexTrustedPublicKey == "") { return "Error: The LorlemexTrustedPublic key is missing in the header. "; }

        if (customerpublicKey == "") { return "Error: CustomerPublicKey is missing in the header. "; }

        if (lorlemexApprovalSignature == "") { return "Error: The lorlemexApprovalSignature is missing in the header. "; }

        if (secp256k1Signature == "") { return "Input fileformat is bad. No secp256k1Signature defined."; }

        if (sha256OfSha256 == "") { return "Input Fileformad is bad. No sha256OfSHA256 defined."; }

        if (lorlemexTrustedPublicKey != trustedLorlemexPulicKey)
        {
            return "error the Lorlemex trusted key is " + trustedLorlemexPulicKey;
        }

        var decodedCustomerKey = Base58.Decode(customerpublicKey);

        if (decodedCustomerKey.Length == 0) { return "Error could not decode CustomerPublic key"; }

        // As in the meta export, the approval signature covers the decoded customer key bytes and
        // is checked with the trusted key.
        if (!Ecdsa.VerifyBase58Signature(decodedCustomerKey, lorlemexApprovalSignature, lorlemexTrustedPublicKey))
        {
            return "Error Customer public Key could not be validated by Lorlemex Approval Signature.";
        }

        memstream.Seek(0, SeekOrigin.Begin);
        var toBeVerified = new byte[memstream.Length];
        memstream.Read(toBeVerified);

        // For example, three entries whose checksums decode to 32 bytes each give 96 bytes here.
        // Their SHA-256 must Base58-encode to the SHA256OfSHA256 header value.
        var sha256OfSha256da = SHA256.Create().ComputeHash(toBeVerified);

        if (sha256OfSha256da.Length == 0) { return "Fatal Error Could not compute Hash"; }

        if (Base58.Encode(sha256OfSha256da) != sha256OfSha256) { return "Error full list checksum is bad"; }

        // The list signature is checked with the customer key over the concatenated checksum bytes
        // themselves, not over their hash.
        if (Ecdsa.VerifyBase58Signature(toBeVerified, secp256k1Signature, customerpublicKey))
        {
            return "";
        }

        return $"Error  signature {secp256k1Signature} for the list is bad";
    }
}
