using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace Server.Tests;

/// <summary>
/// Sample templates (api/template) and the user settings (api/user) through the running program.
/// </summary>
public class SettingsTests : IClassFixture<ProgramFactory>
{
    private readonly ProgramFactory factory;

    public SettingsTests(ProgramFactory factory) => this.factory = factory;

    /// <summary>
    /// True when any template in the array has this name.
    /// </summary>
    private static bool Listed(JsonNode templates, string name) => templates.AsArray().Any(t => (string)t["name"] == name);

    [Fact]
    public async Task SavedTemplateIsListedExportedAndDeleted()
    {
        var client = factory.ClientFor("template-user");
        var template = await client.ApiPost("template/NewSampleTemplate", new { });
        // A new template holds 96 wells.
        Assert.Equal(96, template["sampleWells"].AsArray().Count);
        template["name"] = "Saved template";
        template["sampleWells"][0]["sampleType"] = "Control";

        // The saved form comes back with the changed well type.
        var saved = await client.ApiPost("template/SaveSampleTemplate", template);
        Assert.Equal("Control", (string)saved["sampleWells"][0]["sampleType"]);
        Assert.True(Listed(await client.ApiGet("template/GetSampleTemplates"), "Saved template"));
        // Saved templates persist in SampleTemplates/sampletemplates.json under the user data
        // folder.
        Assert.Contains("Saved template", File.ReadAllText(Path.Combine(factory.UserDataFolder, "SampleTemplates", "sampletemplates.json")));
        // The export file is written as the template file is (Newtonsoft, member names as declared).
        var exported = JsonNode.Parse(await (await client.PostAsJsonAsync("api/template/ExportSampleTemplates", new { })).Content.ReadAsStringAsync());
        // The member name is "Name" here, not "name" as in the API answers.
        Assert.Contains(exported.AsArray(), t => (string)t["Name"] == "Saved template");

        // Delete takes the whole saved template, not just its GUID.
        await client.ApiPost("template/DeleteSampleTemplate", saved);
        Assert.False(Listed(await client.ApiGet("template/GetSampleTemplates"), "Saved template"));
        Assert.DoesNotContain("Saved template", File.ReadAllText(Path.Combine(factory.UserDataFolder, "SampleTemplates", "sampletemplates.json")));
    }

    [Fact]
    public async Task TemplateFileImportsAndSystemTemplatesAreServed()
    {
        var client = factory.ClientFor("template-user");
        var template = await client.ApiPost("template/NewSampleTemplate", new { });
        template["name"] = "Imported template";
        // A temp folder outside the user data folder, so the import has to read the file from
        // there.
        string file = Path.Combine(Directory.CreateTempSubdirectory("template-tests-").FullName, "templates.json");
        // The file holds an array, even for a single template.
        File.WriteAllText(file, new JsonArray(template).ToJsonString());

        await client.ApiPost("template/ImportSampleTemplateFile", new { filePath = file });
        Assert.True(Listed(await client.ApiGet("template/GetSampleTemplates"), "Imported template"));
        // Removed again, so the user's templates end as they began.
        await client.ApiPost("template/DeleteSampleTemplate", template);

        // The system folder's IFC mappings and sample manifest template.
        Assert.Contains((await client.ApiGet("template/GetSampleIFCMappings")).AsArray(), m => (string)m["guid"] == StudyApi.SampleMapping);
        Assert.Contains((await client.ApiGet("template/GetAssayIFCMappings")).AsArray(), m => (string)m["guid"] == StudyApi.AssayMapping);
        // An empty body; the answer is the system folder's manifest workbook, which must match
        // byte for byte.
        var manifest = await client.ApiSend("template/SaveSampleTemplateFile", new { });
        Assert.Equal(File.ReadAllBytes(Path.Combine(Pelmemex.Blackberry.Controllers.DefaultController.SystemDataFolder, "Templates", "sample_manifest.xlsx")),
            await manifest.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task EachUserSettingSavedIsReadBack()
    {
        var client = factory.ClientFor("settings-user");
        string logo = Path.Combine(Directory.CreateTempSubdirectory("settings-tests-").FullName, "lab_logo.png");
        // Four bytes only; the length check at the end relies on this size.
        File.WriteAllBytes(logo, new byte[] { 0x89, 0x50, 0x4E, 0x47 });
        var settings = new (string save, string get, JsonNode body)[]
        {
            ("SaveUserMRU", "GetUserMRU", JsonNode.Parse("""[{"studyName":"Study 1","filePath":"/data/study1.npx","isPart11":false,"panelCount":2}]""")),
            ("SaveUserExportSettings", "GetUserExportSettings", JsonNode.Parse("""{"exportDataRadio":"Selected","exportFormatRadio":2,"exportSamples":false,"exportSeperator":","}""")),
            ("SaveUserOptions", "GetUserOptions", JsonNode.Parse("""{"userLevel":2,"advancedFeaturesEnabled":true,"acceptedLegalAgreements":["eula"]}""")),
            ("SaveInterfaceOptions", "GetInterfaceOptions", JsonNode.Parse("""{"whiteCharts":false,"interfaceTheme":"dark"}""")),
            ("SaveStudyOptions", "GetStudyOptions", JsonNode.Parse("""{"defaultSortSamplesByRow":true,"suppressQC":true,"analysisLabName":"Lab One"}""")),
        };

        // Each save is read straight back. Only the keys that were sent are compared, so the
        // answer may carry more.
        foreach (var (save, get, body) in settings)
        {
            await client.ApiPost($"user/{save}", body);
            var read = await client.ApiGet($"user/{get}");
            // The MRU is a list, so its first entry is compared.
            var (sent, back) = body is JsonArray ? (body[0].AsObject(), read[0].AsObject()) : (body.AsObject(), read.AsObject());
            foreach (var (key, value) in sent)
                Assert.True(JsonNode.DeepEquals(value, back[key]), $"{get}: {key} is {back[key]}, saved {value}");
        }

        await client.ApiPost("user/SetUserCertificateName", new { labName = "Lab One" });
        // The logo is copied into the user Settings folder under its own file name.
        await client.ApiPost("user/SetUserCertificateLogo", new { logoFilePath = logo });
        var certificate = await client.ApiGet("user/GetUserCertificateConfig");
        Assert.Equal("Lab One", (string)certificate["labName"]);
        Assert.Equal(Path.Combine(factory.UserDataFolder, "Settings", "lab_logo.png"), (string)certificate["logoFilePath"]);
        Assert.True(File.Exists((string)certificate["logoFilePath"]));
        // The stored logo given again stays as it is.
        await client.ApiPost("user/SetUserCertificateLogo", new { logoFilePath = (string)certificate["logoFilePath"] });
        Assert.Equal(4, new FileInfo((string)certificate["logoFilePath"]).Length);
    }
}
