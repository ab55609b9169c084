/*
 * Checks exported CSV text or, given an empty string, runs a diagnostic self-test, and returns a
 * readable report in either case. Submit looks at the first line for a header marker that tells a
 * metadata export from an audit export. It then sends the text to the matching validator,
 * preferring the injected service and falling back to a static validator. The self-test writes a
 * test audit entry, exports audit and fake metadata CSV, round-trips text through Base58, and
 * signs and verifies with secp256k1 keys, appending each step to one string.
 */
using EFDataAccessLibrary.Models;
using Pelmemex.Blackberry.Services;
using P11UtilsLibrary.BaseEncoding;
using P11UtilsLibrary.EllipticCurve;
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text;

namespace Pelmemex.Blackberry.BusinessLogic
{
    public static class MetaVerifyUtils
    {
        /// <summary>
        /// Returns one of three kinds of text: a validation message, the self-test report, or an
        /// ArgumentException message preceded by a line break.
        /// </summary>
        public static string Submit(string submitData, MetaDataExportService metaDataExportService, AuditService auditService)
        {
            var ret = "";
            try
            {
                if (submitData != "")
                {
                    var retValidation = "Error: CSV file not supported.";

                    // Splitting on CRLF, CR or LF gives the same lines whatever the line endings,
                    // and dropping blank lines means trailing newlines do not count as rows.
                    var lines = submitData.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                    // At least a header and one data row are needed. Single-line or unrecognised
                    // input keeps the unsupported-CSV message, while "MetaDataExportVersion;1\nx"
                    // gives two lines and reaches the metadata validator.
                    if(lines.Length>1)
                    {
                        var checkLine = lines[0] ?? string.Empty;

                        // Contains is used rather than StartsWith, so the marker may sit anywhere
                        // in the first line. The metadata marker is tested first, so a header
                        // holding both markers is treated as metadata.
                        if (checkLine.Contains("MetaDataExportVersion"))
                        {
                            // An empty string from the validator means success. Without a service
                            // the validator is called directly.
                            retValidation = metaDataExportService?.ValidateExportedMetaCSV(submitData) ?? P11UtilsLibrary.LorlemexCSVValidator.ValidateExportedMetaCSV(submitData, out _);
                            if (retValidation == "")
                            {
                                retValidation = "MetaData export Data validated successfully";
                            }
                        }
                        else if (checkLine.Contains("AuditexportVersion"))
                        {
                            // As with metadata, the static validator also runs when a present
                            // service returns null, and an empty result is replaced by a success
                            // message.
                            retValidation = auditService?.ValidateExportedAuditCSV(submitData) ?? AuditImportExport.ValidateExportedAuditCSV(submitData);
                            if (retValidation == "")
                            {
                                retValidation = "Audit export Data validated successfully";
                            }
                        }
                    }

                    // Non-empty input always returns here, so the self-test below is reached only
                    // for an empty string.
                    return retValidation;
                }
                if (submitData == "")
                {
                    //Audit trail selftest
                    ret = AuditMetaESDASelftest(metaDataExportService, auditService);
                }
            }
            catch (ArgumentException ex)
            {
                // ret is still empty here, because the exception stops the assignment, so the
                // result is a line break followed by the message. Other exception types reach the
                // caller.
                ret += "\r\n" + ex.Message;
            }
            return ret;
        }

