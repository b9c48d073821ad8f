using Xunit;
using System.Collections.Concurrent;
using System.Diagnostics;
using MeltaVel.Agent.Core.Host;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace MeltaVel.Tests.Downloads;

/// <summary>
/// The agent's API started through ApiHostService, with a loopback peer that serves the .7z files
/// (Range honoured, slowed down by ?slow) and plays the central server's hub; a web client listens
/// on AgentHub.
/// </summary>
public sealed class DownloadsFixture : IAsyncLifetime
{
    public readonly ConcurrentDictionary<string, byte[]> Files = new();
    public readonly ConcurrentQueue<string> Requests = new();
    public readonly ConcurrentQueue<(string Method, string Slug, int Value)> ServerCalls = new();
    public readonly ConcurrentQueue<(string Slug, double Value)> WebProgress = new();
    public string Peer = "", GamesDir = Directory.CreateTempSubdirectory("mv-games-").FullName;
    public ApiHostService Api = null!;
    private WebApplication _peer = null!;
    private HubConnection _web = null!;

    public IServiceProvider Services => Api.Services!;
    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public class CentralHub(DownloadsFixture f) : Hub
    {
        public void GameInstallStarted(string slug, string title) => f.ServerCalls.Enqueue((nameof(GameInstallStarted), slug, 0));
        public void UserGameProgressChanged(string slug, int p) => f.ServerCalls.Enqueue((nameof(UserGameProgressChanged), slug, p));
        public void GameInstallFinished(string slug, string title) => f.ServerCalls.Enqueue((nameof(GameInstallFinished), slug, 0));
    }

    public async Task InitializeAsync()
    {
        var b = WebApplication.CreateSlimBuilder();
        // Port 0 lets the OS pick a free port, so the real address is known only after StartAsync.
        b.WebHost.UseUrls("http://127.0.0.1:0");
        b.Services.AddSignalR();
        // CentralHub takes the fixture in its constructor, so the fixture is registered as a
        // singleton for the hub to resolve.
        b.Services.AddSingleton(this);
        _peer = b.Build();
        _peer.MapHub<CentralHub>("/hub");
        _peer.MapGet("/files/{name}", Serve);
        await _peer.StartAsync();
        Peer = _peer.Urls.First();

        Api = new ApiHostService(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["LocalUrl"] = "http://127.0.0.1:0", ["ServerWSS"] = Peer + "/hub", ["Storage:LocalGamesDir"] = GamesDir,
            ["Ftp:Host"] = "127.0.0.1", ["Ftp:Port"] = "22", ["Ftp:User"] = "meltavel", ["Ftp:Password"] = "meltavel",
            ["Ftp:GamesDir"] = "/srv/meltavel/games",
        }).Build());
        await Api.StartAsync();

        // The API's LocalUrl also uses port 0, so the bound address is read from the running
        // server rather than from configuration.
        var local = Get<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        _web = new HubConnectionBuilder().WithUrl(local + "/agentHub").Build();
        _web.On<string, double>("TotalProgressChanged", (slug, v) => WebProgress.Enqueue((slug, v)));
        await _web.StartAsync();
        // The HTTP provider tells the central server at once: its link must be up first.
        await Until(() => Get<HubConnection>().State == HubConnectionState.Connected);
    }

    private async Task Serve(HttpContext c, string name)
    {
        var range = c.Request.Headers.Range.ToString();
        Requests.Enqueue($"{name} {range}");
        if (!Files.TryGetValue(name, out var data))
        {
            c.Response.StatusCode = 404;
            return;
        }
        // Only the open-ended form "bytes=N-" is understood. For a 1000-byte file and
        // "bytes=400-", from is 400, Content-Range is "bytes 400-999/1000" and the body is 600
        // bytes.
        var from = range.StartsWith("bytes=") ? int.Parse(range[6..].TrimEnd('-')) : 0;
        // A range starting at 0 gets a plain 200 with the whole body.
        if (from > 0)
        {
            c.Response.StatusCode = 206;
            c.Response.Headers.ContentRange = $"bytes {from}-{data.Length - 1}/{data.Length}";
        }
        c.Response.ContentLength = data.Length - from;
        // Flushing after each 8192-byte chunk lets the client see progress arrive bit by bit. With
        // ?slow, a 600,000-byte body takes about 74 chunks of 15 ms each, over a second, which
        // leaves time to cancel mid-transfer.
        for (var i = from; i < data.Length; i += 8192)
        {
            await c.Response.Body.WriteAsync(data.AsMemory(i, Math.Min(8192, data.Length - i)), c.RequestAborted);
            await c.Response.Body.FlushAsync(c.RequestAborted);
            if (c.Request.Query.ContainsKey("slow")) await Task.Delay(15, c.RequestAborted);
        }
    }

    /// <summary>Builds {slug}.7z of a game folder with `7z a`, and serves it.</summary>
    public async Task<string> ServeArchiveAsync(string slug, int dataSize)
    {
        var work = Directory.CreateTempSubdirectory("mv-7z-").FullName;
        Directory.CreateDirectory(Path.Combine(work, slug, "bin"));
        await File.WriteAllTextAsync(Path.Combine(work, slug, "game.ini"), "[Game]\nTitle=Test");
        // Random bytes barely compress, so the archive stays close to dataSize and the transfer is
        // not over in a moment.
        await File.WriteAllBytesAsync(Path.Combine(work, slug, "bin", "data.bin"), System.Security.Cryptography.RandomNumberGenerator.GetBytes(dataSize));
        // 7z must be on PATH. The archive's root entry is the slug folder, so extraction yields
        // {GamesDir}/{slug}/..., the layout the tests check.
        using var p = Process.Start(new ProcessStartInfo("7z", ["a", "-bd", $"{slug}.7z", slug]) { WorkingDirectory = work, RedirectStandardOutput = true })!;
        // Stdout is drained before waiting, so a full output pipe cannot stall 7z.
        await p.StandardOutput.ReadToEndAsync();
        await p.WaitForExitAsync();
        Files[slug + ".7z"] = await File.ReadAllBytesAsync(Path.Combine(work, slug + ".7z"));
        Directory.Delete(work, true);
        return $"{Peer}/files/{slug}.7z";
    }

    /// <summary>
    /// Polls every 20 ms and throws TimeoutException once the limit passes.
    /// </summary>
    public static async Task Until(Func<bool> done, int seconds = 30)
    {
        var watch = Stopwatch.StartNew();
        while (!done())
        {
            if (watch.Elapsed.TotalSeconds > seconds) throw new TimeoutException();
            await Task.Delay(20);
        }
    }

    public async Task DisposeAsync()
    {
        // The web client closes first, then the API, whose hub link to the peer still has the peer
        // running while it stops.
        await _web.DisposeAsync();
        await Api.StopAsync();
        await _peer.DisposeAsync();
        Directory.Delete(GamesDir, true);
    }
}
