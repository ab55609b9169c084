/*
 * Turns the open study into downloadable files: data tables, Octave data and report, sample plate
 * manifests, and the analysis report with its Part 11 companion files. Each public method first
 * checks that a study is open, locks the IStudyData object while it generates, and records the
 * export in a log and through AuditHelper, mostly together with an MD5 checksum of the file. Each
 * then returns the file bytes with a MIME type. Most of them put the file in a random temp path
 * when the caller gave none. The analysis report runs through AuditHelper, which calls
 * GenerateAllNeededAnalysisReportFiles as its action and ErrorActionAnalysisReport when that
 * action fails.
 */
using System.Security.Cryptography;

using EFDataAccessLibrary.Models;
using EFDataAccessLibrary.Repositories;

using Pelmemex.Blackberry.Data;
using Pelmemex.Blackberry.Helpers;
using Pelmemex.Blackberry.Interfaces;
using Pelmemex.Blackberry.Services;
using Pelmemex.Blackberry.Utils;

using Microsoft.AspNetCore.Http.Features;

using Newtonsoft.Json;

using PrilaLix;
using PrilaLix.DataModel;
using PrilaLix.Export;

using PdfSharpCore.Pdf;

using P11UtilsLibrary;

using Exception = System.Exception;

namespace Pelmemex.Blackberry.BusinessLogic
{
    public static class ExportUtils
	{

        /// <summary>
        /// Fills the metadata service from the study, the report info and the study copy details.
        /// It then writes the service's CSV as UTF-8 into the report folder as
        /// ReportID_&lt;id&gt;_StudyID_&lt;id&gt;_Metaexport.csv and returns that path. It throws
        /// when no service is given or when the CSV text is null or empty.
        /// </summary>
        private static string MetaDataExport(IStudyData studyData, string serverVersion, string studyID, List<Guid> includedPanels, ReportInfo reportInfo, StudyFileInfo studyCopyInfo, MetaDataExportService metaDataExportService)
        {
            if (metaDataExportService != null)
            {
                metaDataExportService.PopulateMetaData(studyData, serverVersion, includedPanels, reportInfo,studyCopyInfo);
                string csvContent = metaDataExportService.MetaDataExportCSV();
                if (string.IsNullOrEmpty(csvContent))
                {
                    throw new ArgumentException("No metadata entries generated for study");
                }

                string fileName = Path.Combine(reportInfo.ReportFileFolder, "ReportID_" + reportInfo.ReportID + "_" + "StudyID_" + studyID + "_Metaexport.csv");
                File.WriteAllText(fileName, csvContent, System.Text.Encoding.UTF8);
                return fileName;
            }
            else
            {
                throw new Exception("Audit log is invalid");
            }
        }
        

        /// <summary>
        /// Every audit entry stored for the study GUID must verify with an empty result string
        /// before any CSV is written. A null auditService yields null, which is not an empty
        /// string, so the first entry already throws. The CSV goes into dataPath as
        /// StudyID_&lt;id&gt;_Audit_log.csv.
        /// </summary>
        private static string AuditLogReportExport(Project project, string dataPath, string studyID, AuditRepository auditRepository, AuditService auditService)
        {
            List<Audit> auditList = auditRepository.GetAuditByStudyGUID(project.GUID.ToString());
            if (auditList.Count() == 0)
            {
                throw new ArgumentException("No audit entries match the study id");
            }

            foreach (Audit entry in auditList)
            {
                if (auditService?.VerifyAuditEntry(entry) != "")
                {
                    throw new Exception("Audit log is invalid");
                }
            }

            // A null service or an empty CSV result is treated the same way, as an invalid log.
            var csvContent = auditService?.ConvertAuditListToCSV(auditList) ?? "";

            if (csvContent == "")
            {
                throw new Exception("Audit log is invalid");
            }

            string fileName = Path.Combine(dataPath, "StudyID_" + studyID + "_Audit_log.csv");
            File.WriteAllText(fileName, csvContent, System.Text.Encoding.UTF8);
            return fileName;
        }


