/*
 * Tests panel data files and QC lot files through the running program, writing inputs into a
 * per-instance temp folder and sending their server paths as the front end does. WritePanel writes
 * a minimal Focus panel XML with 21 assays and three controls, and WriteQcLot writes an xlsx
 * through EPPlus either in the lot layout or as a plain table. The tests check that an import
 * copies the file into Datafiles under UserDataFolder and lists it, and that panels and lots can
 * be used by a study. Panels are removed by file name without extension and lots by full file
 * name; refused files are neither listed nor copied.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using OfficeOpenXml;
using Xunit;

namespace Server.Tests;

/// <summary>
/// Panel data files (api/panel) and Focus QC control lots (api/qccontrol) through the running program:
/// files are named by their path on the server, as the front end sends them.
/// </summary>
public class PanelTests : IClassFixture<ProgramFactory>
{
    private readonly ProgramFactory factory;
    /// <summary>
    /// A new temp folder per test class instance, so files from one test do not reach another.
    /// </summary>
    private readonly string inputFolder = Directory.CreateTempSubdirectory("panel-tests-").FullName;

    public PanelTests(ProgramFactory factory) => this.factory = factory;

    /// <summary>A Focus panel definition as PanelFactory reads it: 24 assays, the last three controls, one datafile version.</summary>
    private string WritePanel(string shortName)
    {
        // A01 to A21 followed by the three control names: 24 assays in all.
        var names = Enumerable.Range(1, 21).Select(i => $"A{i:00}").Concat(new[] { "Inc Ctrl", "Ext Ctrl", "Det Ctrl" }).ToList();
        // Indexes 0 to 20 get the short name plus three digits, for example "TST000" to "TST020";
        // the three controls get an empty id.
        string Id(int i) => i < 21 ? $"{shortName}{i:000}" : "";
        // Only name and LorlemexID carry values; the other id elements stay empty.
        var assays = string.Concat(names.Select((n, i) => $"<assay sn=\"{n}\"><name>{n}</name><UniprotID/><LorlemexID>{Id(i)}</LorlemexID><Wikipedia/><BiomarkID/></assay>"));
        // Each assay gets zero FixSD, CfNoIPC and CfIPC values in datafile version 1.
        var versions = string.Concat(names.Select(n => $"<assay sn=\"{n}\"><FixSD>0</FixSD><CfNoIPC>0</CfNoIPC><CfIPC>0</CfIPC></assay>"));
        // The lowercased name, for example "tst_panel.xml", is what the tests look for in
        // Datafiles and remove as "tst_panel".
        string path = Path.Combine(inputFolder, $"{shortName.ToLower()}_panel.xml");
        File.WriteAllText(path, $"<panels><panel sn=\"{shortName}\"><name>{shortName} Panel</name><category>Test</category><detection>qPCR</detection>"
            + $"<paneltype>Focus</paneltype><assays>{assays}</assays><datafile version=\"1\">{versions}</datafile></panel></panels>");
        return path;
    }

    /// <summary>A QC lot workbook: B1 panel name, B2 short name, B3 panel version, B4 lot version, B6 comment, from row 10 one assay per row (B) with min/median/max for the four controls (C..N).</summary>
    private string WriteQcLot(string fileName, string shortName, bool rightLayout = true)
    {
        string path = Path.Combine(inputFolder, fileName);
        using var package = new ExcelPackage();
        var sheet = package.Workbook.Worksheets.Add("QC");
        if (rightLayout)
        {
            sheet.Cells["B1"].Value = $"{shortName} Panel";
            sheet.Cells["B2"].Value = shortName;
            sheet.Cells["B3"].Value = 1;
            sheet.Cells["B4"].Value = "1.0";
            sheet.Cells["B6"].Value = "lot 1";
            for (int i = 0; i < 24; i++)
            {
                // Rows 10 to 33 repeat WritePanel's ids, QCP000 to QCP020, then the three control
                // names, so each lot row names an assay of the panel.
                sheet.Cells[10 + i, 2].Value = i < 21 ? $"{shortName}{i:000}" : new[] { "Inc Ctrl", "Ext Ctrl", "Det Ctrl" }[i - 21];
                // Columns C to N are twelve numbers, three for each of four controls; 1 + column %
                // 3 gives 1, 2, 3, repeating.
                for (int column = 3; column <= 14; column++) sheet.Cells[10 + i, column].Value = 1.0 + column % 3;
            }
        }
        else
        {
            // A plain sample list: no panel header block.
            sheet.Cells["A1"].Value = "Sample";
            sheet.Cells["B1"].Value = "Value";
            // Only A1:B2 are filled, so the header cells the lot layout needs are missing.
            sheet.Cells["A2"].Value = "S1";
            sheet.Cells["B2"].Value = 1.5;
        }
        package.SaveAs(new FileInfo(path));
        return path;
    }

    /// <summary>
    /// Returns the first array item whose string property equals value, or null when there is none.
    /// </summary>
    private static JsonNode Find(JsonNode items, string key, string value) =>
        items.AsArray().FirstOrDefault(x => (string)x![key] == value);

    [Fact]
    public async Task ImportedPanelIsListedCanBeSelectedAndIsRemoved()
    {
        var client = factory.ClientFor("panel-user");
        await client.ApiPost("panel/ImportPanelDatafile", new { filePath = WritePanel("TST") });

        var panel = Find(await client.ApiGet("panel/GetAllPanelInfos"), "shortName", "TST");
        Assert.NotNull(panel);
        Assert.False((bool)panel["systemPanel"]);
        // The import copies the panel file into the user's Datafiles folder under its own name.
        Assert.True(File.Exists(Path.Combine(factory.UserDataFolder, "Datafiles", "tst_panel.xml")));

        // The run on DEMO, a second plate on TST: the study holds both; the last import selected TST.
        await client.NewStudy("Panels");
        string guid = (string)panel["guid"];
        var studyPanel = JsonNode.Parse(await client.GetStringAsync($"api/panel/GetStudyPanel?guid={guid}"));
        Assert.Equal("TST Panel", (string)studyPanel["name"]);
        // 24 assays are laid out twelve to a row, so index 13 is on row 1 counting from 0.
        Assert.Equal(24, studyPanel["assays"].AsArray().Count);
        // Twelve assays a row: the fourteenth is on the second row.
        Assert.Equal(1, (int)studyPanel["assays"][13]["plateRow"]);
        // Importing run.csv and reading its results gives the DEMO panel's guid for the selection
        // check below.
        var demo = (string)(await client.RunResults(await client.ImportRun(Path.Combine(StudyApi.DataFolder, "run.csv"))))["panel"]["guid"];
        // A second plate imported on TST with the sample and assay mappings that StudyApi
        // provides.
        await client.ApiPost("study/ImportDataFile", new { FilePath = StudyApi.SecondRun(inputFolder), PanelGUID = guid, SamplePlateIFCMappingGuid = StudyApi.SampleMapping, AssayPlateIFCMappingGuid = StudyApi.AssayMapping });
        // Names are sorted before comparing, so the order the study returns them in does not
        // matter.
        Assert.Equal(new[] { "Demo Focus Panel", "TST Panel" }, (await client.ApiGet("panel/GetStudyPanels")).AsArray().Select(p => (string)p["name"]).Order());
        Assert.Equal("TST Panel", (string)Assert.Single((await client.ApiGet("panel/GetSelectedPanels")).AsArray())["name"]);
        // Selecting DEMO replaces TST as the only selected panel.
        await client.ApiPost("panel/SelectPanel", new { guid = demo });
        Assert.Equal(demo, (string)Assert.Single((await client.ApiGet("panel/GetSelectedPanels")).AsArray())["guid"]);

        // Removal takes the file name without its extension; afterwards the panel is no longer
        // listed and its copy is deleted.
        await client.ApiPost("panel/RemovePanelDatafile", new { filePath = "tst_panel" });
        Assert.Null(Find(await client.ApiGet("panel/GetAllPanelInfos"), "shortName", "TST"));
        Assert.False(File.Exists(Path.Combine(factory.UserDataFolder, "Datafiles", "tst_panel.xml")));
    }

    [Fact]
    public async Task XmlWithoutPanelDefinitionIsRefused()
    {
        var client = factory.ClientFor("panel-user");
        string path = Path.Combine(inputFolder, "note.xml");
        File.WriteAllText(path, "<?xml version=\"1.0\"?><note><to>lab</to><body>no panel here</body></note>");

        var response = await client.PostAsJsonAsync("api/panel/ImportPanelDatafile", new { filePath = path });

        Assert.False(response.IsSuccessStatusCode);
        // The refusal message must mention the missing panel definition, and the file must not be
        // copied into Datafiles.
        Assert.Contains("no panel definition", await response.Content.ReadAsStringAsync());
        Assert.False(File.Exists(Path.Combine(factory.UserDataFolder, "Datafiles", "note.xml")));
    }

    [Fact]
    public async Task ImportedQcLotIsValidForItsPanelAndIsRemovedByName()
    {
        var client = factory.ClientFor("qc-user");
        await client.ApiPost("panel/ImportPanelDatafile", new { filePath = WritePanel("QCP") });
        // The panel is imported first so the lot's short name and version match a known panel;
        // this is what the valid list checks.
        await client.ApiPost("qccontrol/ImportQCControlDatafile", new { filePath = WriteQcLot("qcp_lot.xlsx", "QCP") });

        var lot = Find(await client.ApiGet("qccontrol/GetValidQCControlInfos"), "fileName", "qcp_lot.xlsx");
        Assert.NotNull(lot);
        Assert.Equal("QCP", (string)lot["panelShortName"]);
        // The lot links to the file of the panel it belongs to.
        Assert.Equal("qcp_panel.xml", (string)lot["panelFileName"]);
        Assert.NotNull(Find(await client.ApiGet("qccontrol/GetQCControlInfos"), "fileName", "qcp_lot.xlsx"));

        // A study made now carries the lot.
        await client.ApiPost("study/NewStudy", new { studyName = "QC", panelType = PrilaLix.PanelType.Focus });
        Assert.NotNull(Find(await client.ApiGet("qccontrol/GetStudyQCControls"), "fileName", "qcp_lot.xlsx"));
        var studyLot = JsonNode.Parse(await client.GetStringAsync($"api/qccontrol/GetStudyQCControl?guid={(string)lot["guid"]}"));
        Assert.Equal("QCP", (string)studyLot["panelShortName"]);

        // Lots are removed by full file name; then the panel is removed too so it stays out of the
        // other tests' listings.
        await client.ApiPost("qccontrol/RemoveQCControlDatafile", new { filePath = "qcp_lot.xlsx" });
        Assert.Null(Find(await client.ApiGet("qccontrol/GetQCControlInfos"), "fileName", "qcp_lot.xlsx"));
        Assert.False(File.Exists(Path.Combine(factory.UserDataFolder, "Datafiles", "qcp_lot.xlsx")));
        await client.ApiPost("panel/RemovePanelDatafile", new { filePath = "qcp_panel" });
    }

    [Fact]
    public async Task QcLotWithWrongLayoutIsRefused()
    {
        var client = factory.ClientFor("qc-user");

        // The plain table is refused: the response is not a success, and the file is neither
        // listed nor copied.
        var response = await client.PostAsJsonAsync("api/qccontrol/ImportQCControlDatafile", new { filePath = WriteQcLot("plain.xlsx", "QCP", rightLayout: false) });

        Assert.False(response.IsSuccessStatusCode);
        Assert.Null(Find(await client.ApiGet("qccontrol/GetQCControlInfos"), "fileName", "plain.xlsx"));
        Assert.False(File.Exists(Path.Combine(factory.UserDataFolder, "Datafiles", "plain.xlsx")));
    }
}
