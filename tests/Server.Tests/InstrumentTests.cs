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
/// Data/Instrument/run.csv, a 12 x 24 run for the system data's Focus panel DEMO.
/// </summary>
public class InstrumentTests : IClassFixture<ProgramFactory>
{
    private const string Barcode = "1362000201";
    private static readonly object Host = new { hostName = "127.0.0.1" };
    private readonly ProgramFactory factory;

    public InstrumentTests(ProgramFactory factory) => this.factory = factory;

    private static async Task<JsonNode> Send(HttpClient client, string url, object body = null)
    {
        var response = body == null ? await client.GetAsync(url) : await client.PostAsJsonAsync(url, body);
        string text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, text);
        return text.Length == 0 ? null : JsonNode.Parse(text);
    }

    /// <summary>A run folder with the run packed as the instrument writes it, checksummed with the program's integrity password.</summary>
    private string RunFolder()
    {
        string folder = Directory.CreateTempSubdirectory("instrument-runs-").FullName;
        byte[] csv = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", "Instrument", "run.csv"));
        var checksum = new Checksum { Password = factory.Services.GetRequiredService<IConfiguration>()["IntegrityPassword"] };
        using var zip = ZipFile.Open(Path.Combine(folder, Barcode + ".q100"), ZipArchiveMode.Create);
        using (var stream = zip.CreateEntry("result_all.csv").Open()) stream.Write(csv);
        using (var writer = new StreamWriter(zip.CreateEntry("integrity.dat").Open())) writer.Write($"result_all.csv\t{checksum.CalculateHash(new MemoryStream(csv))}\n");
        using (var writer = new StreamWriter(zip.CreateEntry("runinfo.json").Open())) writer.Write($"{{\"RunName\":\"DemoRun\",\"RunNote\":\"from the instrument\",\"IFCBarcode\":\"{Barcode}\",\"AssayType\":\"Focus\",\"User\":\"operator\"}}");
        return folder;
    }

    [Fact]
    public async Task HostIsAddedListedAskedAndRemoved()
    {
        await using var instrument = await new InstrumentStandIn(RunFolder(), "Idle", "operator").StartAsync();
        var client = factory.ClientFor("instrument-user");

        Assert.Equal("127.0.0.1", (string)Assert.Single((await Send(client, "api/instrument/AddRemoteHost", Host)).AsArray())["hostName"]);
        Assert.Equal("127.0.0.1", (string)Assert.Single((await Send(client, "api/instrument/GetRemoteInstrumentHosts")).AsArray())["hostName"]);

        var status = await Send(client, "api/instrument/UpdateInstrumentStatus", Host);
        Assert.Equal("Idle", (string)status["status"]);
        Assert.Equal(1, (int)status["runCount"]);
        Assert.NotNull((string)status["lastConnected"]);
        var log = Assert.Single((await Send(client, "api/instrument/GetInstrumentRunData", Host)).AsArray());
        Assert.Equal(Barcode, (string)log["ifcBarcode"]);
        Assert.Equal("DemoRun", (string)log["runName"]);
        var screenshot = await client.PostAsJsonAsync("api/instrument/GetInstrumentScreenshot", Host);
        Assert.Equal("image/jpeg", screenshot.Content.Headers.ContentType.MediaType);
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, (await screenshot.Content.ReadAsByteArrayAsync())[..2]);

        Assert.Empty((await Send(client, "api/instrument/RemoveRemoteHost", Host)).AsArray());
        Assert.Empty((await Send(client, "api/instrument/GetRemoteInstrumentHosts")).AsArray());
    }

    [Fact]
    public async Task RunFetchedByBarcodeJoinsTheOpenStudy()
    {
        string runFolder = RunFolder();
        await using var instrument = await new InstrumentStandIn(runFolder).StartAsync();
        var client = factory.ClientFor("instrument-user");
        await Send(client, "api/study/NewStudy", new { studyName = "Remote runs", panelType = 3, filePath = Path.Combine(runFolder, "remote.npx") });

        string path = (string)(await Send(client, "api/instrument/FetchInstrumentRunDatafile", new { host = "127.0.0.1", barcode = Barcode }))["filePath"];
        Assert.Equal(File.ReadAllBytes(Path.Combine(runFolder, Barcode + ".q100")), File.ReadAllBytes(path));
        var preload = Assert.Single((await Send(client, "api/run/PreloadRunDatafile", new { filePath = path })).AsArray());
        Assert.Equal("DEMO", (string)preload["panelShortName"]);
        Assert.True((bool)preload["fileDataIntegrityVerified"]);
        // The system data's 96.96 sample and assay inlet mappings.
        await Send(client, "api/study/ImportDataFile", new { filePath = path, panelGUID = (string)preload["panelGUID"], run1Name = (string)preload["runName"],
            samplePlateIFCMappingGuid = "0b6f1e2a-5c1d-4a57-9b8e-000000000001", assayPlateIFCMappingGuid = "0b6f1e2a-5c1d-4a57-9b8e-000000000002" });
        var run = Assert.Single((await Send(client, "api/run/GetCurrentRunsNoSamples")).AsArray());
        Assert.Equal(Barcode, (string)run["chipBarcode"]);
        Assert.Equal("from the instrument", (string)run["reviewComments"]);

        var unknown = await client.PostAsJsonAsync("api/instrument/FetchInstrumentRunDatafile", new { host = "127.0.0.1", barcode = "1362999999" });
        Assert.Equal(HttpStatusCode.InternalServerError, unknown.StatusCode);
        Assert.Equal("No run data file for barcode '1362999999'", (string)JsonNode.Parse(await unknown.Content.ReadAsStringAsync())["detail"]);
        await Send(client, "api/study/CloseStudy", new { });
    }
}