        /// <summary>
        /// The path chosen here is written back into fd.FilePath, so the caller can find the file
        /// afterwards.
        /// </summary>
        public static ReturnClassFileData ExportData(ref ExportDataSelection fd, string serverVersion, IStudyData studyData, AuditHelper auditHelper)
        {
            if (studyData == null || studyData.CurrentProject == null)
                throw new ArgumentException("No study opened");

            // Locking the IStudyData instance keeps other code that locks the same object from
            // running on this study while the export runs.
            lock (studyData)
            {
                if (string.IsNullOrEmpty(fd.FilePath))
                {
                    if (!Directory.Exists(studyData.TempDataPath))
                        Directory.CreateDirectory(studyData.TempDataPath);

                    string RandomFilename = Path.GetRandomFileName();

                    fd.FilePath = Path.Combine(studyData.TempDataPath, RandomFilename);

                    // ExportFileType 0 means Excel (.xlsx) and any other value means CSV, in line
                    // with the ExportOptions format and the MIME type chosen below.
                    if (fd.ExportFileType == 0)
                        fd.FilePath += ".xlsx";
                    else
                        fd.FilePath += ".csv";
                }

                //Delete file if it exists
                if (File.Exists(fd.FilePath))
                {
                    // Removing an old file first means the File.Exists check after the export only
                    // passes if this export produced the file.
                    File.Delete(fd.FilePath);
                }

                PrilaLix.Export.ExportDataConfig exportDataConfig = new ExportDataConfig();

                exportDataConfig.Version = serverVersion;
                exportDataConfig.UserName = studyData.OlinkUser.UserName;

                // Any DisplayType other than CtValue or Quantified, null included, falls back to
                // NPX values.
                if (fd.DisplayType == "CtValue")
                    exportDataConfig.DisplayType = PrilaLix.DisplayType.CtValue;
                else if (fd.DisplayType == "Quantified")
                    exportDataConfig.DisplayType = PrilaLix.DisplayType.Quantified;
                else
                    exportDataConfig.DisplayType = PrilaLix.DisplayType.NPXValue;

                // Only plates whose GUID is in RunGUIDs are exported. If none match, Plates keeps
                // the config's default, which is the same as passing no RunGUIDs.
                if (fd.RunGUIDs != null && fd.RunGUIDs.Any())
                {
                    List<Plate> plates = new List<Plate>();
                    foreach (var plate in studyData.CurrentProject.Plates)
                    {
                        if (fd.RunGUIDs.Contains(plate.GUID))
                            plates.Add(plate);
                    }

                    if (plates.Any())
                        exportDataConfig.Plates = plates;
                }

                // ExportFormat 0 selects the wide layout and any other value the long one.
                ExportOptions exportOptions = new ExportOptions
                {
                    ExportFormat = fd.ExportFileType == 0 ? ExportFormat.Excel : ExportFormat.CSV,
                    ExportLayout = fd.ExportFormat == 0 ? ExportLayout.Wide : ExportLayout.Long,
                    ExportSamples = fd.ExportSamples,
                    ExportControlSamples = fd.ExportSampleControls,
                    ExportControlAssays = fd.ExportControlAssays,
                    ExportAssays = fd.ExportAssays,
                    ExportControlsCalibrators = fd.ExportPlateControls,
                    Separator = fd.ExportSeperator,
                    DecimalSeparator = fd.ExportDecimal,
                    ExportQCDeviation = fd.ExportQCData,
                    ExportCV = fd.ExportCV
                };

                ExportXLSData.ExportSelectedFormat(studyData.CurrentProject, exportDataConfig, fd.FilePath, exportOptions);

                string MD5Checksum = string.Empty;

                if (File.Exists(fd.FilePath))
                {
                    using (var md5 = System.Security.Cryptography.MD5.Create())
                    {
                        using (var stream = System.IO.File.OpenRead(fd.FilePath))
                        {
                            // The hash is written as lowercase hex with no separators: bytes AB
                            // and 0C come out of BitConverter as AB-0C and end as ab0c.
                            MD5Checksum = BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                        }
                    }
                }
                else
                {
                    throw new ArgumentException("No data to export");
                }

                Pelmemex.Blackberry.Utils.HistoryLog.LogMessage(studyData.CurrentProject,studyData.OlinkUser, $"Data export saved to: {fd.FilePath} (MD5={MD5Checksum}).");
                // The history log and the audit helper both receive the same path and checksum.
                auditHelper.LogExportData(studyData.CurrentProject, fd.FilePath, MD5Checksum).Execute(null);
                
                ReturnClassFileData returnData = new ReturnClassFileData();
                // The whole file is loaded into memory for the response, while the file itself
                // stays on disk.
                returnData.FileData = File.ReadAllBytes(fd.FilePath);

                if (fd.ExportFileType == 0)
                    returnData.FileType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                else
                    returnData.FileType = "text/plain";

                return returnData;
            }
        }

