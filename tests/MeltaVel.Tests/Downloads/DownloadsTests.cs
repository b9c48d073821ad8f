using Xunit;
using MeltaVel.Agent.Core.Downloads;
using MeltaVel.Agent.Core.Files;
using MeltaVel.Core.Models;
using Renci.SshNet;
using static MeltaVel.Tests.Downloads.DownloadsFixture;

namespace MeltaVel.Tests.Downloads;

/// <summary>
/// One fixture serves every test, so each test takes a fresh slug and filters the shared queues by
/// it.
/// </summary>
public class DownloadsTests(DownloadsFixture f) : IClassFixture<DownloadsFixture>
{
    private readonly IDownloadManager _manager = f.Get<IDownloadManager>();

    private static string NewSlug() => "game-" + Guid.NewGuid().ToString("N")[..12];

    /// <summary>The player's name goes to {game}/cfg/player.txt, as a SimpleFile username config says.</summary>
    private string ExpectPlayerFile(string slug)
    {
        // AgentStorage is shared, so username configs build up across tests; each one is tied to
        // its own slug.
        var agent = f.Get<AgentStorage>();
        agent.Username = "Alice";
        agent.UsernameFileConfigs.Add(new UsernameFileConfig
            { FolderSlug = slug, ConfigType = "SimpleFile", Path = "%GAME_DIR%/cfg/player.txt" });
        return Path.Combine(f.GamesDir, slug, "cfg", "player.txt");
    }

    private DownloadRequest Http(string slug, string url) => new()
    {
        GameSlug = slug, GameTitle = "Test " + slug, Url = url, DownloadType = DownloadType.Http,
        DestinationPath = Path.Combine(f.GamesDir, slug + ".7z"),
    };

    private async Task<DownloadStatus> RunAsync(DownloadRequest request)
    {
        _manager.Enqueue(request);
        await _manager.WaitUntilFinishedAsync(request.GameSlug, TimeSpan.FromSeconds(60));
        return _manager.GetStatus(request.GameSlug);
    }

    private int[] Milestones(string slug) => f.ServerCalls
        .Where(c => c.Slug == slug && c.Method == "UserGameProgressChanged").Select(c => c.Value).ToArray();

    [Fact]
    public async Task HttpInstall_ExtractsWritesPlayerNameDeletesArchiveAndReportsProgress()
    {
        var slug = NewSlug();
        var playerFile = ExpectPlayerFile(slug);
        var status = await RunAsync(Http(slug, await f.ServeArchiveAsync(slug, 300_000)));

        Assert.True(status.IsCompleted, status.Error);
        Assert.Equal(300_000, new FileInfo(Path.Combine(f.GamesDir, slug, "bin", "data.bin")).Length);
        Assert.True(File.Exists(Path.Combine(f.GamesDir, slug, "game.ini")));
        Assert.Equal("Alice", await File.ReadAllTextAsync(playerFile));
        Assert.False(File.Exists(Path.Combine(f.GamesDir, slug + ".7z")));
        Assert.Equal(status.TotalBytes, status.BytesDownloaded);

        // Hub calls and web progress can arrive after the status completes, so they are polled
        // for.
        await Until(() => f.ServerCalls.Contains(("GameInstallFinished", slug, 0)) && f.WebProgress.Contains((slug, 100)));
        var web = f.WebProgress.Where(p => p.Slug == slug).Select(p => p.Value).ToList();
        // Web progress never goes backwards and ends at exactly 100.
        Assert.Equal(web.Order(), web);
        Assert.Equal(100, web[^1]);
        Assert.Contains(("GameInstallStarted", slug, 0), f.ServerCalls);
        var milestones = Milestones(slug);
        Assert.Equal(milestones.Distinct(), milestones);
        // Milestones sent to the central server are multiples of 5 and are never repeated.
        Assert.All(milestones, m => Assert.Equal(0, m % 5));
        Assert.Contains(50, milestones);
        Assert.Contains(100, milestones);
    }

