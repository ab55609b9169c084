/*
 * Tests the study endpoints over HTTP against an in-process server built by ProgramFactory. xUnit
 * shares one factory across the whole class, but each test asks for a client under its own key.
 * Most tests follow the same pattern: create a study, import the sample run, call one study
 * endpoint, then read the results back through other endpoints. Each test instance gets a fresh
 * temporary folder for the files it writes, such as saved studies, manifests, panel datafiles and
 * QC control workbooks. Panel and QC datafiles are imported through the API as the tests need
 * them.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using OfficeOpenXml;
using Xunit;

namespace Server.Tests;

public class StudyTests(ProgramFactory factory) : IClassFixture<ProgramFactory>
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test writes into its own new temp
    /// folder.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("study-tests-").FullName;
    /// <summary>
    /// Resolves a file name against StudyApi.DataFolder, which holds the sample run and manifest
    /// files.
    /// </summary>
    private static string Data(string name) => Path.Combine(StudyApi.DataFolder, name);

    [Fact]
    public async Task NewStudyIsCurrentAndItsNameAndDetailsCanBeChangedThenClosed()
    {
        var client = factory.ClientFor("new-study");
        await client.NewStudy("First");
        Assert.Equal("First", (string)(await client.ApiGet("study/GetCurrentStudy"))["studyName"]);
        // Creating a study records an event, and the test looks for it by its text.
        Assert.Contains((await client.ApiGet("study/GetCurrentStudyEvents")).AsArray(), e => (string)e["event"] == "Study created");

        await client.ApiPost("study/SetStudyName", new { StudyName = "Second" });
        // GetCurrentStudyName answers with plain text, so the body compares directly with the bare
        // name.
        Assert.Equal("Second", await client.GetStringAsync("api/study/GetCurrentStudyName"));

        // One UpdateStudy call sets the name together with customer, panel type, display and
        // default normalization; it returns the updated study.
        var study = await client.ApiPost("study/UpdateStudy", new { StudyName = "Third", CustomerName = "Lab", PanelType = StudyApi.Focus, DataDisplayNPX = "ActualValue", DefaultNormalizationMethod = "CalibratorNormalized" });
        Assert.Equal("Lab", (string)study["customerName"]);
        Assert.Equal("Third", await client.GetStringAsync("api/study/GetCurrentStudyName"));

        await client.ApiPost("study/CloseStudy", new { });
        // With no study open, GetCurrentStudy answers 204 No Content rather than an error.
        Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync("api/study/GetCurrentStudy")).StatusCode);
    }

    [Fact]
    public async Task SavedStudyLoadsBackTheSameAsNpxAndAsPlainOaf()
    {
        var client = factory.ClientFor("save-load");
        var study = await client.NewStudy("Saved");
        var run = await client.ImportRun(Data("run.csv"));
        var npx = Path.Combine(folder, "saved.npx");
        await client.ApiPost("study/SaveStudy", new { FilePath = npx });
        // Results are captured after saving and before closing, so the reload is compared with
        // what was saved.
        var before = await client.RunResults(run);
        await client.ApiPost("study/CloseStudy", new { });

        var loaded = await client.ApiPost("study/LoadStudy", new { FilePath = npx });
        // The loaded study keeps the GUID the study had when it was created.
        Assert.Equal((string)study["guid"], (string)loaded["guid"]);
        Assert.Equal("Saved", (string)loaded["studyName"]);
        var after = await client.RunResults(run);
        Assert.Equal(before.Npx("S02"), after.Npx("S02"));
        // A replicate keeps the name it was imported under.
        Assert.Equal("Neg Ctrl", (string)after.Sample("Neg Ctrl-2")["originalName"]);

        var oaf = Path.Combine(folder, "saved.oaf");
        // An .npx file is a zip archive, and its study.oaf entry holds the study alone.
        using (var zip = ZipFile.OpenRead(npx))
        {
            // ExtractToFile throws if the target exists; this test's folder starts empty.
            zip.GetEntry("study.oaf").ExtractToFile(oaf);
        }
        // Loading the bare .oaf gives the same study and its one run.
        Assert.Equal("Saved", (string)(await client.ApiPost("study/LoadStudy", new { FilePath = oaf }))["studyName"]);
        Assert.Single((await client.ApiGet("run/GetCurrentRunsNoSamples")).AsArray());
    }

    [Fact]
    public async Task NormalizationAcrossTwoPlatesChangesTheValues()
    {
        var client = factory.ClientFor("normalize");
        await client.NewStudy();
        var run = await client.ImportRun(Data("run.csv"));
        // StudyApi.SecondRun is given the test folder and supplies the second plate's run file.
        await client.ImportRun(StudyApi.SecondRun(folder));
        // The S02 value before any explicit normalization, for comparison afterwards.
        var calibrator = (await client.RunResults(run)).Npx("S02");

        await client.ApiPost("study/PerformNormalization", new { Method = "IntensityNormalised", Display = "Intensity Normalized" });

        var intensity = await client.RunResults(run);
        Assert.Equal("IntensityNormalised", (string)intensity["normalizationMethod"]);
        // The precision of 3 means the values must differ after rounding to three decimals.
        Assert.NotEqual(calibrator, intensity.Npx("S02"), 3);
    }

    [Fact]
    public async Task RemovedPlateLeavesTheStudy()
    {
        var client = factory.ClientFor("remove-plates");
        await client.NewStudy();
        var run = await client.ImportRun(Data("run.csv"));
        var second = await client.ImportRun(StudyApi.SecondRun(folder));

        // Removal takes the plate GUID and a reason.
        await client.ApiPost("study/RemoveStudyPlates", new { PlateGUID = (string)second["guid"], Reason = "test" });

        var runs = (await client.ApiGet("run/GetCurrentRunsNoSamples")).AsArray();
        // Only the first run remains, and it keeps its GUID.
        Assert.Equal((string)run["guid"], (string)Assert.Single(runs)["guid"]);
    }

    [Fact]
    public async Task SampleManifestIsValidatedImportedListedAndRemoved()
    {
        var client = factory.ClientFor("manifests");
        await client.NewStudy();
        // The system folder's manifest template (PlateID, WellID, SampleID, SampleTypeAlias), filled in.
        var xlsx = Path.Combine(folder, "manifest.xlsx");
        // The template's header is row 1, so data fills rows 2 to 13.
        using (var package = new ExcelPackage(new FileInfo(Path.Combine(Pelmemex.Blackberry.Controllers.DefaultController.SystemDataFolder, "Templates", "sample_manifest.xlsx"))))
        {
            var sheet = package.Workbook.Worksheets.First();
            for (int i = 1; i <= 12; i++)
            {
                // Each row fills columns A to D. Wells A1 to A9 get S01 to S09 as Sample; A10 to
                // A12 get "Neg Ctrl" as NegCtrl.
                sheet.Cells[i + 1, 1, i + 1, 4].LoadFromArrays(new[] { new object[] { "PlateA", $"A{i}", i < 10 ? $"S{i:00}" : "Neg Ctrl", i < 10 ? "Sample" : "NegCtrl" } });
            }
            package.SaveAs(new FileInfo(xlsx));
        }
        var valid = await client.ApiPost("study/ValidateSampleManifestFile", new { FilePath = xlsx });
        // All 12 filled rows become sample definitions of one plate.
        Assert.Equal(12, valid["plateDefinitions"][0]["sampleDefinitions"].AsArray().Count);
        // A manifest without a sample type column is refused with a server error.
        await client.ApiPost("study/ValidateSampleManifestFile", new { FilePath = Data("NoSampleType.csv") }, HttpStatusCode.InternalServerError);
        // A blank line and an empty cell keep the other cells in their columns.
        var blanks = Path.Combine(folder, "PlateB.csv");
        // The CSV is semicolon-separated; this empties the sample ID of well A2 and adds two blank
        // lines at the end.
        File.WriteAllText(blanks, File.ReadAllText(Data("PlateA.csv")).Replace("A2;S02;Sample", "A2;;Sample") + "\n\n");
        var read = (await client.ApiPost("study/ValidateSampleManifestFile", new { FilePath = blanks }))["plateDefinitions"][0]["sampleDefinitions"].AsArray();
        // Still 12 definitions, so the trailing blank lines add none.
        Assert.Equal(12, read.Count);
        // Index 1 is well A2, whose type stays "Sample" even though the ID before it is empty.
        Assert.Equal("Sample", (string)read[1]["sampleTypeAlias"]);

        await client.ApiPost("study/ImportSampleManifestFile", new { FilePath = Data("PlateA.csv") });
        // Listed manifests are keyed by the plate ID from the file.
        Assert.Equal("PlateA", (string)Assert.Single((await client.ApiGet("study/GetSamplePlateManifests")).AsArray())["plateID"]);

        // Manifests are removed by plate name, and a reason is given.
        await client.ApiPost("study/RemoveSampleManifests", new { PlateManifestNames = new[] { "PlateA" }, Reason = "test" });
        Assert.Empty((await client.ApiGet("study/GetSamplePlateManifests")).AsArray());
    }

    [Fact]
    public async Task PanelVersionChangeTakesThatVersionsFactorsAndAMissingVersionIsRefused()
    {
        // A DEMO version 2 with Assay01's CfNoIPC (no calibrator) 1.5 higher; removed at the end.
        var client = factory.ClientFor("panel-version");
        var version2 = Path.Combine(folder, "demo_v2.xml");
        // The copy changes only the datafile version attribute and Assay01's CfNoIPC, from 0 to
        // 1.5.
        File.WriteAllText(version2, File.ReadAllText(Path.Combine(Pelmemex.Blackberry.Controllers.DefaultController.SystemDataFolder, "Datafiles", "demo_focus_panel.xml"))
            .Replace("<datafile version=\"1\">", "<datafile version=\"2\">").Replace("<assay sn=\"Assay01\"><FixSD>0</FixSD><CfNoIPC>0</CfNoIPC>", "<assay sn=\"Assay01\"><FixSD>0</FixSD><CfNoIPC>1.5</CfNoIPC>"));
        await client.ApiPost("panel/ImportPanelDatafile", new { FilePath = version2 });
        // The finally block takes version 2 out again even if an assertion fails, since the server
        // is shared with the class's other tests.
        try
        {
            await client.NewStudy();
            var run = await client.ImportRun(Data("run.csv"));

            // Switches the run's panel to the given version, then returns the recomputed run
            // results.
            async Task<JsonNode> ChangeTo(int version)
            {
                await client.ApiPost("study/ChangePanelVersion", new { PanelGUID = (string)(await client.RunResults(run))["panel"]["guid"], NewVersion = version });
                return await client.RunResults(run);
            }
            var first = await ChangeTo(1);
            var second = await ChangeTo(2);
            Assert.Equal(2, (int)second["panel"]["version"]);
            // The S02 Npx reading rises by exactly the 1.5 added to Assay01's factor, to three
            // decimals.
            Assert.Equal(first.Npx("S02") + 1.5, second.Npx("S02"), 3);
            // Datapoint index 1 belongs to an assay whose factor did not change, so its NPX stays
            // the same.
            Assert.Equal((double)first.Sample("S02")["dataPoints"][1]["npxValue"], (double)second.Sample("S02")["dataPoints"][1]["npxValue"], 3);
            Assert.Equal(first.Npx("S02"), (await ChangeTo(1)).Npx("S02"), 3);

            // Posted directly rather than through ApiPost, so the error body can be read.
            var missing = await client.PostAsJsonAsync("api/study/ChangePanelVersion", new { PanelGUID = (string)first["panel"]["guid"], NewVersion = 3 });
            Assert.Equal(HttpStatusCode.InternalServerError, missing.StatusCode);
            // Version 3 was never imported, so the server names the panel and version it could not
            // find.
            Assert.Contains("Could not locate panel Demo Focus Panel v.3", await missing.Content.ReadAsStringAsync());
        }
        finally
        {
            await client.ApiPost("panel/RemovePanelDatafile", new { FilePath = "demo_v2" });
        }
    }

    [Fact]
    public async Task ChangedQCControlIsTheRunsControl()
    {
        // Two QC lots (column B: name, short name, datafile and control sample version; one row per
        // assay with min, median, max of four controls) for a user copy of the DEMO panel; a new
        // study selects the lot of the highest versions.
        var client = factory.ClientFor("qc-control");
        var panelFile = Path.Combine(folder, "qc_demo_panel.xml");
        File.WriteAllText(panelFile, File.ReadAllText(Path.Combine(Pelmemex.Blackberry.Controllers.DefaultController.SystemDataFolder, "Datafiles", "demo_focus_panel.xml"))
            .Replace("sn=\"DEMO\"", "sn=\"QCDEMO\"").Replace("Demo Focus Panel", "QC Demo Panel").Replace("DM000", "QC000"));
        await client.ApiPost("panel/ImportPanelDatafile", new { FilePath = panelFile });
        foreach (var lot in new[] { "1.0", "2.0" })
        {
            var controlFile = Path.Combine(folder, $"qc_demo_control_{lot}.xlsx");
            using (var package = new ExcelPackage())
            {
                var sheet = package.Workbook.Worksheets.Add("QC Focus - NPX Signature");
                // Cells B1 to B4, going down, hold the name, short name, datafile version 1 and
                // the lot as control sample version.
                sheet.Cells["B1"].LoadFromArrays(new[] { new object[] { "QC Demo Panel" }, new object[] { "QCDEMO" }, new object[] { 1 }, new object[] { lot } });
                // 21 assay IDs, QC00001 to QC00021, then the three controls, give 24 rows.
                var ids = Enumerable.Range(1, 21).Select(i => $"QC{i:00000}").Concat(new[] { "Inc Ctrl", "Ext Ctrl", "Det Ctrl" });
                // From B10, each row is an ID followed by 12 values. Columns c = 3 to 14 give c %
                // 3 - 1, so c=3 gives -1, c=4 gives 0 and c=5 gives 1, repeating as min, median,
                // max for four controls.
                sheet.Cells["B10"].LoadFromArrays(ids.Select(id => new object[] { id }.Concat(Enumerable.Range(3, 12).Select(c => (object)(c % 3 - 1))).ToArray()));
                package.SaveAs(new FileInfo(controlFile));
            }
            await client.ApiPost("qccontrol/ImportQCControlDatafile", new { FilePath = controlFile });
        }

        await client.NewStudy();
        var panel = (await client.ApiGet("panel/GetAllPanelInfos")).AsArray().First(p => (string)p["shortName"] == "QCDEMO");
        // The import names the copied panel and the two IFC mappings explicitly.
        var run = await client.ApiPost("study/ImportDataFile", new { FilePath = Data("run.csv"), PanelGUID = (string)panel["guid"], SamplePlateIFCMappingGuid = StudyApi.SampleMapping, AssayPlateIFCMappingGuid = StudyApi.AssayMapping });
        // Lot 2.0 has the higher control sample version, so the run is given it.
        Assert.Equal("qc_demo_control_2.0.xlsx", (string)(await client.RunResults(run))["qcControl"]["fileName"]);
        var older = (string)(await client.ApiGet("qccontrol/GetStudyQCControls")).AsArray().Single(c => (string)c["fileName"] == "qc_demo_control_1.0.xlsx")["guid"];

        // The old GUID is random and matches no control, yet the run still moves to lot 1.0, as
        // the next assertion shows.
        await client.ApiPost("study/ChangeQCControl", new { OldQCControlGUID = Guid.NewGuid(), NewQCControlGuid = older });

        Assert.Equal(older, (string)(await client.RunResults(run))["qcControl"]["guid"]);
    }

    [Fact]
    public async Task AnonymizedSampleIDsComeBackWithThePasswordOnly()
    {
        var client = factory.ClientFor("anonymize");
        await client.NewStudy();
        var run = await client.ImportRun(Data("run.csv"));

        Assert.True((bool)(await client.ApiPost("study/AnonymizeSampleIDs", new { Password = "secret" }))["sampleIDsAnonymized"]);
        // After anonymizing, no sample keeps the name S01.
        Assert.DoesNotContain((await client.RunResults(run))["samples"].AsArray(), s => (string)s["name"] == "S01");
        // A wrong password is refused with a server error, and the names stay anonymized.
        await client.ApiPost("study/DeanonymizeSampleIDs", new { Password = "wrong" }, HttpStatusCode.InternalServerError);
        await client.ApiPost("study/DeanonymizeSampleIDs", new { Password = "secret" });

        // The first three names come back in their original order.
        var names = (await client.RunResults(run))["samples"].AsArray().Select(s => (string)s["name"]).Take(3);
        Assert.Equal(new[] { "S01", "S02", "S03" }, names);
    }

    [Fact]
    public async Task DatasetSamplesAndAssaysAreSetAndRead()
    {
        var client = factory.ClientFor("dataset");
        await client.NewStudy();
        var sample = (string)(await client.RunResults(await client.ImportRun(Data("run.csv")))).Sample("S03")["guid"];

        // The body is a bare JSON array of sample GUIDs; the assays that follow are given by assay
        // ID.
        await client.ApiPost("study/SetDatasetSamples", new[] { sample });
        await client.ApiPost("study/SetDatasetAssays", new[] { "DM00001", "DM00002" });

        var samples = (await client.ApiGet("study/GetDatasetSamples")).AsArray();
        Assert.Equal("S03", (string)Assert.Single(samples)["sampleName"]);
        Assert.Equal("Sample", (string)samples[0]["sampleType"]);
        // The assay list reads back in the order it was set.
        Assert.Equal(new[] { "DM00001", "DM00002" }, (await client.ApiGet("study/GetDatasetAssays")).AsArray().Select(a => (string)a));
    }

    [Fact]
    public async Task StudyMetricsCountThePlateSamples()
    {
        var client = factory.ClientFor("metrics");
        await client.NewStudy();
        var run = await client.ImportRun(Data("run.csv"));

        var metrics = (await client.ApiGet("study/GetStudyMetrics")).AsArray();
        // The metric whose ID is the run's GUID counts the nine samples on that plate.
        Assert.Equal(9, (int)metrics.First(m => (string)m["metricID"] == (string)run["guid"])["numberOfSamples"]);
    }
}
