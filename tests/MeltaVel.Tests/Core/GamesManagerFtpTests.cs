/*
 * Exercises GamesManagerFtp against real folders on the local SFTP server, with one GamesEnv per
 * test. Each test lays out game folders with Put and calls one group of manager methods. It then
 * checks the result through the manager and by reading the server or the local disk directly.
 * Listing, adding, removing and featuring games all go through game.ini files. The install tests
 * check that files are copied or extracted into LocalGames and that the player name is written
 * where AgentStorage.UsernameFileConfigs points.
 */
using MeltaVel.Core;
using MeltaVel.Core.GameManagers;
using MeltaVel.Core.Helpers;
using MeltaVel.Core.Models;
using MeltaVel.Core.Services;
using Xunit;

namespace MeltaVel.Tests.CoreSuite;

public class GamesManagerFtpTests
{
    [Fact]
    public async Task Listing_ReadsIniResourcesArchivesAndFolders()
    {
        using var env = new GamesEnv();
        var rust = env.RemoteGames + "/rust";
        // The ini mixes a comment line, CRLF endings, spaces around "=" and a backslash path, and
        // each value must still be read plainly.
        env.Put(rust + "/game.ini", "; fait main\r\n[Game]\r\nTitle = Rust\r\nCover=cover.jpg\r\nMaxPlayers=100\r\nIsFeatured=True\r\nStartCommand=bin\\new\\rust.exe\r\n");
        foreach (var f in new[] { "cover.jpg", "screenshot1.jpg", "screenshot2.jpg", "logo.png" })
            env.Put(rust + "/resources/" + f, [1, 2, 3]);
        // The two identical start lines must yield a single executable name from
        // ListGameStartExecutables.
        env.Put(rust + "/game_start.cmd", "start \"\" \"%~dp0\\bin\\RustClient.exe\"\r\nstart \"\" \"%~dp0\\bin\\RustClient.exe\"\r\n");
        env.Put(env.RemoteGames + "/quake/game.ini", "[Game]\nTitle=Quake\n");
        // A folder without game.ini is not listed as a game but is what GetGameFolders returns.
        // ".hidden" is skipped even though it has an ini.
        env.Put(env.RemoteGames + "/newgame/data.bin", [0]);
        env.Put(env.RemoteGames + "/.hidden/game.ini", "Title=Hidden\n");
        // An archive named after the slug sets IsCompressedAvailable for rust; quake has no
        // archive.
        env.Put(env.RemoteCompressed + "/rust.7z", [7]);
        var ftp = env.Get<GamesManagerFtp>();

        var games = (await ftp.GetAllGames()).OrderBy(g => g.FolderSlug).ToList();

        Assert.Equal(["quake", "rust"], games.Select(g => g.FolderSlug));
        var r = games[1];
        Assert.Equal(("Rust", "cover.jpg", 100, true, true), (r.Title, r.Cover, r.MaxPlayers, r.IsFeatured, r.IsCompressedAvailable));
        Assert.Equal("bin\\new\\rust.exe", r.StartCommand);
        // Only files named as screenshots count; logo.png and cover.jpg are left out.
        Assert.Equal(["screenshot1.jpg", "screenshot2.jpg"], r.Screenshots.Order());
        Assert.False(games[0].IsCompressedAvailable);
        Assert.Null(await ftp.GetGame("nope"));
        Assert.Equal(["newgame"], await ftp.GetGameFolders());
        Assert.Equal(["RustClient.exe"], await ftp.ListGameStartExecutables("rust"));
        Assert.Empty(await ftp.ListGameStartExecutables("quake"));
        // rust's ini has no size, which gives 0, while an unknown slug gives -1.
        Assert.Equal(0, await ftp.GetGameSize("rust"));
        Assert.Equal(-1, await ftp.GetGameSize("nope"));
        Assert.True((await ftp.PathExists(rust)).Data);
        Assert.False((await ftp.PathExists(rust + "/nope")).IsSuccess);

        var local = Path.Combine(env.Local, "dl", "cover.jpg");
        await ftp.DownloadResource("rust", "cover.jpg", local);
        Assert.Equal([1, 2, 3], File.ReadAllBytes(local));
        // A resource that does not exist on the server leaves no file at the target path.
        await ftp.DownloadResource("rust", "nope.jpg", local + ".2");
        Assert.False(File.Exists(local + ".2"));
    }

    [Fact]
    public async Task AddGame_WritesIniAndUploadsImages_ThenGetGameReadsIt()
    {
        using var env = new GamesEnv();
        var ftp = env.Get<GamesManagerFtp>();
        byte[] png = [137, 80, 78, 71], jpg = [255, 216, 255];
        var added = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);

