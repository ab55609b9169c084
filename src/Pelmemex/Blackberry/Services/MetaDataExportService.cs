/*
 * Assembles and signs the metadata CSV for an analysis report. PopulateMetaData or MakeFakeData
 * fills three private section lists, and MetaDataExportCSV then writes the unsigned header rows
 * followed by each section and its signature row. It takes the keys, the organization and the
 * signatures from the SigningService. Every value goes through AuditHelper.CleanStringWYSIWYG, and
 * a section's signature covers its cleaned values concatenated without separators. The finished
 * text is checked by ValidateExportedMetaCSV before it is returned, so a caller gets either a CSV
 * that passes that check or an empty string.
 */
using System.Text;
using P11UtilsLibrary;
using P11UtilsLibrary.BaseEncoding;
using P11UtilsLibrary.EllipticCurve;
using P11UtilsLibrary.Time;
using Pelmemex.Blackberry.BusinessLogic;
using Pelmemex.Blackberry.Interfaces;
using PrilaLix;
using PrilaLix.DataModel;

namespace Pelmemex.Blackberry.Services
{
    /// <summary>
    /// Builds the signed metadata CSV that goes with an analysis report: a header with the keys,
    /// then a report section, a study section and one section per imported Q100 run. Each section
    /// is signed with the customer key over its values (signature excluded) concatenated in row
    /// order. The layout is the one LorlemexCSVValidator.ValidateExportedMetaCSV reads: 9 header
    /// rows, a separator row, 8 report rows, a separator row, 16 study rows, a separator row, and
    /// 18 rows plus a separator row per run.
    /// </summary>
    public sealed class MetaDataExportService
    {
        /// <summary>
        /// Supplies the header keys, the organization and every section signature, so all sections
        /// of one export are signed with the same key pair.
        /// </summary>
        private readonly SigningService _signingService;

        /// <summary>
        /// The section lists hold key/value pairs in output order. Each list is one row short of
        /// its section because the signature row is appended while writing. Populating replaces
        /// these lists rather than adding to them, and calling MetaDataExportCSV before any
        /// populate call yields "".
        /// </summary>
        private List<(string Key, string Value)> _reportInfo = new();
        private List<(string Key, string Value)> _studyInfo = new();
        /// <summary>
        /// One inner list per plate that has an imported Q100 file; its count becomes
        /// [NumberOfQ100Runs].
        /// </summary>
        private List<List<(string Key, string Value)>> _q100Infos = new();

        public MetaDataExportService(SigningService signingService)
        {
            _signingService = signingService;
        }