    [Fact]
    public async Task CanceledHttpDownload_KeepsItsPackage_AndTheNextEnqueueResumesIt()
    {
        var slug = NewSlug();
        // ?slow keeps the transfer running long enough for the cancel to land while bytes are
        // still arriving.
        var request = Http(slug, await f.ServeArchiveAsync(slug, 600_000) + "?slow");
        var persistence = f.Get<IDownloadPersistence>();

        _manager.Enqueue(request);
        await Until(() => _manager.GetStatus(slug).BytesDownloaded > 0);
        await _manager.CancelAsync(slug);

        Assert.True(_manager.GetStatus(slug).IsCanceled);
        var package = persistence.LoadPackage(slug);
        Assert.NotNull(package);
        // The saved package holds a partial count, at least 1 byte and short of the full archive.
        Assert.InRange(package.ReceivedBytesSize, 1, f.Files[slug + ".7z"].Length - 1);

        var status = await RunAsync(request);

        Assert.True(status.IsCompleted, status.Error);
        // The resume asks for the rest of the file from the saved offset, in the "name range" form
        // that Serve logs.
        Assert.Contains($"{slug}.7z bytes={package.ReceivedBytesSize}-", f.Requests);
        Assert.Equal(600_000, new FileInfo(Path.Combine(f.GamesDir, slug, "bin", "data.bin")).Length);
        // The package record is gone once the install completes.
        Assert.Null(persistence.LoadPackage(slug));
    }

    [Fact]
    public async Task HttpDownloadOfABrokenArchive_EndsInError()
    {
        var slug = NewSlug();
        f.Files[slug + ".7z"] = "not a 7z archive"u8.ToArray();

        var status = await RunAsync(Http(slug, $"{f.Peer}/files/{slug}.7z"));

        Assert.Contains("7z", status.Error);
        Assert.False(status.IsCompleted);
        Assert.DoesNotContain(("GameInstallFinished", slug, 0), f.ServerCalls);
    }

    [Fact]
    public async Task HttpDownloadOfAMissingFile_EndsInError()
    {
        var slug = NewSlug();
        var status = await RunAsync(Http(slug, $"{f.Peer}/files/{slug}.7z"));

        Assert.Contains("404", status.Error);
        Assert.False(status.IsCompleted);
        // A 404 must leave no game folder behind.
        Assert.False(Directory.Exists(Path.Combine(f.GamesDir, slug)));
    }

    [Fact]
    public async Task SftpInstall_CopiesTheGameFolderWithoutDotNames()
    {
        var slug = NewSlug();
        var playerFile = ExpectPlayerFile(slug);
        var remote = "/srv/meltavel/games/" + slug;
        // The dot-named folder and file must be skipped. The expected listing below has neither,
        // and the byte totals count only game.ini and bin/data.bin, 1,000,000 each.
        string[] dirs = [remote, remote + "/bin", remote + "/.cache"];
        string[] files = ["game.ini", "bin/data.bin", ".hidden", ".cache/x"];
        // Same SFTP host and credentials as the Ftp settings given to the API.
        using var sftp = new SftpClient("127.0.0.1", 22, "meltavel", "meltavel");
        sftp.Connect();
        foreach (var d in dirs) sftp.CreateDirectory(d);
        foreach (var file in files) sftp.UploadFile(new MemoryStream(new byte[1_000_000]), $"{remote}/{file}");
        try
        {
            var status = await RunAsync(new DownloadRequest { GameSlug = slug, GameTitle = slug, DownloadType = DownloadType.Ftp });

            Assert.True(status.IsCompleted, status.Error);
            var local = Path.Combine(f.GamesDir, slug);
            Assert.Equal(["bin/data.bin", "cfg/player.txt", "game.ini"],
                Directory.GetFiles(local, "*", SearchOption.AllDirectories).Select(p => Path.GetRelativePath(local, p)).Order());
            Assert.Equal((2_000_000, 2_000_000), (status.TotalBytes, status.BytesDownloaded));
            Assert.Equal("Alice", await File.ReadAllTextAsync(playerFile));
            await Until(() => f.ServerCalls.Contains(("GameInstallFinished", slug, 0)));
            var web = f.WebProgress.Where(p => p.Slug == slug).Select(p => p.Value).ToList();
            // Web progress strictly rises, with no repeated values.
            Assert.Equal(web.Distinct().Order(), web);
            Assert.Equal(100, web[^1]);
            Assert.Equal(Milestones(slug).Distinct().Order(), Milestones(slug));
            Assert.Contains(100, Milestones(slug));
            Assert.Equal("GameInstallFinished", f.ServerCalls.Last(c => c.Slug == slug).Method);
        }
        finally
        {
            foreach (var file in files) sftp.DeleteFile($"{remote}/{file}");
            // Reversed so that bin and .cache are removed before their parent.
            foreach (var d in dirs.Reverse()) sftp.DeleteDirectory(d);
        }
    }

