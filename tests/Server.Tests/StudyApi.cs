using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace Server.Tests;

/// <summary>
/// Calls of the running program the tests share: a Focus study on the system
/// folder's DEMO panel, and the instrument run under Data/Run imported through the IFC mappings
/// the system folder ships.
/// </summary>
public static class StudyApi
{
    public static readonly string DataFolder = Path.Combine(AppContext.BaseDirectory, "Data", "Run");
    public const string SampleMapping = "0b6f1e2a-5c1d-4a57-9b8e-000000000001";
    public const string AssayMapping = "0b6f1e2a-5c1d-4a57-9b8e-000000000002";
    public const int Focus = 3;

    public static async Task<string> ApiText(this HttpResponseMessage response, HttpStatusCode expected = HttpStatusCode.OK)
    {
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == expected, $"{(int)response.StatusCode}: {text}");
        return text;
    }

    public static async Task<JsonNode> ApiJson(this HttpResponseMessage response, HttpStatusCode expected = HttpStatusCode.OK)
    {
        var text = await response.ApiText(expected);
        return string.IsNullOrEmpty(text) ? null : JsonNode.Parse(text);
    }

    public static async Task<JsonNode> ApiPost(this HttpClient client, string path, object body, HttpStatusCode expected = HttpStatusCode.OK)
        => await (await client.PostAsJsonAsync("api/" + path, body)).ApiJson(expected);

    /// <summary>
    /// The response of a post that answered expected, for its headers and bytes.
    /// </summary>
    public static async Task<HttpResponseMessage> ApiSend(this HttpClient client, string path, object body, HttpStatusCode expected = HttpStatusCode.OK)
    {
        var response = await client.PostAsJsonAsync("api/" + path, body);
        await response.ApiText(expected);
        return response;
    }

    public static async Task<JsonNode> ApiGet(this HttpClient client, string path)
        => await (await client.GetAsync("api/" + path)).ApiJson();

    public static Task<JsonNode> NewStudy(this HttpClient client, string name = "Study", int panelType = Focus)
        => client.ApiPost("study/NewStudy", new { StudyName = name, PanelType = panelType });

    /// <summary>
    /// The run file with another chip barcode and its Ct values one cycle above the extension
    /// control's, written to folder: a second plate on a different level.
    /// </summary>
    public static string SecondRun(string folder, string barcode = "1362000102", string name = "run2.csv")
    {
        var path = Path.Combine(folder, name);
        File.WriteAllText(path, File.ReadAllText(Path.Combine(DataFolder, "run.csv")).Replace("1362000101", barcode).Replace(",12.00,", ",13.00,"));
        return path;
    }

    /// <summary>
    /// Preloads the file (the preload names the panel) and imports it; returns the run.
    /// </summary>
    public static async Task<JsonNode> ImportRun(this HttpClient client, string path)
    {
        var preload = await client.ApiPost("run/PreloadRunDatafile", new { FilePath = path });
        return await client.ApiPost("study/ImportDataFile", new
        {
            FilePath = path,
            PanelGUID = (string)preload[0]["panelGUID"],
            SamplePlateIFCMappingGuid = SampleMapping,
            AssayPlateIFCMappingGuid = AssayMapping
        });
    }

    public static Task<JsonNode> RunResults(this HttpClient client, JsonNode run) => client.ApiGet("run/GetRunResults?guid=" + run["guid"]);

    public static JsonNode Sample(this JsonNode run, string name) => run["samples"].AsArray().First(s => (string)s["name"] == name);

    public static double Npx(this JsonNode run, string sample) => (double)run.Sample(sample)["dataPoints"][0]["npxValue"];
}