        /// <summary>
        /// Collects the report, the study copy and the imported Q100 runs of the plates of the
        /// included panels (all plates when no panel is given).
        /// </summary>
        public void PopulateMetaData(IStudyData studyData, string serverVersion, List<Guid> includedPanels, ReportInfo reportInfo, StudyFileInfo studyFileInfo)
        {
            var project = studyData.CurrentProject;
            // A null or empty includedPanels keeps every plate. Otherwise a plate needs a panel
            // whose GUID is listed, so plates without a panel are dropped.
            var plates = project.Plates
                .Where(p => includedPanels == null || includedPanels.Count == 0 || (p.Panel != null && includedPanels.Contains(p.Panel.GUID)))
                .ToList();

            // Checksums here are computed from the files on disk at call time. A missing path
            // gives an empty value, but the row is still written and signed.
            _reportInfo = new List<(string Key, string Value)>
            {
                ("[ReportTemplateVersion]", reportInfo.ReportTemplateVersion),
                ("[ReportID]", reportInfo.ReportID),
                ("[ReportName]", reportInfo.ReportName),
                ("[ReportPDFPath]", reportInfo.ReportFilePath),
                ("[ReportSizeInBytes]", reportInfo.ReportFileSizeInBytes.ToString()),
                ("[ReportFileBase58Checksum]", FileChecksum(reportInfo.ReportFilePath)),
                ("[ReportStudyID]", reportInfo.StudyID),
            };

            // Times without a value become empty strings. [IncludedPanels] joins the distinct
            // Name:Version pairs of the kept plates in plate order, e.g. three plates on panel P
            // version 2 followed by one on Q version 1 give "P:2,Q:1".
            _studyInfo = new List<(string Key, string Value)>
            {
                ("[StudyFileFormatVersion]", "1"),
                ("[StudyId]", IdConverter.ToShortId(project.GUID.ToString("D"))),
                ("[StudyName]", project.Name),
                ("[StudyPathFileName]", studyFileInfo.Path),
                ("[StudyFileSizeInBytes]", studyFileInfo.Size.ToString()),
                ("[StudyFileBase58Checksum]", FileChecksum(studyFileInfo.Path)),
                ("[StudySaveVersion]", project.SaveVersion.ToString()),
                ("[StudyCreationTimeUTC]", project.CreationTimeUTC.HasValue ? Iso8601.ToIso8601UTC(project.CreationTimeUTC.Value) : ""),
                ("[StudyModificationTimeUTC]", project.ModificationTimeUTC.HasValue ? Iso8601.ToIso8601UTC(project.ModificationTimeUTC.Value) : ""),
                ("[ReportGenerationTimeUTC]", project.ReportGenerationTimeUTC.HasValue ? Iso8601.ToIso8601UTC(project.ReportGenerationTimeUTC.Value) : ""),
                ("[PanelType]", project.PanelType.ToString()),
                ("[IncludedPanels]", string.Join(",", plates.Where(p => p.Panel != null).Select(p => p.Panel.Name + ":" + p.Panel.Version).Distinct())),
                ("[ImportedRunIds]", project.ImportedRunIds),
                ("[ServerVersion]", serverVersion),
                ("[Organization]", _signingService.Organization),
            };

            // Only plates with a Q100 file path get a run section. Unlike the report and the
            // study, the Q100 checksum is taken from the plate as stored and not recomputed from
            // the file. A plate without a panel yields a null panel name and version, which are
            // written as empty values.
            _q100Infos = plates
                .Where(p => !string.IsNullOrEmpty(p.Q100FilePath))
                .Select(p => new List<(string Key, string Value)>
                {
                    ("[ImportedQ100FilePath]", p.Q100FilePath),
                    ("[ImportedQ100RunID]", p.RunDataID),
                    ("[ImportedQ100RunName]", p.RunName),
                    ("[ImportedQ100FileSizeInBytes]", p.Q100FileSizeInBytes.ToString()),
                    ("[ImportedQ100FileBase58CheckSum]", p.Q100FileChecksum),
                    ("[PlateName]", p.Name),
                    ("[PanelName]", p.Panel?.Name),
                    ("[PanelVersion]", p.Panel?.Version.ToString()),
                    ("[PanelLotID]", p.PanelLotID),
                    ("[SamplePlateLotID]", p.SamplePlateLotID),
                    ("[SamplePlateManifestName]", p.SamplePlateManifestName),
                    ("[AssayType]", p.AssayType),
                    ("[RunUser]", p.RunUser),
                    ("[IFCFormat]", p.IFCFormat),
                    ("[NormalisationMethod]", p.NormalisationMethod.ToString()),
                    ("[QCReviewComplete]", p.QCReviewComplete.ToString()),
                    ("[QCReviewCompletedBy]", p.QCReviewCompletedBy),
                })
                .ToList();
        }

