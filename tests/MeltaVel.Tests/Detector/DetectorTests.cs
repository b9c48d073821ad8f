using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using MeltaVel.Server.Detector.Core;
using MeltaVel.Server.Detector.Core.Clients;
using MeltaVel.Server.Detector.Core.Models;
using MeltaVel.Server.Detector.Core.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace MeltaVel.Tests.Detector;

public class DetectorScanTests
{
    [Fact]
    public async Task Scan_FindsServerListeningHere_WritesDetectionAndPostsItWithKey()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = (uint)((IPEndPoint)listener.LocalEndpoint).Port;
        using var rows = new Rows();
        var slug = await rows.Add(port);
        using var receiver = new Receiver();
        using var detector = DetectorEnv.Start(receiver.Url, $"ws://127.0.0.1:{DetectorEnv.FreePort()}/none").Run(_ => { });

        var post = await receiver.WaitFor("/api/server/UpdateAvailableServers",
            body => body.EnumerateArray().Any(s => s.GetProperty("GameSlug").GetString() == slug));

        Assert.Equal(DetectorEnv.Key, post.Key);
        var server = post.Body.EnumerateArray().Single(s => s.GetProperty("GameSlug").GetString() == slug);
        Assert.Equal((port, "tcp", Environment.ProcessId),
            (server.GetProperty("Port").GetUInt32(), server.GetProperty("Type").GetString(), server.GetProperty("Pid").GetInt32()));
        Assert.NotNull(await rows.LastDetection(slug));
        listener.Stop();
    }

    [Fact]
    public async Task Scan_SkipsRowsNotListeningOrNotMonitored()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = (uint)((IPEndPoint)listener.LocalEndpoint).Port;
        using var rows = new Rows();
        var listening = await rows.Add(port);
        var unmonitored = await rows.Add(port, monitor: false);
        var silent = await rows.Add((uint)DetectorEnv.FreePort());

        var detector = new GameServerDetector(NullLogger<GameServerDetector>.Instance, new DataService(DetectorEnv.Config));
        var found = (await detector.ScanAsync()).Select(s => s.GameSlug).ToList();

        Assert.Contains(listening, found);
        Assert.DoesNotContain(unmonitored, found);
        Assert.DoesNotContain(silent, found);
        Assert.Null(await rows.LastDetection(unmonitored));
        Assert.Null(await rows.LastDetection(silent));
        listener.Stop();
    }

    [Fact]
    public async Task Detector_StoppedDuringItsWait_EndsCleanly()
    {
        using var receiver = new Receiver();
        var output = new ConcurrentQueue<string>();
        using var detector = DetectorEnv.Start(receiver.Url, $"ws://127.0.0.1:{DetectorEnv.FreePort()}/none").Run(output.Enqueue);
        await receiver.WaitFor("/api/server/UpdateAvailableServers", _ => true);
        await Task.Delay(1000);

        Process.Start("kill", ["-TERM", detector.Process.Id.ToString()]).WaitForExit();
        // Unlike WaitForExit(timeout), this also waits for the last lines of output.
        await detector.Process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));

        Assert.Equal(0, detector.Process.ExitCode);
        Assert.Contains(output, line => line.Contains("Service de détection arrêté."));
    }

    [Fact]
    public async Task Posts_BeforeInitialize_SendNothing()
    {
        var logger = new LevelLogger<GameServerDetector>();
        var detector = new GameServerDetector(logger, new DataService(DetectorEnv.Config));

        await detector.PostDetectedServersAsync(new() { new("rust", 28015, "tcp", "RustDedicated", 1, null, null, null) });
        await detector.PostServerInfoAsync(new RConServer { GameSlug = "rust" });

        // A send attempt without a client would log an error instead.
        Assert.Equal(new[] { LogLevel.Warning, LogLevel.Warning }, logger.Levels);
    }
}

