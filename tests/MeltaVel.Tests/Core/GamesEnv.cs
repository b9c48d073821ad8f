/*
 * Each test creates one GamesEnv with using, so Dispose removes both remote folders, the SFTP
 * connection, the host and the local folder. The constructor connects its own SFTP client and
 * creates the remote folders before the host is built. The configuration points Core's services at
 * those folders, which are named after the unique Id. The host is built but not started, so hosted
 * services run only when a test calls Host.StartAsync.
 */
using System.Text;
using MeltaVel.Core;
using MeltaVel.Core.GameManagers;
using MeltaVel.Core.Helpers;
using MeltaVel.Core.HostedServices;
using MeltaVel.Core.Models;
using MeltaVel.Core.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Renci.SshNet;
using Xunit;

namespace MeltaVel.Tests.CoreSuite;

/// <summary>
/// Per test: its own folders on the SFTP server here (games and archives) and on disk, and Core's services
/// registered as the agent registers them.
/// </summary>
public sealed class GamesEnv : IDisposable
{
    public readonly string Id = "t-" + Guid.NewGuid().ToString("N");
    public readonly string Local;
    public readonly IHost Host;
    /// <summary>
    /// This client always uses port 22, whatever port the constructor receives, so Put and Dispose
    /// keep working when the services are pointed at a dead port.
    /// </summary>
    public readonly SftpClient Sftp = new("127.0.0.1", 22, "meltavel", "meltavel");
    public string RemoteGames => "/srv/meltavel/games/" + Id;
    public string RemoteCompressed => "/srv/meltavel/compressed/" + Id;
    public string LocalGames => Path.Combine(Local, "games");

    public GamesEnv(int port = 22)
    {
        Local = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mv-" + Id)).FullName;
        Sftp.Connect();
        Mkdirs(RemoteGames);
        Mkdirs(RemoteCompressed);
        // The empty application builder adds no default configuration sources, so the in-memory
        // values below are the only settings the services see.
        var b = Microsoft.Extensions.Hosting.Host.CreateEmptyApplicationBuilder(new());
        b.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Ftp:Host"] = "127.0.0.1", ["Ftp:Port"] = port.ToString(), ["Ftp:User"] = "meltavel",
            ["Ftp:Password"] = "meltavel", ["Ftp:GamesDir"] = RemoteGames,
            ["Storage:LocalGamesDir"] = LocalGames, ["Storage:LocalResourcesDir"] = Path.Combine(Local, "res"),
            ["Storage:CompressedGamesDir"] = RemoteCompressed, ["Storage:GamesCacheFile"] = Path.Combine(Local, "cache.json")
        });
        b.Services.AddLogging().AddSignalR();
        b.Services.Configure<FtpConfiguration>(b.Configuration.GetSection("Ftp"));
        b.Services.AddSingleton<Storage>().AddSingleton<AgentStorage>().AddSingleton<ProcessHelper>()
            .AddSingleton<UsernameConfigsService>().AddSingleton<IniManager>().AddSingleton<GamesCacheService>()
            .AddSingleton<GamesManagerFtp>().AddSingleton<LocalGamesManager>()
            .AddHostedService<GamesWarmupHostedService>();
        Host = b.Build();
    }

    public T Get<T>() where T : notnull => Host.Services.GetRequiredService<T>();

    public void Put(string path, string text) => Put(path, Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// The parent folder is everything before the last slash, so "/srv/x/rust/game.ini" creates
    /// "/srv/x/rust". A path without any slash throws.
    /// </summary>
    public void Put(string path, byte[] bytes)
    {
        Mkdirs(path[..path.LastIndexOf('/')]);
        Sftp.WriteAllBytes(path, bytes);
    }

    /// <summary>
    /// Polls up to 200 times at 50 ms intervals, about ten seconds, then asserts once more so that
    /// a timeout fails the test.
    /// </summary>
    public static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    /// <summary>
    /// Creates each level in turn, "/srv", then "/srv/meltavel" and so on, one directory at a time,
    /// and skips levels that already exist.
    /// </summary>
    private void Mkdirs(string dir)
    {
        var current = "";
        foreach (var segment in dir.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            current += "/" + segment;
            if (!Sftp.Exists(current)) Sftp.CreateDirectory(current);
        }
    }

    private void Delete(string dir)
    {
        // The listing includes the "." and ".." entries; without the filter, the recursion would
        // descend into the same folder again.
        foreach (var e in Sftp.ListDirectory(dir).Where(e => e.Name is not ("." or "..")))
        {
            if (e.IsDirectory) Delete(e.FullName);
            else Sftp.DeleteFile(e.FullName);
        }

        Sftp.DeleteDirectory(dir);
    }

    /// <summary>
    /// The remote folders are removed first, while the SFTP client is still connected.
    /// </summary>
    public void Dispose()
    {
        Delete(RemoteGames);
        Delete(RemoteCompressed);
        Sftp.Dispose();
        Host.Dispose();
        Directory.Delete(Local, true);
    }
}