        /// <summary>
        /// The Octave data file path is used exactly as given. The lock covers only the generation,
        /// and hashing, logging and reading the file happen after it is released. The MIME type is
        /// always that of an xlsx workbook.
        /// </summary>
        public static ReturnClassFileData ExportOctaveData(
            OctaveHelper.ExportOctaveOptions options,
            IStudyData studyData,
            AuditHelper auditHelper)
        {
            if (studyData == null || studyData.CurrentProject == null)
                throw new ArgumentException("No study opened");

            lock (studyData)
            {
                OctaveHelper.ExportOctaveData(options, studyData);
            }

            string MD5Checksum;

            using (var md5 = MD5.Create())
            {
                using (var stream = File.OpenRead(options.FilePath))
                {
                    MD5Checksum = BitConverter.ToString(md5.ComputeHash(stream))
                        .Replace("-", "").ToLowerInvariant();
                }
            }

            HistoryLog.LogMessage(studyData.CurrentProject, studyData.OlinkUser, $"Data export saved to: {options.FilePath} (MD5={MD5Checksum}).");
            auditHelper.LogExportOctaveOpitions(studyData.CurrentProject, options.FilePath, MD5Checksum).Execute(null);

            
            return new ReturnClassFileData
            {
                FileData = File.ReadAllBytes(options.FilePath),
                FileType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"
            };
        }

        public static ReturnClassFileData ExportOctaveReport(
            OctaveHelper.ExportOctaveOptions options,
            IStudyData studyData,
            AuditHelper auditHelper)
        {
            if (studyData == null || studyData.CurrentProject == null)
                throw new ArgumentException("No study opened");

            lock (studyData)
            {
                if (string.IsNullOrEmpty(options.FilePath))
                {
                    //Create random file path
                    if (!Directory.Exists(studyData.TempDataPath))
                        Directory.CreateDirectory(studyData.TempDataPath);

                    string RandomFilename = Path.GetRandomFileName();

                    options.FilePath = Path.Combine(studyData.TempDataPath, RandomFilename);
                    options.FilePath += ".pdf";
                }

                
                // The Octave report content is rendered by PDFGenerator straight into the file at
                // options.FilePath.
                var pdfContent = OctaveHelper.GetOctaveReport(studyData.CurrentProject);
                var pdfGenerator = new PDFGenerator(studyData.CurrentProject, pdfContent);
                pdfGenerator.ToPDFFile(options.FilePath);

                string MD5Checksum;
                using (var md5 = MD5.Create())
                {
                    using (var stream = File.OpenRead(options.FilePath))
                    {
                        MD5Checksum = BitConverter.ToString(md5.ComputeHash(stream))
                            .Replace("-", "").ToLowerInvariant();
                    }
                }

                // This export is recorded in the project's own audit trail rather than in the
                // history log that the other exports write to.
                studyData.CurrentProject.Audit($"Olink Focus Octave Report saved to: {options.FilePath} (MD5={MD5Checksum}).");
                auditHelper.LogExportOctaveReport(studyData.CurrentProject, options.FilePath, MD5Checksum).Execute(null);
            }

            return new ReturnClassFileData
            {
                FileData = File.ReadAllBytes(options.FilePath),
                FileType = "application/pdf"
            };
        }

