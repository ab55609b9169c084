/*
 * Builds a study's analysis report as a PDF and returns its path, folder, name, IDs and size.
 * GenerateAnalysisReportData picks a target path, loads an optional lab name and logo from the
 * user data folder, and chooses a content builder by panel type. It then renders and saves the PDF
 * and reads back the saved file's size. GenerateRunIdsForReport supplies the run ID string, which
 * the PDF receives only for Part 11 studies. All project data comes from the current project of
 * the injected IStudyData.
 */
using Pelmemex.Blackberry.Data;
using Pelmemex.Blackberry.Helpers;
using Pelmemex.Blackberry.Interfaces;
using Pelmemex.Blackberry.Services;
using Pelmemex.Blackberry.Utils;

using Microsoft.AspNetCore.Http.Features;

using Newtonsoft.Json;

using PrilaLix;
using PrilaLix.DataModel;

using PdfSharpCore.Pdf;

using P11UtilsLibrary;
using System.Security.Cryptography;


namespace Pelmemex.Blackberry.BusinessLogic
{
	/// <summary>
	/// Size in bytes and path of a study copy file; the export code fills it from the copy made for
	/// a report and passes it on to the metadata export.
	/// </summary>
	public struct StudyFileInfo
	{
		public long Size { get; set; }
		public string Path { get; set; }
	}
	public class ExportAnalysisReport
    {
        private readonly IStudyData _studyData;
        private readonly AuditHelper _auditHelper;

        public ExportAnalysisReport(IStudyData studyData, AuditHelper auditHelper)
        {
            _studyData = studyData;
            _auditHelper = auditHelper;
        }
		
        /// <summary>
        /// Writes to filePath when one is given. Otherwise it writes to a new file in the study's
        /// temp folder, named from the short report ID, the short study ID and the project name. A
        /// fresh GUID on each call gives every report its own report ID.
        /// </summary>
        public ReportInfo GenerateAnalysisReportData(string appVersion, List<Guid> selectedPanels, string filePath, string userDataPath)
		{

			string reportID = IdConverter.ToShortId(Guid.NewGuid().ToString("D"));
			string studyID = IdConverter.ToShortId(_studyData.CurrentProject.GUID.ToString("D"));
			string runIds = GenerateRunIdsForReport(selectedPanels);

			string filename = string.Empty;
            if (string.IsNullOrEmpty(filePath))
            {
                if (!Directory.Exists(_studyData.TempDataPath))
                    Directory.CreateDirectory(_studyData.TempDataPath);

				filename = $"ReportID_{reportID}_StudyID_{studyID}_{_studyData.CurrentProject.Name}";

				filePath = Path.Combine(_studyData.TempDataPath, filename+".pdf");
            }
			else
			{
				// For a path chosen by the caller, the report name is the file name without its
				// extension, so out/rep.pdf gives rep.
				filename = Path.GetFileNameWithoutExtension(filePath);
			}

			var reportInformation = new ReportInfo
			{
				ReportFilePath = filePath,
				ReportFileFolder = Path.GetDirectoryName(filePath),
				ReportID = reportID,
				ReportTemplateVersion = appVersion,
				ReportName = filename,
				StudyID = studyID
			};


			UserCustomCertificate customCertificate = null;


            // Check app data folder for custom certificate settings
            string filepathForCertificate = Path.Combine(userDataPath, "Settings", "certificate.json");
            // A missing or unreadable certificate.json leaves customCertificate null, so the
            // company name and logo below become null and the report still gets built.
            if (System.IO.File.Exists(filepathForCertificate))
            {
                try
                {
                    customCertificate = Newtonsoft.Json.JsonConvert.DeserializeObject<UserCustomCertificate>(System.IO.File.ReadAllText(filepathForCertificate));

                }
                catch
                {
                    customCertificate = null;
                }
            }

			PDFGenerator.Initialize();
			var documentReportContent = new List<PrintItem>();
			// Target48, Flex and FlexFootprint projects share one content builder; for other
			// projects, the first plate's panel type chooses between the Focus builder and the
			// general one.
			if (_studyData.CurrentProject.PanelType == PanelType.Target48 || _studyData.CurrentProject.PanelType == PanelType.Flex || _studyData.CurrentProject.PanelType == PanelType.FlexFootprint)
			{
				documentReportContent = CertificateOfAnalysis.CreateCertificateOfAnalysis48AndFlex(_studyData.CurrentProject, selectedPanels, "Study", "Olink NPX Signature");
			}
			else if (_studyData.CurrentProject.Plates.First().Panel.PanelType == PanelType.Focus)
			{
				documentReportContent = CertificateOfAnalysis.CreateCertificateOfAnalysisCustom(_studyData.CurrentProject, selectedPanels, "Study", "Olink NPX Signature");
			}
			else
			{
				documentReportContent = CertificateOfAnalysis.CreateCertificateOfAnalysis(_studyData.CurrentProject, selectedPanels, "Study", "Olink NPX Signature");
			}

			if (documentReportContent == null)
				throw new Exception("Failed to generate Analysis Report data items");

			var pdfGenerator = new PDFGenerator(_studyData.CurrentProject, documentReportContent);
			pdfGenerator.ApplicationVersion = appVersion;
			pdfGenerator.ProjectTypeName = "Study";
			pdfGenerator.ApplicationName = "Olink NPX Signature";

			pdfGenerator.CompanyName = customCertificate?.LabName;
            pdfGenerator.CustomLogoPath = customCertificate?.LogoFilePath;

			PdfDocument pdf = null; 

            // Report, study and run IDs go into the PDF only for Part 11 studies; other studies
            // pass empty strings.
            if (_studyData.CurrentProject.IsPart11) { 
			    pdf = pdfGenerator.ToPDF(reportID, studyID, runIds);
            } else {
                pdf = pdfGenerator.ToPDF("", "", "");
            }

            using (var fs = new FileStream(filePath, FileMode.Create))
			{

				pdf.Save(fs);
			}

			// The size is read by reopening the file after the save stream has been disposed, so
			// it counts the bytes actually written.
			using (var file = System.IO.File.Open(reportInformation.ReportFilePath,FileMode.Open))
			{
				reportInformation.ReportFileSizeInBytes = file.Length;
			}



			return reportInformation;
		}

		/// <summary>
		/// Joins the RunDataID of each plate that passed QC and did not error, in plate order, with
		/// hyphens: runs A, B and C give A-B-C. A null or empty panel list keeps all such plates,
		/// and no matching plate gives an empty string.
		/// </summary>
		private string GenerateRunIdsForReport(List<Guid> selectedPanels)
		{
			string joinedString = string.Empty;
			var runs = _studyData.CurrentProject.Plates.Where(x => x.QCFailed == false && x.PlateErrored == false).ToList();
			if (selectedPanels!= null && selectedPanels.Any())
			{
				runs = runs.Where(x => selectedPanels.Contains(x.Panel.GUID)).ToList();
			}
			foreach (var run in runs)
			{
				if (string.IsNullOrEmpty(joinedString))
				{
					joinedString += run.RunDataID;
				}
				else
				{
					joinedString += "-" + run.RunDataID;
				}
			}

			return joinedString;
		}


	}

}