    [Fact]
    public async Task CanceledSftpDownload_EndsCanceled()
    {
        var slug = NewSlug();
        var remote = "/srv/meltavel/games/" + slug;
        using var sftp = new SftpClient("127.0.0.1", 22, "meltavel", "meltavel");
        sftp.Connect();
        sftp.CreateDirectory(remote);
        // 30 MB keeps the copy running long enough to cancel it mid-way.
        sftp.UploadFile(new MemoryStream(new byte[30_000_000]), remote + "/data.bin");
        try
        {
            _manager.Enqueue(new DownloadRequest { GameSlug = slug, GameTitle = slug, DownloadType = DownloadType.Ftp });
            await Until(() => _manager.GetStatus(slug).BytesDownloaded > 0);
            await _manager.CancelAsync(slug);

            Assert.True(_manager.GetStatus(slug).IsCanceled, _manager.GetStatus(slug).Error);
            Assert.DoesNotContain(("GameInstallFinished", slug, 0), f.ServerCalls);
        }
        finally
        {
            sftp.DeleteFile(remote + "/data.bin");
            sftp.DeleteDirectory(remote);
        }
    }

    [Fact]
    public async Task SftpInstall_RefusesASlugLeavingTheGamesFolder()
    {
        var status = await RunAsync(new DownloadRequest { GameSlug = "../" + NewSlug(), DownloadType = DownloadType.Ftp });

        Assert.Contains("nom de dossier valide", status.Error);
        Assert.False(status.IsCompleted);
    }

    [Fact]
    public async Task FileService_WritesReadsAndDeletesLocalFiles()
    {
        var files = f.Get<FileService>();
        var path = Path.Combine(f.GamesDir, Guid.NewGuid().ToString("N"), "game.ini");

        Assert.True(await files.WriteTextSafeAsync(FileTransferProtocol.Local, path, "[Game]"));
        // The second write replaces the first content.
        Assert.True(await files.WriteTextSafeAsync(FileTransferProtocol.Local, path, "[Game]\nv=2"));
        Assert.Equal((true, "[Game]\nv=2"), await files.TryReadTextAsync(FileTransferProtocol.Local, path));
        // Exactly one file remains after two writes, so writing leaves no extra file in the
        // folder.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!));
        Assert.True(await files.DeleteIfExistsAsync(FileTransferProtocol.Local, path));
        // Deleting again reports false once the file is gone.
        Assert.False(await files.DeleteIfExistsAsync(FileTransferProtocol.Local, path));
        Assert.Equal((false, null), await files.TryReadTextAsync(FileTransferProtocol.Local, path));
    }

    [Theory]
    [InlineData("/files/none.ini")]
    [InlineData("http://127.0.0.1:1/game.ini")]
    public async Task FileService_HttpsReadThatFails_GivesNothing(string url)
    {
        var files = f.Get<FileService>();

        // Relative URLs are served by the peer and give a 404; the other URL points at a loopback
        // port the fixture does not serve.
        Assert.Equal((false, null), await files.TryReadTextAsync(FileTransferProtocol.Https, url.StartsWith('/') ? f.Peer + url : url));
    }
}