        public static ReturnClassFileData ExportManifest(ExportManifestFileData fd, IStudyData studyData, AuditHelper auditHelper)
        {
            if (studyData == null || studyData.CurrentProject == null)
                throw new ArgumentException("No study opened");

            lock (studyData)
            {
                if (string.IsNullOrEmpty(fd.FilePath))
                {
                    if (!Directory.Exists(studyData.TempDataPath))
                        Directory.CreateDirectory(studyData.TempDataPath);

                    string RandomFilename = Path.GetRandomFileName();

                    fd.FilePath = Path.Combine(studyData.TempDataPath, RandomFilename);
                    fd.FilePath += ".xlsx";
                }

                // The manifests named in PlateManifestNames are written to one workbook; this
                // export computes no checksum.
                ExportManifestData.ExportSamplePlateManifests(studyData.CurrentProject, fd.FilePath, fd.PlateManifestNames);
                HistoryLog.LogMessage(studyData.CurrentProject, studyData.OlinkUser, "ExportSamplePlateManifests saved to:" + fd.FilePath);
                auditHelper.LogExportManifests(studyData.CurrentProject, fd.FilePath).Execute(null);

                ReturnClassFileData returnData = new ReturnClassFileData();
                returnData.FileData = File.ReadAllBytes(fd.FilePath);
                returnData.FileType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";

                return returnData;
            }
        }

        /// <summary>
        /// For an authenticated Part 11 session with a given path, the report goes into a new
        /// folder next to that path. The folder is named from the file name and the current time to
        /// the second, and the report keeps its file name inside it. In every other case the report
        /// path is fd.FilePath as given, and pathToReportFolder stays empty.
        /// </summary>
        public static ReturnClassFileData ExportAnalysisReport(ExportAnalysisReportData fd, string serverVersion, string userDataPath, IStudyData studyData, AuditHelper auditHelper, AuditService auditService,
            IBlackberryAppData appData,MetaDataExportService metaDataExportService, AuditRepository auditRepository)
        {
            if (studyData == null || studyData.CurrentProject == null)
                throw new ArgumentException("No study opened");

            string pathToReportFolder = "";
            string pathToSingleFile = "";
            if (studyData.CurrentProject.IsPart11 && appData.UserSession.IsAuthenticated)
            {
                if (!string.IsNullOrEmpty(fd?.FilePath))
                {
                    string filename = Path.GetFileName(fd.FilePath);
                    
                    pathToReportFolder = CreateFilePathForP11(fd, filename);

                    if (System.IO.Directory.Exists(pathToReportFolder))
                    {
                        // The folder name changes only once per second, so waiting one second and
                        // rebuilding the name gives a new one; a second clash stops the report.
                        System.Threading.Thread.Sleep(1000);
                        pathToReportFolder = CreateFilePathForP11(fd, filename);

                        if (System.IO.Directory.Exists(pathToReportFolder))
                        {
                            throw new Exception("Could not create uniqe folder, no Analysis Report is creted");
                        }
                    }
                    // fd.FilePath is pointed into the new folder so the report generator writes
                    // the PDF there.
                    System.IO.Directory.CreateDirectory(pathToReportFolder);
                    pathToSingleFile = Path.Combine(pathToReportFolder, filename);
                    fd.FilePath = pathToSingleFile;
                }
                else
                {
                    pathToSingleFile = fd.FilePath;
                }
            }
            else
            {
                pathToSingleFile = fd.FilePath;
            }
            lock (studyData)
            {
                // The action passed to the audit helper returns the report's MD5. The done message
                // text holds the ADDACTIONRESULT token in the checksum position. If the action
                // fails, ErrorActionAnalysisReport resets the study and removes the report folder.
                auditHelper.LogExportAnalysisReport(studyData.CurrentProject, pathToReportFolder)
                    .SetErrorAction(() => ErrorActionAnalysisReport(studyData, auditHelper, appData, pathToReportFolder))
                    .ExecuteWithDoneLogMessage("Analysis Report and releated files are saved to: " + pathToReportFolder + ". Analysis Reports checksum is (MD5=ADDACTIONRESULT).",
                        () => GenerateAllNeededAnalysisReportFiles(fd, serverVersion, userDataPath, studyData, auditHelper, auditService, appData, metaDataExportService, auditRepository));

                // When no path was given, the generator chose a temp path and stored it back into
                // fd.FilePath, which is read here.
                if (string.IsNullOrEmpty(pathToSingleFile))
                    pathToSingleFile = fd.FilePath;

                ReturnClassFileData returnData = new ReturnClassFileData();
                returnData.FileData = File.ReadAllBytes(pathToSingleFile);
                returnData.FileType = "application/pdf";

                return returnData;
            }
        }

