/*
 * Tests api/instrument through the running program against a local instrument web service that
 * InstrumentStandIn starts on a temporary run folder. RunFolder packs the sample run.csv, with its
 * barcode replaced, into a .q100 zip together with an integrity.dat checksum line made with the
 * program's configured IntegrityPassword and a runinfo.json. One test adds a remote host and reads
 * its status, run log and screenshot before removing it. The other fetches the packed file by
 * barcode, preloads and imports it into a new study, and checks the error returned for an unknown
 * barcode.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using BMServiceStandIn;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Pelmemex.Core.Integrity;
using Xunit;

namespace Server.Tests;

/// <summary>
/// Remote instruments (api/instrument) through the running program, against the stand-in for the
/// instrument's web service (stubs/BMServiceStandIn) on 127.0.0.1:8085. The stand-in keeps one run:
/// a .q100 (zip: result_all.csv, its integrity.dat checksum, runinfo.json) packed from
/// Data/Run/run.csv under the barcode below, a 12 x 24 run of the DEMO panel.
/// </summary>
public class InstrumentTests : IClassFixture<ProgramFactory>
{
    /// <summary>
    /// Written into the CSV and runinfo.json and used as the .q100 file name, so the status, log,
    /// fetch and import checks all compare against it.
    /// </summary>
    private const string Barcode = "1362000201";
    /// <summary>
    /// Request body for the host endpoints; the instrument service is reached at this address.
    /// </summary>
    private static readonly object Host = new { hostName = "127.0.0.1" };
    private readonly ProgramFactory factory;

    public InstrumentTests(ProgramFactory factory) => this.factory = factory;

    /// <summary>A run folder with the run packed as the instrument writes it, checksummed with the program's integrity password.</summary>
    private string RunFolder()
    {
        // A new temp folder on each call, which the tests do not delete.
        string folder = Directory.CreateTempSubdirectory("instrument-runs-").FullName;
        // Replaces the barcode already in run.csv so the CSV agrees with the file name and
        // runinfo.json.
        byte[] csv = System.Text.Encoding.UTF8.GetBytes(File.ReadAllText(Path.Combine(StudyApi.DataFolder, "run.csv")).Replace("1362000101", Barcode));
        // The checksum uses the same IntegrityPassword the program reads from configuration, which
        // lets preload report the file as verified.
        var checksum = new Checksum { Password = factory.Services.GetRequiredService<IConfiguration>()["IntegrityPassword"] };
        using var zip = ZipFile.Open(Path.Combine(folder, Barcode + ".q100"), ZipArchiveMode.Create);
        using (var stream = zip.CreateEntry("result_all.csv").Open()) stream.Write(csv);
        // One line of file name, a tab and the hash of the exact CSV bytes written above, then a
        // newline.
        using (var writer = new StreamWriter(zip.CreateEntry("integrity.dat").Open())) writer.Write($"result_all.csv\t{checksum.CalculateHash(new MemoryStream(csv))}\n");
        // RunName reappears as runName in the instrument's run log, and RunNote as reviewComments
        // on the imported run.
        using (var writer = new StreamWriter(zip.CreateEntry("runinfo.json").Open())) writer.Write($"{{\"RunName\":\"DemoRun\",\"RunNote\":\"from the instrument\",\"IFCBarcode\":\"{Barcode}\",\"AssayType\":\"Focus\",\"User\":\"operator\"}}");
        return folder;
    }

    [Fact]
    public async Task HostIsAddedListedAskedAndRemoved()
    {
        // Started with status "Idle" and user "operator"; await using stops it when the test ends.
        await using var instrument = await new InstrumentStandIn(RunFolder(), "Idle", "operator").StartAsync();
        var client = factory.ClientFor("instrument-user");

        // AddRemoteHost answers with the whole host list, which must hold only this host.
        Assert.Equal("127.0.0.1", (string)Assert.Single((await client.ApiPost("instrument/AddRemoteHost", Host)).AsArray())["hostName"]);
        Assert.Equal("127.0.0.1", (string)Assert.Single((await client.ApiGet("instrument/GetRemoteInstrumentHosts")).AsArray())["hostName"]);

        // Idle is the status the service was started with, and runCount 1 counts the single .q100
        // file in the folder.
        var status = await client.ApiPost("instrument/UpdateInstrumentStatus", Host);
        Assert.Equal("Idle", (string)status["status"]);
        Assert.Equal(1, (int)status["runCount"]);
        Assert.NotNull((string)status["lastConnected"]);
        var log = Assert.Single((await client.ApiPost("instrument/GetInstrumentRunData", Host)).AsArray());
        Assert.Equal(Barcode, (string)log["ifcBarcode"]);
        Assert.Equal("DemoRun", (string)log["runName"]);
        var screenshot = await client.PostAsJsonAsync("api/instrument/GetInstrumentScreenshot", Host);
        Assert.Equal("image/jpeg", screenshot.Content.Headers.ContentType.MediaType);
        // A JPEG starts with the bytes FF D8, so checking the first two confirms that image data
        // was passed through.
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, (await screenshot.Content.ReadAsByteArrayAsync())[..2]);

        // RemoveRemoteHost answers with the remaining list, now empty.
        Assert.Empty((await client.ApiPost("instrument/RemoveRemoteHost", Host)).AsArray());
        Assert.Empty((await client.ApiGet("instrument/GetRemoteInstrumentHosts")).AsArray());
    }

    [Fact]
    public async Task RunFetchedByBarcodeJoinsTheOpenStudy()
    {
        string runFolder = RunFolder();
        await using var instrument = await new InstrumentStandIn(runFolder).StartAsync();
        var client = factory.ClientFor("instrument-user");
        // The study file is placed in the run folder, so it lives only as long as that folder.
        await client.ApiPost("study/NewStudy", new { studyName = "Remote runs", panelType = 3, filePath = Path.Combine(runFolder, "remote.npx") });

        string path = (string)(await client.ApiPost("instrument/FetchInstrumentRunDatafile", new { host = "127.0.0.1", barcode = Barcode }))["filePath"];
        // The fetched file must be byte-for-byte the .q100 that RunFolder packed.
        Assert.Equal(File.ReadAllBytes(Path.Combine(runFolder, Barcode + ".q100")), File.ReadAllBytes(path));
        // Preload yields exactly one run, on the DEMO panel, whose integrity.dat checksum matched.
        var preload = Assert.Single((await client.ApiPost("run/PreloadRunDatafile", new { filePath = path })).AsArray());
        Assert.Equal("DEMO", (string)preload["panelShortName"]);
        Assert.True((bool)preload["fileDataIntegrityVerified"]);
        // The system data's 96.96 sample and assay inlet mappings.
        await client.ApiPost("study/ImportDataFile", new { filePath = path, panelGUID = (string)preload["panelGUID"], run1Name = (string)preload["runName"],
            samplePlateIFCMappingGuid = StudyApi.SampleMapping, assayPlateIFCMappingGuid = StudyApi.AssayMapping });
        // The import adds one run carrying the barcode, with the runinfo note as its review
        // comments.
        var run = Assert.Single((await client.ApiGet("run/GetCurrentRunsNoSamples")).AsArray());
        Assert.Equal(Barcode, (string)run["chipBarcode"]);
        Assert.Equal("from the instrument", (string)run["reviewComments"]);

        var unknown = await client.PostAsJsonAsync("api/instrument/FetchInstrumentRunDatafile", new { host = "127.0.0.1", barcode = "1362999999" });
        // An unknown barcode ends in 500, and the message comes back in the problem-details
        // "detail" field.
        Assert.Equal(HttpStatusCode.InternalServerError, unknown.StatusCode);
        Assert.Equal("No run data file for barcode '1362999999'", (string)JsonNode.Parse(await unknown.Content.ReadAsStringAsync())["detail"]);
        // Closes the study opened above for this user.
        await client.ApiPost("study/CloseStudy", new { });
    }
}
