/*
 * Runs the export endpoints of the real program and checks what comes back. Each test builds its
 * own study under its own user token through StudyWithRun, so tests don't see each other's data,
 * though they share one ProgramFactory. CSV output is split into rows and counted against the
 * 12-sample, 24-assay run, XLSX is opened with EPPlus, and the PDF report is turned into text with
 * the external pdftotext tool. Manifests are exported and imported again under a second user. The
 * Octave export is checked for refusal over HTTP and then called directly through ExportUtils.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using OfficeOpenXml;
using Pelmemex.Blackberry.BusinessLogic;
using Pelmemex.Blackberry.Helpers;
using Pelmemex.Blackberry.Interfaces;
using PrilaLix;
using Xunit;

namespace Server.Tests;

/// <summary>
/// The export jobs (api/export) through the running program, each on a Focus study of the system
/// folder's DEMO panel with the instrument run under Data/Run imported (12 samples, 24 assays).
/// </summary>
public class ExportTests(ProgramFactory factory) : IClassFixture<ProgramFactory>
{
    /// <summary>
    /// In the long layout each sample has one row per assay, so a full export has 12 × 24 = 288
    /// data rows.
    /// </summary>
    private const int Samples = 12, Assays = 24;

    /// <summary>A new study named name with the run imported, for the user token.</summary>
    private async Task<HttpClient> StudyWithRun(string token, string name)
    {
        // The token picks the user, and the study data lives under that user, as GetUserStudyData
        // shows in the Octave test.
        var client = factory.ClientFor(token);
        await client.NewStudy(name);
        // The run is imported into the study just created, so NewStudy must come first.
        await client.ImportRun(Path.Combine(StudyApi.DataFolder, "run.csv"));
        return client;
    }

    /// <summary>
    /// Every sample and control flag is on. With the separator ";" and decimal ".", the tests can
    /// split rows no matter what the culture is.
    /// </summary>
    private static Task<HttpResponseMessage> ExportData(HttpClient client, string displayType, int layout, int fileType)
        => client.ApiSend("export/ExportData", new
        {
            DisplayType = displayType,
            ExportFormat = layout,     // 0 wide, 1 long
            ExportFileType = fileType, // 0 xlsx, 1 csv
            ExportSeperator = ";",
            ExportDecimal = ".",
            ExportSamples = true,
            ExportSampleControls = true,
            ExportPlateControls = true,
            ExportAssays = true,
            ExportControlAssays = true
        });

    [Fact]
    public async Task CsvExportsHaveTheHeaderAndOneRowPerSampleAndAssay()
    {
        var client = await StudyWithRun("export-csv", "CsvStudy");

        foreach (var (displayType, column) in new[] { ("NPXValue", "NPX"), ("CtValue", "Ct"), ("Quantified", "Quantified_value") })
        {
            // The byte order mark is trimmed because it would otherwise sit before "SampleID" and
            // make the header check fail.
            var longCsv = (await (await ExportData(client, displayType, 1, 1)).Content.ReadAsStringAsync()).TrimStart('\uFEFF');
            // Both line endings are handled, and empty entries are dropped so that a final newline
            // doesn't count as a row.
            var lines = longCsv.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            Assert.StartsWith("SampleID;Index;LorlemexID;UniProt;Assay;", lines[0]);
            Assert.Contains(column, lines[0].Split(';'));
            var rows = lines.Skip(1).Select(l => l.Split(';')).ToList();
            Assert.Equal(Samples * Assays, rows.Count);
            // Counting distinct (SampleID, Index, Assay) triples as 288 proves that no row
            // repeats.
            Assert.Equal(Samples * Assays, rows.Select(r => (r[0], r[1], r[4])).Distinct().Count());
        }

        // Plate controls alone: no sample feeds the quantified missing frequency, and its cells stay empty.
        var controls = await (await client.ApiSend("export/ExportData", new
        {
            DisplayType = "Quantified", ExportFormat = 1, ExportFileType = 1, ExportSeperator = ";", ExportDecimal = ".",
            ExportPlateControls = true, ExportAssays = true, ExportControlAssays = true
        })).Content.ReadAsStringAsync();
        // Skip(1) drops the header so only data rows are counted.
        var controlRows = controls.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(l => l.Split(';')).ToList();
        // There are three plate controls, so 3 × 24 = 72 rows.
        Assert.Equal(3 * Assays, controlRows.Count);
        // Index 5 is the first column after the fixed SampleID…Assay prefix.
        Assert.All(controlRows, r => Assert.Equal("", r[5]));

        // This is the wide layout (0) as CSV (1).
        var ct = await ExportData(client, "CtValue", 0, 1);
        Assert.Equal("text/plain", ct.Content.Headers.ContentType?.MediaType);
        var wide = (await ct.Content.ReadAsStringAsync()).Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        // In the wide layout the first cell of the first line is the study name.
        Assert.StartsWith("CsvStudy;", wide[0].TrimStart('\uFEFF'));
        var assays = wide.Single(l => l.StartsWith("Assay;")).Split(';');
        // Column 0 holds the "Assay" label and columns 1 to 24 hold the assays, so Det Ctrl is the
        // last assay and Plate ID follows it at 25.
        Assert.Equal(new[] { "Assay01", "Det Ctrl", "Plate ID" }, new[] { assays[1], assays[Assays], assays[Assays + 1] });
        // One row per sample: S01..S09 and three negative controls.
        Assert.Equal(Samples, wide.Count(l => System.Text.RegularExpressions.Regex.IsMatch(l, "^(S0[1-9]|Neg Ctrl);")));
    }

    [Fact]
    public async Task XlsxExportOpensWithTheDataSheet()
    {
        var client = await StudyWithRun("export-xlsx", "XlsxStudy");

        var response = await ExportData(client, "NPXValue", 0, 0);
        Assert.Equal("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", response.Content.Headers.ContentType?.MediaType);
        using var package = new ExcelPackage(new MemoryStream(await response.Content.ReadAsByteArrayAsync()));
        var sheet = package.Workbook.Worksheets["Npx Data"];
        Assert.NotNull(sheet);
        // Dimension.Address spans the used range, so this gathers the shown text of every filled
        // cell.
        var cells = sheet.Cells[sheet.Dimension.Address].Select(c => c.Text).ToList();
        Assert.Contains("XlsxStudy", cells);
        Assert.Contains("S05", cells);
        Assert.Contains("Assay21", cells);

        using var longPackage = new ExcelPackage(new MemoryStream(await (await ExportData(client, "NPXValue", 1, 0)).Content.ReadAsByteArrayAsync()));
        // The long sheet is looked up as "NPX Data", while the wide one was "Npx Data".
        var longSheet = longPackage.Workbook.Worksheets["NPX Data"];
        // One header row plus 288 data rows makes 289.
        Assert.Equal(1 + Samples * Assays, longSheet.Dimension.End.Row);
    }

    [Fact]
    public async Task AnalysisReportIsAPdfThatNamesTheStudy()
    {
        var client = await StudyWithRun("export-pdf", "ReportStudyK");

        var response = await client.ApiSend("export/ExportAnalysisReport", new { });
        Assert.Equal("application/pdf", response.Content.Headers.ContentType?.MediaType);
        var pdf = await response.Content.ReadAsByteArrayAsync();
        // A PDF file begins with the bytes "%PDF".
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(pdf, 0, 4));

        // CreateTempSubdirectory gives a new folder, so runs don't clash over the file.
        var file = Path.Combine(Directory.CreateTempSubdirectory("export-pdf-").FullName, "report.pdf");
        File.WriteAllBytes(file, pdf);
        // The "-" argument makes pdftotext write to standard output. The tool must be on the PATH.
        using var pdftotext = Process.Start(new ProcessStartInfo("pdftotext", new[] { file, "-" }) { RedirectStandardOutput = true });
        // Standard output is read before waiting for exit, so a full pipe can't stall the child
        // process.
        var text = await pdftotext.StandardOutput.ReadToEndAsync();
        await pdftotext.WaitForExitAsync();
        Assert.Equal(0, pdftotext.ExitCode);
        Assert.Contains("ReportStudyK", text);
    }

    [Fact]
    public async Task ManifestRoundTripsThroughTheManifestImport()
    {
        var client = await StudyWithRun("export-manifest", "ManifestStudy");
        // The plate manifest gives the run's samples their wells, and those wells are what gets
        // exported.
        await client.ApiPost("study/ImportSampleManifestFile", new { FilePath = Path.Combine(StudyApi.DataFolder, "PlateA.csv") });

        // A second export to the same file replaces the first.
        var file = Path.Combine(Directory.CreateTempSubdirectory("export-manifest-").FullName, "manifest.xlsx");
        await client.ApiSend("export/ExportManifest", new { FilePath = file });
        var response = await client.ApiSend("export/ExportManifest", new { FilePath = file });
        // The response body matches the file on disk, so the file holds the bytes of the second
        // export.
        Assert.Equal(File.ReadAllBytes(file), await response.Content.ReadAsByteArrayAsync());

        // A separate token means a separate user, so the import lands in a fresh study.
        var other = factory.ClientFor("export-manifest-2");
        await other.NewStudy("Reimport");
        await other.ApiPost("study/ImportSampleManifestFile", new { FilePath = file });

        // The manifests are flattened into "plate/well/sample" strings in plate and well order, so
        // the later Assert.Equal also checks order.
        static List<string> Wells(JsonNode manifests) => manifests.AsArray()
            .SelectMany(p => p["sampleDefinitions"].AsArray().Select(s => $"{p["plateID"]}/{s["well"]}/{s["sampleID"]}")).ToList();
        var exported = Wells(JsonNode.Parse(await client.GetStringAsync("api/study/GetSamplePlateManifests")));
        var reimported = Wells(JsonNode.Parse(await other.GetStringAsync("api/study/GetSamplePlateManifests")));
        Assert.Equal(Samples, exported.Count);
        Assert.Contains("PlateA/A10/Neg Ctrl", exported);
        Assert.Equal(exported, reimported);
    }

    [Fact]
    public async Task OctaveExportIsOffInTheProgramAndItsLogicWritesOneRowPerSampleAndAssay()
    {
        var client = await StudyWithRun("export-octave", "OctaveStudy");
        // The third argument is the status the call is expected to return.
        var refused = await client.ApiSend("export/ExportOctaveData", new { }, HttpStatusCode.Forbidden);
        Assert.Contains("Octave is not enabled", await refused.Content.ReadAsStringAsync());
        await client.ApiSend("export/ExportOctaveReport", new { }, HttpStatusCode.Forbidden);

        // Behind the switch: the logic itself, with a sample control lot selected for the panel.
        var studyData = factory.Services.GetRequiredService<IBlackberryDatabase>().GetUserStudyData("export-octave");
        // This selects control lot version 2 for DEMO. Column 16 of every row must then read "2".
        studyData.CurrentProject.SelectedQCControls["DEMO"] = new QCControl { PanelShortName = "DEMO", ControlSampleDatafileVersion = 2 };
        // AuditHelper is resolved from a created scope, not from the root provider.
        using var scope = factory.Services.CreateScope();
        var result = ExportUtils.ExportOctaveData(new OctaveHelper.ExportOctaveOptions(), studyData, scope.ServiceProvider.GetRequiredService<AuditHelper>());

        // Unlike the API export, this logic separates fields with the current culture's list
        // separator.
        var separator = CultureInfo.CurrentCulture.TextInfo.ListSeparator;
        var lines = System.Text.Encoding.UTF8.GetString(result.FileData).Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        Assert.StartsWith($"SampleId{separator}Index{separator}OlinkID", lines[0].TrimStart('\uFEFF'));
        var rows = lines.Skip(1).Select(l => l.Split(separator)).ToList();
        // Internal controls (Inc, Ext, Det Ctrl) get no rows of their own.
        Assert.Equal(Samples * (Assays - 3), rows.Count);
        // 33 fields, each closed by the separator.
        Assert.All(rows, r => Assert.Equal(34, r.Length));
        Assert.All(rows, r => Assert.Equal("2", r[16]));
    }
}