        /// <summary>
        /// Builds the folder of fd.FilePath, then the file name without its extension, then an
        /// underscore, the local time as yyyyMMddTHHmmss and a trailing separator. For example,
        /// out/rep.pdf gives out/rep_ followed by the timestamp and the separator.
        /// </summary>
        private static string CreateFilePathForP11(ExportAnalysisReportData fd, string filename)
        {
            var pathToReportFolder = fd.FilePath.Replace(filename, "") +
                                     System.IO.Path.GetFileNameWithoutExtension(filename) + "_" +
                                     DateTime.Now.ToString("yyyyMMddTHHmmss") + Path.DirectorySeparatorChar;
            return pathToReportFolder;
        }

        /// <summary>
        /// Undoes a failed report: clears the report time, saves the study back to its archive
        /// path, and deletes the report folder with all its contents. With an empty folder path
        /// nothing is deleted.
        /// </summary>
        private static void ErrorActionAnalysisReport(IStudyData studyData, AuditHelper auditHelper, IBlackberryAppData appData, string pathToReportFolder)
        {
            studyData.CurrentProject.ReportGenerationTimeUTC = null;
            StudyUtils.SaveStudy(new StudyUtils.SaveStudyFileData()
            {
                FilePath = studyData.CurrentArchive.FilePath,
                Study = null
            },
                studyData, appData, auditHelper, false);

            if (Directory.Exists(pathToReportFolder))
            {
                Directory.Delete(pathToReportFolder, true);
            }
        }