public class DetectorRconTests(RconStandIn rcon) : IClassFixture<RconStandIn>
{
    [Fact]
    public async Task RustPass_PostsPlayersWithConnectedTimes()
    {
        using var rows = new Rows();
        var slug = await rows.Add((uint)rcon.Port, prefix: "rust");
        using var receiver = new Receiver();
        using var detector = DetectorEnv.Start(receiver.Url, $"ws://127.0.0.1:{rcon.Port}/{rcon.Password}").Run(_ => { });

        var post = await receiver.WaitFor("/api/server/UpdateConnectedPlayers", body => body.GetProperty("GameSlug").GetString() == slug);

        Assert.Equal(DetectorEnv.Key, post.Key);
        Assert.Equal(rcon.Data.GetProperty("MaxPlayers").GetInt32(), post.Body.GetProperty("MaxPlayers").GetInt32());
        var expected = rcon.Data.GetProperty("Players").EnumerateArray().Select(p => (p.GetProperty("DisplayName").GetString(),
            p.GetProperty("SteamID").GetString(), TimeSpan.FromSeconds(p.GetProperty("ConnectedSeconds").GetInt32()).ToString()));
        var posted = post.Body.GetProperty("Players").EnumerateArray().Select(p => (p.GetProperty("Name").GetString(),
            p.GetProperty("SteamId").GetString(), p.GetProperty("ConnectedTime").GetString()));
        Assert.Equal(expected, posted);
    }

    [Fact]
    public async Task RconClient_ConnectsAndGetsStatusText()
    {
        await using var client = new WebSocketRconClient("127.0.0.1", rcon.Port, rcon.Password, NullLogger.Instance);

        Assert.True(await client.ConnectAsync());
        var text = await client.SendAsync("status");

        Assert.StartsWith($"hostname: {rcon.Data.GetProperty("Hostname").GetString()}\n", text);
    }

    [Fact]
    public async Task RconClient_AnswerIsTheReplyWithItsIdentifier_NotOtherMessages()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        await using var server = builder.Build();
        server.UseWebSockets();
        // Chat output and another command's reply come before this command's own reply.
        server.Map("/secret", async (HttpContext ctx) =>
        {
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            var buffer = new byte[4096];
            var received = await ws.ReceiveAsync(buffer, default);
            var id = JsonDocument.Parse(buffer.AsMemory(0, received.Count)).RootElement.GetProperty("Identifier").GetInt32();
            foreach (var (identifier, message) in new[] { (0, "[CHAT] Bob : salut"), (id + 1, "autre réponse"), (id, "hostname: Test") })
                await ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(new { Identifier = identifier, Message = message }), WebSocketMessageType.Text, true, default);
            await ws.ReceiveAsync(buffer, default);
        });
        await server.StartAsync();
        await using var client = new WebSocketRconClient("127.0.0.1", new Uri(server.Urls.First()).Port, "secret", NullLogger.Instance);

        Assert.True(await client.ConnectAsync());
        Assert.Equal("hostname: Test", await client.SendAsync("status"));
    }

    [Fact]
    public async Task RconClient_SendBeforeConnect_Throws()
    {
        await using var client = new WebSocketRconClient("127.0.0.1", rcon.Port, rcon.Password, NullLogger.Instance);

        await Assert.ThrowsAsync<InvalidOperationException>(() => client.SendAsync("status"));
    }
}

public class DetectorParsingTests
{
    [Theory]
    [InlineData("hostname: Test Rust\nversion : 2590 secure\nmap     : Procedural Map\nplayers : 3 (50 max) (2 queued) (1 joining)\n", 3, 50, 2, 1)]
    [InlineData("hostname: Test Rust\nversion : 2590 secure\nmap     : Procedural Map\n", 0, 0, 0, 0)]
    public void StatusText_GivesHostnameVersionMapAndCounts(string raw, int players, int max, int queued, int joining)
    {
        var s = RustStatusResponse.FromText(raw);

        Assert.Equal(("Test Rust", "2590 secure", "Procedural Map", players, max, queued, joining),
            (s.Hostname, s.Version, s.Map, s.Players, s.MaxPlayers, s.Queued, s.Joining));
    }

    [Theory]
    [InlineData("""[{"SteamID":"76561198000000009","OwnerSteamID":"0","DisplayName":"Ann","Ping":12,"ConnectedSeconds":3725}]""", "Ann 76561198000000009 01:02:05")]
    [InlineData("null", "")]
    [InlineData("""[{"SteamID":"7656""", "")]
    public void PlayerList_GivesNamesSteamIdsAndConnectedTimes(string json, string expected)
    {
        var players = RustPlayerListResponse.FromJson(json).Players;

        Assert.Equal(expected, string.Join(";", players.Select(p => $"{p.DisplayName} {p.SteamID} {p.ConnectedTime}")));
    }
}
