/*
 * Tests LocalGamesManager over folders on disk and GamesWarmupHostedService's use of the games
 * cache. The first test builds a library folder and an install folder side by side and compares
 * the listing with them. The second test runs the warmup twice: once against a dead SFTP port,
 * where the cache must fill Storage, and once against the real server, where a fresh listing must
 * replace both Storage and the cache.
 */
using System.Net;
using System.Net.Sockets;
using MeltaVel.Core;
using MeltaVel.Core.GameManagers;
using MeltaVel.Core.HostedServices;
using MeltaVel.Core.Models;
using Xunit;

namespace MeltaVel.Tests.CoreSuite;

public class LocalGamesAndWarmupTests
{
    [Fact]
    public async Task LocalGamesManager_ListsFolderGamesWithInstallState()
    {
        using var env = new GamesEnv();
        var lib = Path.Combine(env.Local, "lib");
        // a and b have a game.ini in the library; c has none, so it is left out of the listing and
        // GetGame on it throws.
        foreach (var (slug, title) in new[] { ("a", "A"), ("b", "B") })
        {
            Directory.CreateDirectory(Path.Combine(lib, slug));
            File.WriteAllText(Path.Combine(lib, slug, "game.ini"), $"[Game]\nTitle={title}\n");
        }
        Directory.CreateDirectory(Path.Combine(lib, "c"));
        // a counts as installed because it has a game.ini in LocalGames. b has only an empty
        // folder and is listed as not installed.
        Directory.CreateDirectory(Path.Combine(env.LocalGames, "a"));
        File.WriteAllText(Path.Combine(env.LocalGames, "a", "game.ini"), "");
        Directory.CreateDirectory(Path.Combine(env.LocalGames, "b"));
        var manager = env.Get<LocalGamesManager>();

        var games = await manager.GetAllGames(lib);

        Assert.Equal([("a", "A", true), ("b", "B", false)],
            games.OrderBy(g => g.FolderSlug).Select(g => (g.FolderSlug, g.Title, g.IsInstalled)));
        Assert.True((await manager.GetGame(Path.Combine(lib, "b"))).IsInstalled);
        await Assert.ThrowsAsync<FileNotFoundException>(() => manager.GetGame(Path.Combine(lib, "c")));
        await Assert.ThrowsAsync<DirectoryNotFoundException>(() => manager.GetAllGames());
    }

    [Fact]
    public async Task Warmup_LoadsCacheThenRefreshesFromSftp()
    {
        var cached = new InstallableGame { FolderSlug = "cached", Title = "En cache" };
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Nothing listens on a port that was taken and released at once, so the services' SFTP
        // calls fail while the env's own client still uses port 22.
        var deadPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using (var offline = new GamesEnv(deadPort))
        {
            await offline.Get<GamesCacheService>().SaveAsync([cached], default);
            await offline.Host.StartAsync();
            // With SFTP unreachable, the cached entry is what ends up in Storage.
            await GamesEnv.Until(() => offline.Get<Storage>().Games.TryGetValue("cached", out var g) && g.Title == "En cache");
            await offline.Host.StopAsync();
        }

        using var env = new GamesEnv();
        env.Put(env.RemoteGames + "/rust/game.ini", "Title=Rust\n");
        var cache = env.Get<GamesCacheService>();
        await cache.SaveAsync([cached], default);
        var storage = env.Get<Storage>();

        await env.Host.StartAsync();

        // Once SFTP answers, the fresh listing replaces the cached entry rather than adding to it,
        // and the cache file is rewritten to match.
        await GamesEnv.Until(() => storage.Games.Keys.SequenceEqual(["rust"]));
        await GamesEnv.Until(() => cache.TryLoadAsync(default).Result.Select(g => g.FolderSlug).SequenceEqual(["rust"]));
        await env.Host.StopAsync();
    }
}