        // The cover carries a data-URI prefix and the screenshot is bare base64; both must decode
        // to the same bytes on the server.
        var result = await ftp.AddGame(new AddGameModel
        {
            Title = "Portal", Description = "Ligne 1\nLigne \"2\"", FolderSlug = "portal", StartCommand = "\"bin\\portal.exe\" -novid",
            Size = 4.5, MaxPlayers = 2, IsFeatured = true, UseNotifications = true, DateAdded = added,
            Cover = { ["cover.png"] = "data:image/png;base64," + Convert.ToBase64String(png) },
            Screenshots = { ["screenshot1.jpg"] = Convert.ToBase64String(jpg) }
        });

        Assert.True(result.IsSuccess, result.Message);
        Assert.Equal(png, env.Sftp.ReadAllBytes(env.RemoteGames + "/portal/resources/cover.png"));
        Assert.Equal(jpg, env.Sftp.ReadAllBytes(env.RemoteGames + "/portal/resources/screenshot1.jpg"));
        // Adding a game also registers it in Storage under its slug.
        Assert.Equal("Portal", env.Get<Storage>().Games["portal"].Title);
        var g = await ftp.GetGame("portal");
        Assert.Equal(("Portal", "Ligne 1\nLigne \"2\"", "\"bin\\portal.exe\" -novid", 4.5, 2, true, true, added, "cover.png"),
            (g.Title, g.Description, g.StartCommand, g.SizeGb, g.MaxPlayers, g.IsFeatured, g.UseNotifications, g.DateAdded, g.Cover));
        Assert.Equal(["screenshot1.jpg"], g.Screenshots);
        // A model without a folder slug is refused.
        Assert.False((await ftp.AddGame(new AddGameModel { Title = "x" })).IsSuccess);
    }

    [Fact]
    public async Task RemoveGame_DeletesIniAndForgetsGame()
    {
        using var env = new GamesEnv();
        env.Put(env.RemoteGames + "/doom/game.ini", "Title=Doom\n");
        var storage = env.Get<Storage>();
        storage.ReplaceAll([new InstallableGame { FolderSlug = "doom" }, new InstallableGame { FolderSlug = "quake" }]);
        var ftp = env.Get<GamesManagerFtp>();

        // Only doom leaves Storage; quake, which has no folder on the server, stays.
        Assert.True(await ftp.RemoveGame(new InstallableGame { FolderSlug = "doom" }));

        Assert.False(env.Sftp.Exists(env.RemoteGames + "/doom/game.ini"));
        Assert.Equal(["quake"], storage.Games.Keys);
        Assert.Null(await ftp.GetGame("doom"));
    }

    [Fact]
    public async Task SetGameIsFeatured_RewritesOnlyThatValue()
    {
        using var env = new GamesEnv();
        var ini = env.RemoteGames + "/doom/game.ini";
        env.Put(ini, "[Game]\nTitle=Doom\nMaxPlayers=4\nIsFeatured=false\n");
        var storage = env.Get<Storage>();
        storage.ReplaceAll([new InstallableGame { FolderSlug = "doom" }]);

        await env.Get<GamesManagerFtp>().SetGameIsFeatured("doom", true);

        // The ini is read back from the server text: Title and MaxPlayers are unchanged,
        // IsFeatured is now true, and the slug is present.
        var g = env.Get<IniManager>().ReadGameIni(env.Sftp.ReadAllText(ini));
        Assert.Equal(("Doom", 4, true, "doom"), (g.Title, g.MaxPlayers, g.IsFeatured, g.FolderSlug));
        Assert.True(storage.Games["doom"].IsFeatured);
    }

    [Fact]
    public async Task InstallFromSftp_CopiesFolderAndWritesPlayerName()
    {
        using var env = new GamesEnv();
        var doom = env.RemoteGames + "/doom";
        env.Put(doom + "/game.ini", "Title=Doom\n");
        env.Put(doom + "/bin/doom.exe", [1, 2, 3, 4]);
        env.Put(doom + "/.git/HEAD", "x");
        // The config's slug is upper case while the game is "doom", so slug matching ignores case.
        // %GAME_DIR% stands for the installed folder.
        env.Get<AgentStorage>().UsernameFileConfigs =
            [new() { FolderSlug = "DOOM", ConfigType = "SimpleFile", Path = "%GAME_DIR%/steam_settings/account_name.txt" }];
        var ftp = env.Get<GamesManagerFtp>();

        var result = await ftp.DownloadAndInstallGameFromSFTP("doom", "Alice");

        Assert.True(result.IsSuccess, result.Message);
        var local = Path.Combine(env.LocalGames, "doom");
        Assert.Equal([1, 2, 3, 4], File.ReadAllBytes(Path.Combine(local, "bin", "doom.exe")));
        // The .git folder on the server is not copied.
        Assert.False(Directory.Exists(Path.Combine(local, ".git")));
        Assert.Equal("Alice", File.ReadAllText(Path.Combine(local, "steam_settings", "account_name.txt")));
        Assert.False((await ftp.DownloadAndInstallGameFromSFTP("nope", "Alice")).IsSuccess);
    }

    [Fact]
    public async Task InstallFromArchive_ExtractsWith7zAndTakesServerIni()
    {
        using var env = new GamesEnv();
        // The archive is built with the 7z command run from src, so it holds a top-level "quake"
        // folder, which must land directly as LocalGames/quake.
        var src = Directory.CreateDirectory(Path.Combine(env.Local, "src", "quake", "baseq2")).Parent!.Parent!.FullName;
        File.WriteAllBytes(Path.Combine(src, "quake", "baseq2", "pak0.pak"), [9, 8, 7]);
        File.WriteAllText(Path.Combine(src, "quake", "game.ini"), "Title=Old\n");
        var zip = await env.Get<ProcessHelper>().RunAsync("7z", "a quake.7z quake", src);
        Assert.Equal(0, zip.ExitCode);
        env.Put(env.RemoteCompressed + "/quake.7z", File.ReadAllBytes(Path.Combine(src, "quake.7z")));
        env.Put(env.RemoteGames + "/quake/game.ini", "Title=Quake II\n");
        env.Get<AgentStorage>().UsernameFileConfigs =
            [new() { FolderSlug = "quake", ConfigType = "SimpleFile", Path = "%GAME_DIR%/name.txt" }];
        var ftp = env.Get<GamesManagerFtp>();

        var result = await ftp.DownloadAndInstallGameFromArchive("quake", "Bob");

        Assert.True(result.IsSuccess, result.Message);
        var local = Path.Combine(env.LocalGames, "quake");
        Assert.Equal([9, 8, 7], File.ReadAllBytes(Path.Combine(local, "baseq2", "pak0.pak")));
        // The archived ini said "Old"; the server's ini replaces it after extraction.
        Assert.Equal("Quake II", env.Get<IniManager>().ReadGameIni(Path.Combine(local, "game.ini"), true).Title);
        Assert.Equal("Bob", File.ReadAllText(Path.Combine(local, "name.txt")));
        // The downloaded archive is removed once it has been extracted.
        Assert.False(File.Exists(Path.Combine(env.LocalGames, "quake.7z")));
        Assert.False((await ftp.DownloadAndInstallGameFromArchive("nope", "Bob")).IsSuccess);
    }

    [Theory]
    [InlineData("SimpleFile", null)]
    [InlineData("ReplaceInFile", "name = \"%PLAYER_NAME%\" # pseudo")]
    [InlineData("ReplaceInFile", "AccountName=%PLAYER_NAME%")]
    public async Task CompleteDownload_WritesEachNewName(string type, string? variable)
    {
        using var env = new GamesEnv();
        var envVar = "MV_" + env.Id.Replace("-", "");
        // The config path ends in an environment variable that holds "user.cfg", so the path must
        // be expanded before use. The variable's name comes from the test Id, so no two
        // environments share it.
        Environment.SetEnvironmentVariable(envVar, "user.cfg");
        var file = Path.Combine(env.LocalGames, "cod", "cfg", "user.cfg");
        // For SimpleFile the file holds only the name. For ReplaceInFile only the line matching
        // the template is rewritten, and the lines around it and their CRLF endings stay. For
        // example, "AccountName=%PLAYER_NAME%" with Alice gives
        // "lang=fr\r\nAccountName=Alice\r\nend=1\r\n".
        string Expected(string name) => type == "SimpleFile" ? name : "lang=fr\r\n" + variable!.Replace("%PLAYER_NAME%", name) + "\r\nend=1\r\n";
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, Expected("Player"));
        env.Get<AgentStorage>().UsernameFileConfigs =
            [new() { FolderSlug = "cod", ConfigType = type, Path = $"%GAME_DIR%/cfg/%{envVar}%", Variable = variable! }];
        var ftp = env.Get<GamesManagerFtp>();

        // The second name contains "$1", which must be written literally. Each pass starts from
        // the previous name, so the template must match a line that already holds another name.
        foreach (var name in new[] { "Alice", "Bob $1" })
        {
            await ftp.CompleteDownload(name, new InstallableGame { FolderSlug = "cod", Title = "CoD" });
            Assert.Equal(Expected(name), File.ReadAllText(file));
        }
    }
}
