using System.IO.Compression;
using System.Net;
using System.Text.Json.Nodes;
using OfficeOpenXml;
using Xunit;

namespace Server.Tests;

public class StudyTests(ProgramFactory factory) : IClassFixture<ProgramFactory>
{
    private readonly string folder = Directory.CreateTempSubdirectory("study-tests-").FullName;
    private static string Data(string name) => Path.Combine(StudyApi.DataFolder, name);

    [Fact]
    public async Task NewStudyIsCurrentAndItsNameAndDetailsCanBeChangedThenClosed()
    {
        var client = factory.ClientFor("new-study");
        await client.NewStudy("First");
        Assert.Equal("First", (string)(await client.ApiGet("study/GetCurrentStudy"))["studyName"]);
        Assert.Contains((await client.ApiGet("study/GetCurrentStudyEvents")).AsArray(), e => (string)e["event"] == "Study created");

        await client.ApiPost("study/SetStudyName", new { StudyName = "Second" });
        Assert.Equal("Second", await client.GetStringAsync("api/study/GetCurrentStudyName"));

        var study = await client.ApiPost("study/UpdateStudy", new { StudyName = "Third", CustomerName = "Lab", PanelType = StudyApi.Focus, DataDisplayNPX = "ActualValue", DefaultNormalizationMethod = "CalibratorNormalized" });
        Assert.Equal("Lab", (string)study["customerName"]);
        Assert.Equal("Third", await client.GetStringAsync("api/study/GetCurrentStudyName"));

        await client.ApiPost("study/CloseStudy", new { });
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
        var before = await client.RunResults(run);
        await client.ApiPost("study/CloseStudy", new { });

        var loaded = await client.ApiPost("study/LoadStudy", new { FilePath = npx });
        Assert.Equal((string)study["guid"], (string)loaded["guid"]);
        Assert.Equal("Saved", (string)loaded["studyName"]);
        Assert.Equal(before.Npx("S02"), (await client.RunResults(run)).Npx("S02"));

        var oaf = Path.Combine(folder, "saved.oaf");
        using (var zip = ZipFile.OpenRead(npx))
        {
            zip.GetEntry("study.oaf").ExtractToFile(oaf);
        }
        Assert.Equal("Saved", (string)(await client.ApiPost("study/LoadStudy", new { FilePath = oaf }))["studyName"]);
        Assert.Single((await client.ApiGet("run/GetCurrentRunsNoSamples")).AsArray());
    }

    [Fact]
    public async Task NormalizationAcrossTwoPlatesChangesTheValues()
    {
        var client = factory.ClientFor("normalize");
        await client.NewStudy();
        var run = await client.ImportRun(Data("run.csv"));
        await client.ImportRun(StudyApi.SecondRun(folder));
        var calibrator = (await client.RunResults(run)).Npx("S02");

        await client.ApiPost("study/PerformNormalization", new { Method = "IntensityNormalised", Display = "Intensity Normalized" });

        var intensity = await client.RunResults(run);
        Assert.Equal("IntensityNormalised", (string)intensity["normalizationMethod"]);
        Assert.NotEqual(calibrator, intensity.Npx("S02"), 3);
    }

    [Fact]
    public async Task RemovedPlateLeavesTheStudy()
    {
        var client = factory.ClientFor("remove-plates");
        await client.NewStudy();
        var run = await client.ImportRun(Data("run.csv"));
        var second = await client.ImportRun(StudyApi.SecondRun(folder));

        await client.ApiPost("study/RemoveStudyPlates", new { PlateGUID = (string)second["guid"], Reason = "test" });

        var runs = (await client.ApiGet("run/GetCurrentRunsNoSamples")).AsArray();
        Assert.Equal((string)run["guid"], (string)Assert.Single(runs)["guid"]);
    }

    [Fact]
    public async Task SampleManifestIsValidatedImportedListedAndRemoved()
    {
        var client = factory.ClientFor("manifests");
        await client.NewStudy();
        // The system folder's manifest template (PlateID, WellID, SampleID, SampleTypeAlias), filled in.
        var xlsx = Path.Combine(folder, "manifest.xlsx");
        using (var package = new ExcelPackage(new FileInfo(Path.Combine(Pelmemex.Blackberry.Controllers.DefaultController.SystemDataFolder, "Templates", "sample_manifest.xlsx"))))
        {
            var sheet = package.Workbook.Worksheets.First();
            for (int i = 1; i <= 12; i++)
            {
                sheet.Cells[i + 1, 1, i + 1, 4].LoadFromArrays(new[] { new object[] { "PlateA", $"A{i}", i < 10 ? $"S{i:00}" : "Neg Ctrl", i < 10 ? "Sample" : "NegCtrl" } });
            }
            package.SaveAs(new FileInfo(xlsx));
        }
        var valid = await client.ApiPost("study/ValidateSampleManifestFile", new { FilePath = xlsx });
        Assert.Equal(12, valid["plateDefinitions"][0]["sampleDefinitions"].AsArray().Count);
        await client.ApiPost("study/ValidateSampleManifestFile", new { FilePath = Data("NoSampleType.csv") }, HttpStatusCode.InternalServerError);

        await client.ApiPost("study/ImportSampleManifestFile", new { FilePath = Data("PlateA.csv") });
        Assert.Equal("PlateA", (string)Assert.Single((await client.ApiGet("study/GetSamplePlateManifests")).AsArray())["plateID"]);

        await client.ApiPost("study/RemoveSampleManifests", new { PlateManifestNames = new[] { "PlateA" }, Reason = "test" });
        Assert.Empty((await client.ApiGet("study/GetSamplePlateManifests")).AsArray());
    }

