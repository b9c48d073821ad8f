using System.Runtime.CompilerServices;
using MeltaVel.Agent.Core.Host;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace MeltaVel.Tests.Agent;

/// <summary>
/// The agent's API as the window starts it: the agent's appsettings.json, with a free port, its own folders
/// and the given central server.
/// </summary>
internal static class AgentApi
{
    // Const's folders (auth.dll, specs.txt) sit under the local application data: one per test run.
    [ModuleInitializer]
    internal static void IsolateLocalAppData() => Environment.SetEnvironmentVariable("XDG_DATA_HOME",
        Directory.CreateTempSubdirectory("meltavel-appdata-").FullName);

    public static ApiHostService Create(string serverUrl = "http://127.0.0.1:1/agentHub")
    {
        var dir = Directory.CreateTempSubdirectory("meltavel-agent-").FullName;
        return new ApiHostService(new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"))
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["LocalUrl"] = "http://127.0.0.1:0",
                ["ServerWSS"] = serverUrl,
                ["Storage:LocalGamesDir"] = Directory.CreateDirectory(Path.Combine(dir, "games")).FullName,
                ["Storage:LocalResourcesDir"] = Path.Combine(dir, "resources"),
                ["Storage:GamesCacheFile"] = Path.Combine(dir, "games-cache.json")
            }).Build());
    }

    public static string Url(this ApiHostService api) => api.Services!.GetRequiredService<IServer>()
        .Features.Get<IServerAddressesFeature>()!.Addresses.First();

    public static T Get<T>(this ApiHostService api) where T : notnull => api.Services!.GetRequiredService<T>();

    public static async Task WaitUntil(Func<bool> condition, int seconds = 15)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !condition() && DateTime.UtcNow < end;)
            await Task.Delay(50);
        Assert.True(condition());
    }
}