        /// <summary>
        /// The signed CSV, or "" when nothing was populated or the result does not pass its own
        /// validation.
        /// </summary>
        public string MetaDataExportCSV()
        {
            // Run sections may be empty, but the report and study lists must have rows. Both
            // populate methods always fill them, so an empty list here means no populate call
            // happened.
            if (_reportInfo.Count == 0 || _studyInfo.Count == 0)
            {
                return "";
            }

            var sb = new StringBuilder();
            AppendRow(sb, "[MetaDataExportVersion]", "1");
            // Header rows go through AppendRow directly and are not covered by any section
            // signature.
            AppendRow(sb, "[LorlemexTrustedPublicKey]", _signingService.OlinkPublicKey);
            AppendRow(sb, "[CustomerPublicKey]", _signingService.VerifyingPublicKey);
            AppendRow(sb, "[LorlemexApprovalSignature]", _signingService.ApprovalSignature);
            AppendRow(sb, "[UnsignedBigEndianByteOrderEncoding]", "true");
            AppendRow(sb, "[Base58Encoding]", "true");
            // This is local time, not UTC; the next row gives the reader the local zone's standard
            // offset.
            AppendRow(sb, "[ExportDate]", Iso8601.ToIso8601ms(DateTime.Now));
            // BaseUtcOffset ignores daylight saving. The minus sign is added by hand because the
            // hh format drops it: an offset of -5 hours gives "-05:00", and +1 hour gives "01:00"
            // with no plus sign.
            AppendRow(sb, "[ExportDateBaseDiff]", (TimeZoneInfo.Local.BaseUtcOffset < TimeSpan.Zero ? "-" : "") + TimeZoneInfo.Local.BaseUtcOffset.ToString(@"hh\:mm"));
            AppendRow(sb, "[NumberOfQ100Runs]", _q100Infos.Count.ToString());

            // Section marker rows are written raw, with no value field and no cleaning.
            sb.Append("\"[ReportInfo]\"\r\n");
            AppendSignedSection(sb, _reportInfo, "[ReportInfoSecp256k1Base58EncodedSignature]");
            sb.Append("\"[StudyInfo]\"\r\n");
            AppendSignedSection(sb, _studyInfo, "[StudyInfoSecp256k1Base58EncodedSignature]");
            sb.Append("\"[ImportedQ100Runs]\"\r\n");
            // Each run is signed on its own and closed by an end marker. With no runs, only the
            // [ImportedQ100Runs] marker follows the study section.
            foreach (var q100Info in _q100Infos)
            {
                AppendSignedSection(sb, q100Info, "[Q100InfoSecp256k1Base58EncodedSignature]");
                sb.Append("\"[EndOfQ100Run]\"\r\n");
            }

            var result = sb.ToString();
            // Any validation error discards the whole text, so a partial or inconsistent CSV is
            // never returned.
            if (ValidateExportedMetaCSV(result) != "")
            {
                return "";
            }
            return result;
        }

        /// <summary>
        /// "" when the CSV is a valid metadata export (header, keys and every section signature),
        /// else the error text.
        /// </summary>
        public string ValidateExportedMetaCSV(string input)
        {
            return LorlemexCSVValidator.ValidateExportedMetaCSV(input, out _);
        }

