using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using MeltaVel.Agent.Core;
using MeltaVel.Core;
using MeltaVel.Core.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace MeltaVel.Tests.Agent;

// specs.txt is one file per machine: no other agent may connect to a central server meanwhile.
[CollectionDefinition(nameof(CentralServerLinkTests), DisableParallelization = true)]
public class CentralServerCollection;

[Collection(nameof(CentralServerLinkTests))]
public class CentralServerLinkTests
{
    /// <summary>The test plays the central server: the settings it sends and the calls it receives.</summary>
    public class Central
    {
        public string GamesDir = "";
        public readonly ConcurrentQueue<string> Calls = new();
    }

    public class CentralHub(Central central) : Hub
    {
        public override async Task OnConnectedAsync()
        {
            await Clients.Caller.SendAsync("SetLocalGamesDir", central.GamesDir);
            await Clients.Caller.SendAsync("SetUsernameConfigs", new List<UsernameFileConfig>
                { new() { Id = 1, FolderSlug = "demo", ConfigType = "SimpleFile", Path = "%GAME_DIR%/name.txt" } });
        }

        public void MachineSpecsChanged(JsonElement specs) => central.Calls.Enqueue("MachineSpecsChanged");

        public bool HasMachineSpecsChanged(string hash)
        {
            central.Calls.Enqueue("HasMachineSpecsChanged " + hash);
            return false;
        }
    }

    [Fact]
    public async Task AgentStartedBeforeServer_TakesItsSettings_SendsSpecsOnce_ThenAsksOnEachReconnection()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();

        var specsFile = Path.Combine(Directory.CreateDirectory(Const.BelneBexLocalAppDataDir).FullName, "specs.txt");
        File.Delete(specsFile);
        var central = new Central { GamesDir = "/missing-" + Guid.NewGuid() };
        var api = AgentApi.Create(url + "/agentHub");
        await api.StartAsync();

        async Task<WebApplication> StartServer()
        {
            var builder = WebApplication.CreateBuilder();
            builder.WebHost.UseUrls(url);
            builder.Services.AddSignalR();
            builder.Services.AddSingleton(central);
            var server = builder.Build();
            server.MapHub<CentralHub>("/agentHub");
            await server.StartAsync();
            return server;
        }
        var server = await StartServer();
        try
        {
            // First connection: no specs.txt yet, so it is written and the specs are sent.
            await AgentApi.WaitUntil(() => central.Calls.Contains("MachineSpecsChanged"));
            Assert.True(File.Exists(specsFile));
            // The configs come after the folder: once they are in, the missing folder has been refused.
            await AgentApi.WaitUntil(() => api.Get<AgentStorage>().UsernameFileConfigs.Count == 1);
            Assert.Equal("demo", api.Get<AgentStorage>().UsernameFileConfigs[0].FolderSlug);
            Assert.Equal(api.Get<IConfiguration>()["Storage:LocalGamesDir"], api.Get<Storage>().LocalGamesDir);

            // Next connection: the hash is unchanged, so the server is asked; an existing folder is taken.
            central.GamesDir = Directory.CreateTempSubdirectory().FullName;
            await api.RestartAsync();
            await AgentApi.WaitUntil(() => central.Calls.Contains("HasMachineSpecsChanged " + File.ReadAllText(specsFile)));
            await AgentApi.WaitUntil(() => api.Get<Storage>().LocalGamesDir == central.GamesDir);
            Assert.Single(central.Calls, "MachineSpecsChanged");

            // The server restarts while the agent runs: the link comes back on its own and the server is asked again.
            await server.DisposeAsync();
            server = await StartServer();
            await AgentApi.WaitUntil(() => central.Calls.Count(c => c.StartsWith("HasMachineSpecsChanged")) == 2, 30);
        }
        finally
        {
            await api.StopAsync();
            await server.DisposeAsync();
        }
    }
}
