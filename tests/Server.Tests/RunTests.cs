using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Pelmemex.Blackberry.Controllers;
using Pelmemex.Core.Integrity;
using Xunit;

namespace Server.Tests;

/// <summary>
/// Run endpoints on imported copies of Data/Run/run.csv. The class's tests share one host and keep
/// apart by user token.
/// </summary>
public class RunTests(ProgramFactory factory) : IClassFixture<ProgramFactory>
{
    /// <summary>
    /// xUnit builds a new instance for each test, so files written here, such as run2.csv, don't
    /// meet between tests.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("run-tests-").FullName;
    private static readonly string RunCsv = Path.Combine(StudyApi.DataFolder, "run.csv");

    /// <summary>
    /// The instrument's cipher of .csvx files, as Cryptography.DecryptFile reads it: a 16 byte
    /// salt, then AES-256-CBC with key and IV from PBKDF2 (500 rounds) of the password.
    /// </summary>
    private static byte[] Encrypt(byte[] data, string password)
    {
        // A new salt on each call, so the same data encrypts differently each time; the reader
        // takes the salt back from the first 16 bytes.
        var salt = RandomNumberGenerator.GetBytes(16);
        using var aes = Aes.Create();
        // Key and IV come from one PBKDF2 stream in this order; swapping the two GetBytes calls
        // gives a different key and IV, and the file no longer decrypts.
        using var kdf = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(password), salt, 500, HashAlgorithmName.SHA1);
        aes.Key = kdf.GetBytes(32);
        aes.IV = kdf.GetBytes(16);
        using var output = new MemoryStream();
        output.Write(salt);
        // leaveOpen keeps output usable after the block. Disposing the CryptoStream writes the
        // final padded block, so ToArray must come after the block closes.
        using (var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write, leaveOpen: true))
        {
            crypto.Write(data);
        }
        return output.ToArray();
    }

    /// <summary>
    /// The hash as an integrity.dat line carries it, keyed with the program's integrity password;
    /// it must be taken over exactly the bytes written to disk.
    /// </summary>
    private static string Hash(byte[] data) => new Checksum { Password = DefaultController.IntegrityPassword }.CalculateHash(new MemoryStream(data));

    /// <summary>
    /// A study holding the run file, with a second plate on another level when asked.
    /// </summary>
    private async Task<(HttpClient Client, JsonNode Run, JsonNode Second)> StudyWithRun(string user, bool second = false)
    {
        var client = factory.ClientFor(user);
        await client.NewStudy();
        var run = await client.ImportRun(RunCsv);
        // The second run carries its own barcode and raised Ct values, so it lands as another
        // plate.
        return (client, run, second ? await client.ImportRun(StudyApi.SecondRun(folder)) : null);
    }

    [Fact]
    public async Task CsvCsvxAndZipRunsArePreloadedAndImported()
    {
        var client = factory.ClientFor("forms");
        var password = DefaultController.IntegrityPassword;
        var csv = File.ReadAllBytes(RunCsv);
        // Latin1 maps each byte to one char and back, so only the barcode changes and every other
        // byte survives the round trip before encryption.
        var csvx = Encrypt(Encoding.Latin1.GetBytes(Encoding.Latin1.GetString(csv).Replace("1362000101", "1362000102")), password);
        File.WriteAllBytes(Path.Combine(folder, "run.csv"), csv);
        File.WriteAllBytes(Path.Combine(folder, "run.csvx"), csvx);
        // One tab-separated line per file name, ending in a newline; preload must find the
        // matching hash and report fileDataIntegrityVerified.
        File.WriteAllText(Path.Combine(folder, "integrity.dat"), $"run.csv\t{Hash(csv)}\nrun.csvx\t{Hash(csvx)}\n");
        var zipped = Encrypt(Encoding.Latin1.GetBytes(Encoding.Latin1.GetString(csv).Replace("1362000101", "1362000103")), password);
        using (var zip = ZipFile.Open(Path.Combine(folder, "run.zip"), ZipArchiveMode.Create))
        {
            // The zip carries the encrypted results under this entry name, its own integrity.dat,
            // and a runinfo.json whose RunNote is read back below as reviewComments.
            using (var entry = zip.CreateEntry("result_all.csvx").Open()) entry.Write(zipped);
            using (var entry = new StreamWriter(zip.CreateEntry("integrity.dat").Open())) entry.Write($"result_all.csvx\t{Hash(zipped)}\n");
            using (var entry = new StreamWriter(zip.CreateEntry("runinfo.json").Open())) entry.Write("{\"RunName\":\"ZipRun\",\"RunNote\":\"from the instrument\"}");
        }
        await client.NewStudy();

        // One barcode per file, so each import is a run of its own; the count of 3 below depends
        // on this.
        foreach (var (file, barcode) in new[] { ("run.csv", "1362000101"), ("run.csvx", "1362000102"), ("run.zip", "1362000103") })
        {
            // Preload answers an array, and its first entry describes the plate.
            var preload = (await client.ApiPost("run/PreloadRunDatafile", new { FilePath = Path.Combine(folder, file) }))[0];
            Assert.Equal(barcode, (string)preload["ifcBarcode"]);
            Assert.True((bool)preload["fileDataIntegrityVerified"], file);
            Assert.Equal(barcode, (string)(await client.ImportRun(Path.Combine(folder, file)))["chipBarcode"]);
        }
        var runs = (await client.ApiGet("run/GetCurrentRunsNoSamples")).AsArray();
        Assert.Equal(3, runs.Count);
        Assert.Contains(runs, r => (string)r["reviewComments"] == "from the instrument");
    }

    [Fact]
    public async Task ImportIntoAStudyOfAnotherPanelTypeIsRefused()
    {
        var client = factory.ClientFor("no-panel-match");
        // A study that is not of the Focus type, while run.csv uses the Focus DEMO panel, so the
        // import has to be refused.
        await client.NewStudy(panelType: 2);
        var panel = (await client.ApiGet("panel/GetAllPanelInfos")).AsArray().First(p => (string)p["shortName"] == "DEMO");

        var refused = await client.ApiPost("study/ImportDataFile", new { FilePath = RunCsv, PanelGUID = (string)panel["guid"], SamplePlateIFCMappingGuid = StudyApi.SampleMapping, AssayPlateIFCMappingGuid = StudyApi.AssayMapping }, HttpStatusCode.BadRequest);
        // The refusal's detail must mention Target48, and no run may be left in the study.
        Assert.Contains("Target48", (string)refused["detail"]);
        Assert.Empty((await client.ApiGet("run/GetCurrentRuns")).AsArray());
    }

    [Fact]
    public async Task RunsAreListedPagedAndReadWithTheirSamples()
    {
        var (client, run, second) = await StudyWithRun("queries", second: true);

        Assert.Equal(2, (await client.ApiGet("run/GetCurrentRuns")).AsArray().Count);
        Assert.Equal(2, (await client.ApiGet("run/GetCurrentRunPages?startIndex=0")).AsArray().Count);
        // The NoSamples listing still lists samples, but their dataPoints come back empty.
        Assert.Empty((await client.ApiGet("run/GetCurrentRunsNoSamples"))[0]["samples"][0]["dataPoints"].AsArray());
        // The second plate is a copy of run.csv, so it holds the same 12 samples.
        Assert.Equal(12, (await client.RunResults(second))["samples"].AsArray().Count);
        Assert.Equal("S01", (string)(await client.ApiGet("run/GetRunSamples?runName=PlateA"))["name"]);
    }

    [Fact]
    public async Task RunIsUpdated()
    {
        var (client, run, _) = await StudyWithRun("update-run");
        var panel = (string)(await client.RunResults(run))["panel"]["guid"];

        // PanelGUID is the run's current panel, so only the name, the notes and the lot change.
        var updated = await client.ApiPost("run/UpdateRun", new { RunGUID = (string)run["guid"], PanelGUID = panel, RunName = "Renamed", RunNotes = "checked", PanelLotID = "LOT1" });

        Assert.Equal("Renamed", (string)updated["name"]);
        Assert.Equal("LOT1", (string)(await client.RunResults(run))["panelLotID"]);
    }

    [Fact]
    public async Task FailedSampleChangesTheNormalizedResultsOfTheOthers()
    {
        var (client, run, _) = await StudyWithRun("failed-sample", second: true);
        // Intensity normalization across two plates, so failing one sample shifts the values of
        // the others.
        await client.ApiPost("study/PerformNormalization", new { Method = "IntensityNormalised", Display = "Intensity Normalized" });
        var before = await client.RunResults(run);

        await client.ApiPost("run/SetFailedSamples", new { RunGUID = (string)run["guid"], SampleGUIDs = new[] { (string)before.Sample("S02")["guid"] }, Failed = true, Reason = "test" });

        var after = await client.RunResults(run);
        Assert.True((bool)after.Sample("S02")["failed"]);
        // The third argument is a precision: the values must differ when rounded to 3 decimals.
        Assert.NotEqual(before.Npx("S03"), after.Npx("S03"), 3);
    }

    [Fact]
    public async Task FailedRunDatapointsAndAssaysAreMarked()
    {
        var (client, run, _) = await StudyWithRun("failed-marks");
        var sample = (await client.RunResults(run)).Sample("S01");
        var guid = (string)run["guid"];

        // Datapoint, assay and run failures are set in turn; the run failure must not clear the
        // two set before it.
        await client.ApiPost("run/SetFailedDatapoints", new { RunGUID = guid, Datapoints = new[] { new { SampleGUID = (string)sample["guid"], DatapointGUID = (string)sample["dataPoints"][0]["guid"] } }, Failed = true, Reason = "test" });
        await client.ApiPost("run/SetFailedAssays", new { RunGUID = guid, AssayNames = new[] { "Assay02" }, Failed = true, Reason = "test" });
        await client.ApiPost("run/SetFailedRun", new { RunGUID = guid, Failed = true, Reason = "test" });

        var failed = await client.RunResults(run);
        Assert.True((bool)failed["qcFailed"]);
        Assert.True((bool)failed.Sample("S01")["dataPoints"][0]["userFailed"]);
        // Assay02 is each sample's second datapoint, so S05's dataPoints[1] shows the assay
        // failure.
        Assert.True((bool)failed.Sample("S05")["dataPoints"][1]["userFailed"]);
    }

    [Fact]
    public async Task FlaggedSampleIsExcludedFromQC()
    {
        var (client, run, _) = await StudyWithRun("include-qc");
        // run.csv must hold at least one flagged sample, or First throws.
        var sample = (await client.RunResults(run))["samples"].AsArray().First(s => (bool)s["flagged"]);

        await client.ApiPost("run/SetIncludeQCSamples", new { RunGUID = (string)run["guid"], SampleGUIDs = new[] { (string)sample["guid"] }, ExcludeQC = true, Reason = "test" });

        // Excluding a sample from QC shows on it as removedFlagged.
        Assert.True((bool)(await client.RunResults(run)).Sample((string)sample["name"])["removedFlagged"]);
    }

    [Fact]
    public async Task SampleIsRenamedAndItsTypeChanged()
    {
        var (client, run, _) = await StudyWithRun("sample-data");
        var sample = (string)(await client.RunResults(run)).Sample("S01")["guid"];

        await client.ApiPost("run/UpdateSampleData", new { RunGUID = (string)run["guid"], Sample = new { Guid = sample, Name = "Renamed" } });
        // Its own name again is no change, and no rename is logged.
        var events = (await client.ApiGet("study/GetCurrentStudyEvents")).AsArray().Count;
        await client.ApiPost("run/UpdateSampleData", new { RunGUID = (string)run["guid"], Sample = new { Guid = sample, Name = "Renamed" } });
        Assert.Equal(events, (await client.ApiGet("study/GetCurrentStudyEvents")).AsArray().Count);
        // Sent as "Neg Ctrl" and read back as "NegCtrl".
        await client.ApiPost("run/ChangeSampleType", new { RunGUID = (string)run["guid"], SampleGUIDs = new[] { sample }, SampleType = "Neg Ctrl" });

        Assert.Equal("NegCtrl", (string)(await client.RunResults(run)).Sample("Renamed")["sampleType"]);
    }

    [Fact]
    public async Task SampleTypeTemplateAndSampleManifestAreApplied()
    {
        var (client, run, _) = await StudyWithRun("templates");
        // The program must accept this GUID as a template, and it is read back as the run's
        // plateLayoutGuid.
        const string focusTemplate = "0b6f1e2a-5c1d-4a57-9b8e-000000000010";
        await client.ApiPost("study/ImportSampleManifestFile", new { FilePath = Path.Combine(StudyApi.DataFolder, "PlateA.csv") });
        var manifest = (string)(await client.ApiGet("study/GetSamplePlateManifests"))[0]["guid"];

        await client.ApiPost("run/ChangeSampleTypeTemplate", new { RunGUID = (string)run["guid"], TemplateGUID = focusTemplate });
        Assert.Equal(focusTemplate, (string)(await client.RunResults(run))["plateLayoutGuid"]);

        // The manifest's GUID is passed in the TemplateGUID field.
        await client.ApiPost("run/ChangeSampleManifest", new { RunGUID = (string)run["guid"], TemplateGUID = manifest });
        var applied = await client.RunResults(run);
        Assert.Equal("PlateA", (string)applied["plateManifestName"]);
        // The manifest makes PlateA's twelfth well a negative control.
        Assert.Equal("NegCtrl", (string)applied["samples"][11]["sampleType"]);
    }
}
