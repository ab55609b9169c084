using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

// The program keeps some settings in static fields (folders, keys): one host at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Server.Tests;

/// <summary>
/// The real program in process, started as Program.cs joins it, with an empty user data folder of its own.
/// </summary>
public class ProgramFactory : WebApplicationFactory<Program>
{
    public string UserDataFolder { get; } = Directory.CreateTempSubdirectory("program-tests-").FullName;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("Folders:UserData", UserDataFolder);
    }

    /// <summary>
    /// A client whose requests carry the userToken header that keys the study data.
    /// </summary>
    public HttpClient ClientFor(string userToken)
    {
        var client = CreateClient();
        client.DefaultRequestHeaders.Add("userToken", userToken);
        return client;
    }
}