        /// <summary>
        /// Fills in a made-up report, study and two runs, for the self-test.
        /// </summary>
        public void MakeFakeData()
        {
            // Keys and order match PopulateMetaData exactly, so the self-test runs signing and
            // validation over the real layout.
            _reportInfo = new List<(string Key, string Value)>
            {
                ("[ReportTemplateVersion]", "1.0.0"),
                ("[ReportID]", "FakeReportID"),
                ("[ReportName]", "Fake report"),
                ("[ReportPDFPath]", "fake_report.pdf"),
                ("[ReportSizeInBytes]", "1024"),
                ("[ReportFileBase58Checksum]", Base58.Encode(new byte[32])),
                ("[ReportStudyID]", "FakeStudyID"),
            };

            _studyInfo = new List<(string Key, string Value)>
            {
                ("[StudyFileFormatVersion]", "1"),
                ("[StudyId]", "FakeStudyID"),
                ("[StudyName]", "Fake study"),
                ("[StudyPathFileName]", "fake_study.npx"),
                ("[StudyFileSizeInBytes]", "2048"),
                ("[StudyFileBase58Checksum]", Base58.Encode(new byte[32])),
                ("[StudySaveVersion]", "1"),
                ("[StudyCreationTimeUTC]", Iso8601.ToIso8601UTC(DateTime.UtcNow)),
                ("[StudyModificationTimeUTC]", Iso8601.ToIso8601UTC(DateTime.UtcNow)),
                ("[ReportGenerationTimeUTC]", Iso8601.ToIso8601UTC(DateTime.UtcNow)),
                ("[PanelType]", "Fake"),
                ("[IncludedPanels]", "Fake panel:1"),
                ("[ImportedRunIds]", "FAKE01,FAKE02"),
                ("[ServerVersion]", "0.0.0"),
                ("[Organization]", _signingService.Organization),
            };

            _q100Infos = new List<List<(string Key, string Value)>>();
            // Builds two runs, FAKE01 and FAKE02, matching the [ImportedRunIds] value above, so
            // [NumberOfQ100Runs] reads 2.
            for (var i = 1; i <= 2; i++)
            {
                _q100Infos.Add(new List<(string Key, string Value)>
                {
                    ("[ImportedQ100FilePath]", $"fake_run_{i}.q100"),
                    ("[ImportedQ100RunID]", $"FAKE0{i}"),
                    ("[ImportedQ100RunName]", $"Fake run {i}"),
                    ("[ImportedQ100FileSizeInBytes]", "4096"),
                    ("[ImportedQ100FileBase58CheckSum]", Base58.Encode(new byte[32])),
                    ("[PlateName]", $"Fake plate {i}"),
                    ("[PanelName]", "Fake panel"),
                    ("[PanelVersion]", "1"),
                    ("[PanelLotID]", ""),
                    ("[SamplePlateLotID]", ""),
                    ("[SamplePlateManifestName]", ""),
                    ("[AssayType]", ""),
                    ("[RunUser]", ""),
                    ("[IFCFormat]", ""),
                    ("[NormalisationMethod]", ""),
                    ("[QCReviewComplete]", "False"),
                    ("[QCReviewCompletedBy]", ""),
                });
            }
        }

        /// <summary>
        /// Values are cleaned like audit values (no ';', '"' or line breaks), so what is signed is
        /// what the validator reads back.
        /// </summary>
        private static void AppendRow(StringBuilder sb, string key, string? value)
        {
            // Each row has two quoted fields separated by ';' and ends with CRLF. Cleaning ensures
            // a value holds no ';', '"' or line break that could split the row, and a null value
            // becomes an empty quoted field.
            sb.Append("\"" + key + "\";\"" + Internal.AuditHelper.CleanStringWYSIWYG(value) + "\"\r\n");
        }

        /// <summary>
        /// For a section with the values "a;b" and "c", the signed text is "a,bc": the cleaned
        /// values concatenated in row order, without keys or separators.
        /// </summary>
        private void AppendSignedSection(StringBuilder sb, List<(string Key, string Value)> section, string signatureKey)
        {
            var signedText = new StringBuilder();
            foreach (var (key, value) in section)
            {
                // Cleaning here and again in AppendRow gives the same text, because cleaned text
                // has none of the replaced characters; the row therefore holds exactly what was
                // signed.
                var cleanValue = Internal.AuditHelper.CleanStringWYSIWYG(value);
                signedText.Append(cleanValue);
                AppendRow(sb, key, cleanValue);
            }

            // Only Item2 is written: the signature over the SHA-256 of the signed text, which
            // becomes the section's last row.
            AppendRow(sb, signatureKey, _signingService.ChecksumAndSign(signedText.ToString()).Item2);
        }

        private static string FileChecksum(string path)
        {
            // Returns empty when the path is empty or the file is absent, so a moved file gives an
            // empty checksum instead of an exception.
            return !string.IsNullOrEmpty(path) && File.Exists(path) ? Base58.Encode(Ecdsa.FileChecksum(path)) : "";
        }
    }
}