    [Fact]
    public async Task PanelVersionChangesToAnExistingVersionOnly()
    {
        var client = factory.ClientFor("panel-version");
        await client.NewStudy();
        var run = await client.RunResults(await client.ImportRun(Data("run.csv")));
        var panel = (string)run["panel"]["guid"];

        await client.ApiPost("study/ChangePanelVersion", new { PanelGUID = panel, NewVersion = 1 });
        Assert.Equal(1, (int)(await client.RunResults(run))["panel"]["version"]);
        await client.ApiPost("study/ChangePanelVersion", new { PanelGUID = panel, NewVersion = 2 }, HttpStatusCode.InternalServerError);
    }

    [Fact]
    public async Task ChangedQCControlIsTheRunsControl()
    {
        // A Focus QC control is valid for a user panel: a copy of the DEMO panel under other
        // names, which the run file's detectors don't identify (the run is imported into it by
        // GUID). The control file holds name, short name, datafile version and control sample
        // version in column B, then one row per assay with min, median and max for each of the
        // four control samples.
        var client = factory.ClientFor("qc-control");
        var panelFile = Path.Combine(folder, "qc_demo_panel.xml");
        File.WriteAllText(panelFile, File.ReadAllText(Path.Combine(Pelmemex.Blackberry.Controllers.DefaultController.SystemDataFolder, "Datafiles", "demo_focus_panel.xml"))
            .Replace("sn=\"DEMO\"", "sn=\"QCDEMO\"").Replace("Demo Focus Panel", "QC Demo Panel").Replace("DM000", "QC000"));
        await client.ApiPost("panel/ImportPanelDatafile", new { FilePath = panelFile });
        var controlFile = Path.Combine(folder, "qc_demo_control.xlsx");
        using (var package = new ExcelPackage())
        {
            var sheet = package.Workbook.Worksheets.Add("QC Focus - NPX Signature");
            sheet.Cells[1, 2].Value = "QC Demo Panel";
            sheet.Cells[2, 2].Value = "QCDEMO";
            sheet.Cells[3, 2].Value = 1;
            sheet.Cells[4, 2].Value = "1.0";
            var ids = Enumerable.Range(1, 21).Select(i => $"QC{i:00000}").Concat(new[] { "Inc Ctrl", "Ext Ctrl", "Det Ctrl" }).ToList();
            for (int row = 0; row < ids.Count; row++)
            {
                sheet.Cells[10 + row, 2].Value = ids[row];
                for (int column = 3; column < 15; column++)
                {
                    sheet.Cells[10 + row, column].Value = column % 3 - 1;
                }
            }
            package.SaveAs(new FileInfo(controlFile));
        }
        await client.ApiPost("qccontrol/ImportQCControlDatafile", new { FilePath = controlFile });

        await client.NewStudy();
        var panel = (await client.ApiGet("panel/GetAllPanelInfos")).AsArray().First(p => (string)p["shortName"] == "QCDEMO");
        var run = await client.ApiPost("study/ImportDataFile", new { FilePath = Data("run.csv"), PanelGUID = (string)panel["guid"], SamplePlateIFCMappingGuid = StudyApi.SampleMapping, AssayPlateIFCMappingGuid = StudyApi.AssayMapping });
        var control = (string)Assert.Single((await client.ApiGet("qccontrol/GetStudyQCControls")).AsArray())["guid"];

        await client.ApiPost("study/ChangeQCControl", new { OldQCControlGUID = Guid.NewGuid(), NewQCControlGuid = control });

        Assert.Equal(control, (string)(await client.RunResults(run))["qcControl"]["guid"]);
    }

    [Fact]
    public async Task AnonymizedSampleIDsComeBackWithThePasswordOnly()
    {
        var client = factory.ClientFor("anonymize");
        await client.NewStudy();
        var run = await client.ImportRun(Data("run.csv"));

        Assert.True((bool)(await client.ApiPost("study/AnonymizeSampleIDs", new { Password = "secret" }))["sampleIDsAnonymized"]);
        Assert.DoesNotContain((await client.RunResults(run))["samples"].AsArray(), s => (string)s["name"] == "S01");
        await client.ApiPost("study/DeanonymizeSampleIDs", new { Password = "wrong" }, HttpStatusCode.InternalServerError);
        await client.ApiPost("study/DeanonymizeSampleIDs", new { Password = "secret" });

        var names = (await client.RunResults(run))["samples"].AsArray().Select(s => (string)s["name"]).Take(3);
        Assert.Equal(new[] { "S01", "S02", "S03" }, names);
    }

    [Fact]
    public async Task DatasetSamplesAndAssaysAreSetAndRead()
    {
        var client = factory.ClientFor("dataset");
        await client.NewStudy();
        var sample = (string)(await client.RunResults(await client.ImportRun(Data("run.csv")))).Sample("S03")["guid"];

        await client.ApiPost("study/SetDatasetSamples", new[] { sample });
        await client.ApiPost("study/SetDatasetAssays", new[] { "DM00001", "DM00002" });

        var samples = (await client.ApiGet("study/GetDatasetSamples")).AsArray();
        Assert.Equal("S03", (string)Assert.Single(samples)["sampleName"]);
        Assert.Equal("Sample", (string)samples[0]["sampleType"]);
        Assert.Equal(new[] { "DM00001", "DM00002" }, (await client.ApiGet("study/GetDatasetAssays")).AsArray().Select(a => (string)a));
    }

    [Fact]
    public async Task StudyMetricsCountThePlateSamples()
    {
        var client = factory.ClientFor("metrics");
        await client.NewStudy();
        var run = await client.ImportRun(Data("run.csv"));

        var metrics = (await client.ApiGet("study/GetStudyMetrics")).AsArray();
        Assert.Equal(9, (int)metrics.First(m => (string)m["metricID"] == (string)run["guid"])["numberOfSamples"]);
    }
}