        /// <summary>
        /// Returns the report's MD5 as lowercase hex. Any failure is rethrown inside a new
        /// exception, with the original kept as the inner exception.
        /// </summary>
        private static string GenerateAllNeededAnalysisReportFiles(ExportAnalysisReportData fd, string serverVersion, string userDataPath, IStudyData studyData, AuditHelper auditHelper, AuditService auditService, IBlackberryAppData appData, MetaDataExportService metaDataExportService, AuditRepository auditRepository)
        {
            string MD5Checksum = "";
            try
            {
                ExportAnalysisReport exportAnalysisReport = new ExportAnalysisReport(studyData, auditHelper);
                ReportInfo reportInfo = exportAnalysisReport.GenerateAnalysisReportData(serverVersion, fd.SelectedPanels, fd.FilePath, userDataPath);

                // The report time and the IsModified flag are set before the save below, so the
                // saved study records that a report was generated.
                studyData.CurrentProject.ReportGenerationTimeUTC = DateTime.UtcNow;
                studyData.CurrentProject.IsModified = true;

                // The final path goes back into fd so that ExportAnalysisReport can read the file
                // later, even when the path was generated here.
                fd.FilePath = reportInfo.ReportFilePath;

                //Calculate MD5 for audit log
                using (var md5 = System.Security.Cryptography.MD5.Create())
                {
                    using (var stream = System.IO.File.OpenRead(fd.FilePath))
                    {
                        MD5Checksum = BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                    }
                }
                
                Pelmemex.Blackberry.Utils.HistoryLog.LogMessage(studyData.CurrentProject, studyData.OlinkUser, $"Analysis Report saved to: {fd.FilePath} (MD5={MD5Checksum}).");



                StudyUtils.SaveStudyFileData ssfd = new()
                {
                    FilePath = studyData.CurrentArchive.FilePath,
                    Study = null
                };
                
                if (studyData.CurrentProject.IsPart11 && appData.UserSession.IsAuthenticated)
                {
                    StudyFileInfo studyCopyInfo = new(){Path = "",Size=0};
                    // The study is saved to its archive before the copy is made. The copy, the
                    // metadata CSV and the audit log CSV all go into the report folder beside the
                    // PDF, and the metadata receives the copy's path and size.
                    StudyUtils.SaveStudy(ssfd, studyData, appData, auditHelper, true);
                    string studyCopyFilePath = Path.Combine(reportInfo.ReportFileFolder, reportInfo.StudyID + "_study-copy-connected-to-report-" + reportInfo.ReportID + ".npx");
                    studyCopyInfo = StudyUtils.GenerateStudyCopy(studyData, studyCopyFilePath);
                    MetaDataExport(studyData, serverVersion, reportInfo.StudyID, fd.SelectedPanels, reportInfo, studyCopyInfo, metaDataExportService);
                    AuditLogReportExport(studyData.CurrentProject, reportInfo.ReportFileFolder, reportInfo.StudyID, auditRepository, auditService);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Failed generating Analysis Report and related files. If files where created they will be removed.", ex);

            }

            return MD5Checksum;
        }

        /// <summary>
        /// Names of the manifests to export and an optional target path; a null or empty path gets
        /// a temp .xlsx file.
        /// </summary>
        public class ExportManifestFileData
        {
            public List<string> PlateManifestNames { get; set; }
            public string FilePath { get; set; }
        }

        /// <summary>
        /// SelectedPanels limits the report content and its run IDs. FilePath is optional and is
        /// replaced by the path actually used.
        /// </summary>
        public class ExportAnalysisReportData
        {
            public List<Guid> SelectedPlates { get; set; }
            public List<Guid> SelectedPanels { get; set; }
            public string FilePath { get; set; }
        }

        /// <summary>
        /// Export choices from the caller: ExportFileType 0 is Excel and other values CSV,
        /// ExportFormat 0 is wide and other values long, DisplayType is matched as text, and an
        /// empty FilePath gets a temp path.
        /// </summary>
        public class ExportDataSelection
        {
            public string FilePath { get; set; }
            public List<Guid> RunGUIDs { get; set; }
            public string DisplayType { get; set; }
            public int ExportFormat { get; set; }
            public int ExportFileType { get; set; }
            public string ExportSeperator { get; set; }
            public string ExportDecimal { get; set; }
            public bool ExportSamples { get; set; }
            public bool ExportSampleControls { get; set; }
            public bool ExportPlateControls { get; set; }
            public bool ExportAssays { get; set; }
            public bool ExportControlAssays { get; set; }
            public bool ExportQCData { get; set; }
            public bool ExportCV { get; set; }

        }

        /// <summary>
        /// File bytes and MIME type, the result that every export returns.
        /// </summary>
        public class ReturnClassFileData
        {
            public byte[] FileData { get; set; }
            public string FileType { get; set; }
        }
    }
}
