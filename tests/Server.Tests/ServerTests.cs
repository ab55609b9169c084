using System.Net;
using System.Net.Http.Json;
using Xunit;

namespace Server.Tests;

/// <summary>
/// The Server controller's jobs (api/app) through the running program, and the licence refusals.
/// </summary>
public class ServerTests : IClassFixture<ProgramFactory>
{
    private readonly ProgramFactory factory;

    public ServerTests(ProgramFactory factory) => this.factory = factory;

    [Fact]
    public async Task AppAnswersItsSettings()
    {
        var client = factory.ClientFor("server-user");
        Assert.Equal("true", await (await client.GetAsync("api/app/Ping")).ApiText());
        // Four dot-separated numbers.
        Assert.Matches(@"^\d+\.\d+\.\d+\.\d+$", await (await client.GetAsync("api/app/ServerVersion")).ApiText());
        // Octave and RnD stay off without their activation codes.
        Assert.Equal("false", await (await client.GetAsync("api/app/SupportsOctave")).ApiText());
        Assert.Equal("false", await (await client.GetAsync("api/app/SupportsRnD")).ApiText());
        Assert.Equal("10", await (await client.GetAsync("api/app/MaxPlatesToShowInHeatmap")).ApiText());

        // A failed request is logged; FlushLog writes the logger's buffer (filled from a task) to Logs/.
        Assert.Equal(HttpStatusCode.InternalServerError, (await client.GetAsync($"api/run/GetRunResults?guid={Guid.NewGuid()}")).StatusCode);
        string logs = Path.Combine(factory.UserDataFolder, "Logs");
        bool Logged() => Directory.Exists(logs) && Directory.GetFiles(logs).Select(File.ReadAllText).Any(t => t.Contains("Request /api/run/GetRunResults failed") && t.Contains("No study opened"));
        // The log is filled from a task, so this polls up to 50 times, 100 ms apart (about 5 s),
        // and flushes again on each round.
        for (int i = 0; i < 50 && !Logged(); i++)
        {
            await Task.Delay(100);
            Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("api/app/FlushLog", null)).StatusCode);
        }
        Assert.True(Logged());
    }

    [Fact]
    public async Task UploadedFileDownloadsAgain()
    {
        var client = factory.ClientFor("server-user");
        // A u8 literal gives the exact UTF-8 bytes, which are compared byte for byte after the
        // download.
        byte[] content = "Chip Run Info,upload test\r\n"u8.ToArray();
        var form = new MultipartFormDataContent { { new ByteArrayContent(content), "file", "run.csv" } };
        var uploaded = await (await client.PostAsync("api/app/UploadFile", form)).ApiJson();
        string path = (string)uploaded["path"];
        // The stored name is run.csv with something put in front of it; only the ending is
        // checked.
        Assert.EndsWith("-run.csv", (string)uploaded["fileName"]);

        // fileContent is the media type the download answers with.
        var download = await client.PostAsJsonAsync("api/app/Downloadfile", new { filePath = path, fileContent = "text/csv" });
        Assert.Equal(content, await download.Content.ReadAsByteArrayAsync());
        Assert.Equal("text/csv", download.Content.Headers.ContentType.MediaType);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("api/app/Downloadfile", new { filePath = path + ".missing", fileContent = "text/csv" })).StatusCode);
        // The uploaded file is still on disk after the download, so the test removes it.
        File.Delete(path);
    }

    [Fact]
    public async Task LicencesThatDoNotValidateAreRefusedAndNotStored()
    {
        var client = factory.ClientFor("server-user");
        // A fresh factory folder, so no licences are stored yet.
        Assert.Equal("[]", await (await client.GetAsync("api/app/Licenses")).ApiText());

        // Malformed (not ten capitals or digits), well formed but invalid, and without an instrument name.
        Assert.Equal("false", await (await client.PostAsJsonAsync("api/app/Licenses", new { licenseKey = "abc-123", instrumentName = "BMK-1" })).ApiText());
        Assert.Equal("false", await (await client.PostAsJsonAsync("api/app/Licenses", new { licenseKey = "ABCDE12345", instrumentName = "BMK-1" })).ApiText());
        var noName = await client.PostAsJsonAsync("api/app/Licenses", new { licenseKey = "ABCDE12345" });
        Assert.Contains("License Key and Instrument Name are required", await noName.Content.ReadAsStringAsync());

        Assert.Equal("[]", await (await client.GetAsync("api/app/Licenses")).ApiText());
        // Refused keys must leave no licenses.cfg behind.
        Assert.False(File.Exists(Path.Combine(factory.UserDataFolder, "Config", "licenses.cfg")));

        // HasActiveLicense needs a Purpose header; without one the answer is an error that says
        // so.
        var purpose = new HttpRequestMessage(HttpMethod.Get, "api/app/HasActiveLicense");
        purpose.Headers.Add("Purpose", "Data integrity");
        Assert.Equal("false", await (await client.SendAsync(purpose)).ApiText());
        var noPurpose = await client.GetAsync("api/app/HasActiveLicense");
        Assert.Contains("License purpose is required", await noPurpose.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task StartupFailuresReportAnUnreadableLicenceFileOnce()
    {
        Assert.Equal("[]", await (await factory.ClientFor("server-user").GetAsync("api/app/StartupFailures")).ApiText());

        // A program whose licence file cannot be read reports it at the first call only.
        using var broken = new ProgramFactory();
        Directory.CreateDirectory(Path.Combine(broken.UserDataFolder, "Config"));
        File.WriteAllText(Path.Combine(broken.UserDataFolder, "Config", "licenses.cfg"), "not a licence file");
        var client = broken.ClientFor("server-user");
        var failures = (await (await client.GetAsync("api/app/StartupFailures")).ApiJson()).AsArray();
        Assert.Equal("Could not read the license configuration file", (string)Assert.Single(failures)["description"]);
        // The failure list is empty on the second call.
        Assert.Equal("[]", await (await client.GetAsync("api/app/StartupFailures")).ApiText());
    }
}