        /// <summary>
        /// The audit and metadata sections are skipped when their service is null, while the Base58
        /// and signature checks always run, so the report is never empty.
        /// </summary>
        private static string AuditMetaESDASelftest(MetaDataExportService metaDataExportService, AuditService auditService)
        {
            var ret = ""; 
            if (auditService != null)
            {
                if (auditService.P11LogAuditData(new AuditEntry
                {
                    StudyID = "No study ID",
                    ImportedRunIds = "Test test ",
                    EntryType = AuditEntryEventType.Information,
                    ChangedProperty = "Nothing here just testing",
                    OldValue = "Unit Test",
                    NewValue = "oäö testing",
                    Description = "AuditMetaESDASelftest to used during testing phase"
                }))
                {
                    ret += @"Added  test audit trail successfully. . " + "\r\n";
                }
                ret += @"Export Audit Trail to CVS----------------------" + "\r\n";
                List<Audit> auditsToWrite = new List<Audit>();
                // The list passed in is new and empty, so this section shows the CSV produced for
                // zero audit records.
                var auditCSVData = auditService?.ConvertAuditListToCSV(auditsToWrite);
                ret += auditCSVData;
                ret += @"------------------------------------------------" + "\r\n";               
            }
            if (metaDataExportService != null)
            {
                metaDataExportService.MakeFakeData();
                ret += @"Export Fake MetaData ----------------------" + "\r\n";
                var metaCSVData = metaDataExportService.MetaDataExportCSV();
                ret += metaCSVData;
                ret += @"------------------------------------------------" + "\r\n";
            }

            ret += @"Base58 encoding/decoding input-------------------" +"\t\r\n";

            // step 1: Convert a string to bytes
            byte[] inputBytes = Encoding.UTF8.GetBytes("Kalle anka Test test åäö 12345678910 ");

            // step 2: Encode the bytes using Base58 encoding
            string encodedString = Base58.Encode(inputBytes);
            // step 3: Decode the Base58 encoded string back to bytes
            byte[] decodedBytes = Base58.Decode(encodedString);
            // step 4: Convert the decoded bytes back to a string
            string decodedString = Encoding.UTF8.GetString(decodedBytes);
            // BitConverter.ToString renders bytes as dash-separated hex pairs, for example bytes
            // 0x0A and 0xFF as 0A-FF, so the input and decoded lines can be compared byte by byte.
            string inputHexString = BitConverter.ToString(inputBytes);
            string decodedHexString = BitConverter.ToString(decodedBytes);

            ret += $@"UTF8inputBytes({inputBytes.Length})        {"\t\t"}:[{inputHexString}]{"\r\n"}";
            ret += $@"UTF8DecodedBytes    {"\t\t"}:[{decodedHexString}]{"\r\n"}";
            ret += $@"Base58EncodedString({encodedString.Length}){"\t"}:[{encodedString}]{"\r\n"}";
            ret += $@"Decoded Text{"\t\t\t\t"}:[{decodedString}]{"\r\n"}";
            ret += $@"------------------------";



            ret += $@"{"\r\n"}Testing secp256k1 signature based in input ---------";
            ret += $@"{"\r\n"}Generating new private key{"\r\n"}";
            //Generate New private key, that is signing our text
            var MyNewPrivateKey = new PrivateKey("secp256k1"); 
            
            // A fresh key pair is made on each run, so the printed keys and signature differ every
            // time, and only the valid or invalid verdict can be compared across runs.
            var MyNewPublicKey = MyNewPrivateKey.GetPublicKey();
            var MyNewPublicKeyBase58 = MyNewPublicKey.ToBase58();
            var MyNewPrivateKeyBase58 = MyNewPrivateKey.ToBase58();
            var MyNewMessageToSign = "Kalle anka Test test åäö 12345678910 ";
            // Timing starts after key generation and stops before the library self-test, so it
            // covers signing, encoding, parsing the fixed key and both verifications.
            var MyTestDateStart = DateTime.UtcNow; 

            Signature MyNewSignature = Ecdsa.ComputeSignature(MyNewMessageToSign, MyNewPrivateKey);
            var NewSignatureBase58 = MyNewSignature.ToBase58();
            ret += $@"PublicBase58 ({MyNewPublicKeyBase58.Length})    {"\t\t"}:[{MyNewPublicKeyBase58}]{"\r\n"}";
            ret += $@"PrivateBase58 ({MyNewPrivateKeyBase58.Length})  {"\t\t"}:[{MyNewPrivateKeyBase58}]{"\r\n"}";
            ret += $@"SignatureBase58 ({NewSignatureBase58.Length}){"\t"}:[{NewSignatureBase58}]{"\r\n"}";
           
            if (Ecdsa.VerifySignature(MyNewMessageToSign,MyNewSignature, MyNewPublicKey))
            {
                ret += @"Electornic signature valid " + "\r\n";
            }
            else
            {
                ret += @"Electornic signature Invalid " + "\r\n";
            }

            ret += $@"--------------------";
            ret += $@"{"\r\n"}Testing preloaded trusted public Key & Message signature {"\r\n"}";
            // The fixed key and signature are checked against the same message as the fresh pair,
            // so this verdict is valid only if that signature was made over exactly this message
            // with the matching private key.
            var trustedPublicKeyBase58 = "fRrmHCauMxbfsLS6PnWYtNrgge4R6Vcz9rhG577ckNWXoKVhS3mrWZAzeUvngLdbQGxZ1WCqWWU7DH2PTjf8fiN";
            var signatureBase58 = "DnvBg7Wjc3W3DEpwmMdizywobEDz8QWsb3DedamBng9hXZ8sVjSfVCQ3JjgqusXvrrdfzCnqmC5ZQQiTqce8tLzT3A";
            var trustedPublicKey = PublicKey.FromBase58(trustedPublicKeyBase58);
            var signature = Signature.FromBase58(signatureBase58);
            ret += $@"TrustedPublicBase58({trustedPublicKeyBase58.Length})    {"\t"}:[{trustedPublicKeyBase58}]{"\r\n"}";
            ret += $@"SignatureBase58 ({signatureBase58.Length})       {"\t"}:[{signatureBase58}]{"\r\n"}";
            ret += $@"Message{"\t\t\t\t\t"}:[{MyNewMessageToSign}]{"\r\n"}";

            if (Ecdsa.VerifySignature(MyNewMessageToSign, signature, trustedPublicKey))
            {
                ret += @"Electornic signature valid " + "\r\n";
            }
            else
            {
                ret += @"Electornic signature Invalid " + "\r\n";
            }
            var MyTestDateStop = DateTime.UtcNow;
            // The time is printed with two decimals, so 3.456 ms shows as 3.46ms.
            var tid = (MyTestDateStop - MyTestDateStart).TotalMilliseconds;
            ret += $@"Calculation time total {"\t"}:{tid:0.00}ms{"\r\n"}";
            ret += $@"--------------------{"\r\n"}";
            ret += Ecdsa.SelfTest();

            return ret;
        }       
    }
}
