/*
 * Downloads a game's remote directory tree over SFTP into the local games folder, then announces
 * completion to web clients and the server connection. DownloadAsync validates the target path,
 * sizes the remote tree with GetTotalSizeAsync, and hands a byte-count callback to
 * DownloadDirectoryAsync, which recurses through subfolders. Each counted increment updates the
 * shared DownloadStatus and, when the rounded percentage changes, the web clients; 5% milestones
 * go to the server once each. Dot-prefixed names are skipped in both the size pass and the
 * transfer, so the two totals cover the same files. RunPostInstall runs after the transfer and
 * before the final 100% and finish messages.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Options;
using MeltaVel.Agent.Core.Downloads.Progress;
using MeltaVel.Core;
using MeltaVel.Core.Hubs;
using MeltaVel.Core.Models;
using MeltaVel.Core.Utils;
using Renci.SshNet;
using Renci.SshNet.Sftp;

namespace MeltaVel.Agent.Core.Downloads.Providers;

public class SftpDownloadProvider(
    IHubContext<AgentHub> agentToWeb,
    Storage storage,
    IOptions<FtpConfiguration> ftpConfig,
    HubConnection agentToServerConnection,
    IServiceProvider serviceProvider
    ) : BaseDownloadProvider(serviceProvider)
{
    private IHubContext<AgentHub> _agentToWeb = agentToWeb;
    private Storage _storage = storage;
    private IOptions<FtpConfiguration> _ftpConfig = ftpConfig;
    private HubConnection _agentToServerConnection = agentToServerConnection;

    public override DownloadType Type => DownloadType.Ftp;

    public override async Task DownloadAsync(DownloadRequest request, DownloadStatus status, CancellationToken token)
    {
        ulong downloaded;
        long totalSize;
        double lastProgress;
        var gameSlug = request.GameSlug;
        var remoteGameDir = PathUtils.Combine("/", _ftpConfig.Value.GamesDir, gameSlug);
        var localGameDir = Path.Combine(_storage.LocalGamesDir, gameSlug);

        // Rejects slugs that resolve to the games folder itself or outside it, such as "..",
        // before anything is contacted.
        if (!IsInside(_storage.LocalGamesDir, localGameDir))
        {
            throw new Exception($"Le jeu {gameSlug} n'a pas un nom de dossier valide.");
        }

        HashSet<int> reportedMilestones = [];
        var step = 5;
        // With step 5 this holds 0, 5, … 100, which is 21 values; reportedMilestones ensures each
        // reaches the server at most once.
        var reportToServerMilestones = Enumerable.Range(0, 100 / step + 1)
            .Select(x => x * step)
            .ToHashSet();

        // The using declaration disposes the client when the method exits, including on an
        // exception.
        using var ftp = new SftpClient(_ftpConfig.Value.Host, _ftpConfig.Value.Port, _ftpConfig.Value.User, _ftpConfig.Value.Password);
        await ftp.ConnectAsync(token);

        // Vérification initiale du dossier distant
        if (!await ftp.ExistsAsync(remoteGameDir, token))
        {
            throw new Exception($"Le dossier distant {remoteGameDir} n'existe pas.");
        }

        // Notification début scan distant           
        await _agentToWeb.Clients.All.SendAsync("GameStatusChanged", gameSlug, "Listing fichiers...", token);

        // Calcul taille totale côté distant
        totalSize = await GetTotalSizeAsync(ftp, remoteGameDir, token);
        // Set before the transfer so anyone reading the shared status sees the expected size while
        // bytes arrive.
        status.TotalBytes = totalSize;

        downloaded = 0;
        lastProgress = -1;

        // The server hears of the install only after the remote folder exists and its size is
        // known.
        await _agentToServerConnection.SendAsync("GameInstallStarted", request.GameSlug, request.GameTitle, token);

        // Notification début download
        await _agentToWeb.Clients.All.SendAsync("GameStatusChanged", gameSlug, "Téléchargement en cours...", token);

        // Each chunk is handled once the previous one is through, and all of them before the end
        // below, so the counters and sends keep their order and a failed send fails the download.
        var watch = Stopwatch.StartNew();
        // Tail of the chain of report tasks; each new chunk's report awaits this one before
        // running.
        var reported = Task.CompletedTask;
        Func<ulong, Task> report = async (chunk) =>
        {
            downloaded += chunk;
            status.BytesDownloaded = (long)downloaded;
            // Average rate since start, in bytes divided by 1024 twice per second; the divisor is
            // floored at one second so the first chunks do not give huge rates.
            status.SpeedMbps = downloaded / 1024.0 / 1024.0 / Math.Max(1, watch.Elapsed.TotalSeconds);

            // Example: 52,428,800 of 104,857,600 bytes gives 50, so 50 is sent and, as a multiple
            // of 5, also goes to the server.
            var pourcentage = (double)downloaded / totalSize * 100;
            var roundedProgress = Math.Round(pourcentage);
            if (Math.Round(pourcentage) != lastProgress)
            {
                lastProgress = roundedProgress;
                await _agentToWeb.Clients.All.SendAsync("TotalProgressChanged", gameSlug, roundedProgress, token);

                var progress = (int)roundedProgress;
                // Only multiples of 5 reach the server, so a jump from 9 straight to 11 sends no
                // 10.
                if (reportToServerMilestones.Contains(progress))
                {
                    if (reportedMilestones.Add(progress))
                    {
                        await _agentToServerConnection.SendAsync("UserGameProgressChanged", gameSlug, progress, token);
                    }
                }
            }
        };
        async Task ReportAfter(Task previous, ulong chunk)
        {
            await previous;
            await report(chunk);
        }

        // The callback replaces reported with a task that first awaits the previous one, so chunks
        // are reported in the order the callbacks arrive.
        await DownloadDirectoryAsync(ftp, remoteGameDir, localGameDir, token, totalSize, chunk => reported = ReportAfter(reported, chunk));
        await reported;

        // Notification configuration
        await _agentToWeb.Clients.All.SendAsync("GameStatusChanged", gameSlug, "Configuration finale...", token);


        // Notification installation
        await _agentToWeb.Clients.All.SendAsync("GameStatusChanged", gameSlug, "Installation...", token);

        // Action finale
        await RunPostInstall(gameSlug, localGameDir, token);

        // Sends 100 only if the loop has not already sent it, which happens when rounding reached
        // 100 during the transfer.
        if ((reportedMilestones.Add(100)))
        {
            await _agentToServerConnection.SendAsync("UserGameProgressChanged", gameSlug, 100, token);
        }

        await _agentToWeb.Clients.All.SendAsync("GameInstalled", gameSlug, token);
        await _agentToServerConnection.SendAsync("GameInstallFinished", gameSlug, request.GameTitle, token);

        // Reached only when every step above succeeded.
        ftp.Disconnect();
    }

    /// <summary>
    /// Sums file lengths recursively, skipping dot-prefixed entries, which also excludes the "."
    /// and ".." entries of a listing that would otherwise recurse back into parents.
    /// </summary>
    private async Task<long> GetTotalSizeAsync(SftpClient ftp, string remoteDir, CancellationToken token)
    {
        long totalSize = 0;
        // The listing is gathered fully before any nested call starts.
        var files = await MeltaVel.Core.Extensions.ToListAsync(ftp.ListDirectoryAsync(remoteDir, token), token);

        foreach (var f in files)
        {
            if (f.Name.StartsWith("."))
                continue;
            if (f.IsDirectory)
                totalSize += await GetTotalSizeAsync(ftp, f.FullName, token);
            else
                totalSize += f.Length;
        }
        return totalSize;
    }

    /// <summary>
    /// Mirrors remoteDir into localDir depth-first, creating folders and writing each file, and
    /// passes every newly transferred byte count to onProgress.
    /// </summary>
    private async Task DownloadDirectoryAsync(SftpClient ftp, string remoteDir, string localDir, CancellationToken token, long totalSize, Action<ulong> onProgress)
    {
        Directory.CreateDirectory(localDir);
        IAsyncEnumerable<ISftpFile> entries = ftp.ListDirectoryAsync(remoteDir, token);

        await foreach (var f in entries.WithCancellation(token))
        {
            if (f.Name.StartsWith("."))
                continue;

            var localPath = Path.Combine(localDir, f.Name);
            // A remote name that would land outside localDir aborts the whole download rather than
            // skipping the entry.
            if (!IsInside(localDir, localPath))
            {
                throw new Exception($"Le nom de fichier distant {f.Name} n'est pas valide.");
            }

            if (f.IsDirectory)
            {
                await DownloadDirectoryAsync(ftp, f.FullName, localPath, token, totalSize, onProgress);
            }
            else
            {
                // FileMode.Create truncates any existing file, so a repeated download rewrites it
                // from the start.
                using var fileStream = new FileStream(localPath, FileMode.Create, FileAccess.Write);

                ulong previousProgress = 0;
                // The callback reports the cumulative bytes for this file. The difference turns it
                // into an increment, with the counter restarting at zero for each file. SSH.NET calls
                // it on pool threads, out of order and even after the end: only a rise counts, and
                // the file's last bytes are counted once the transfer ends.
                void Count(ulong progress)
                {
                    // The file stream is local to this transfer, so locking it serializes only
                    // this file's callbacks.
                    lock (fileStream)
                    {
                        if (progress <= previousProgress) return;
                        var chunk = progress - previousProgress;
                        previousProgress = progress;
                        onProgress(chunk);
                    }
                }
                var result = ftp.BeginDownloadFile(f.FullName, fileStream, null, null, Count);

                // EndDownloadFile blocks until the transfer finishes, so it runs on a pool thread
                // to keep this method asynchronous.
                await Task.Run(() => ftp.EndDownloadFile(result));
                // Example: if the last callback reported 900 of 1000 bytes, this adds 100; a
                // callback arriving later at 1000 then adds nothing.
                Count((ulong)f.Length);
            }
        }
    }

    /// <summary>
    /// Example: base /g and path /g/a give "a", so true; /g/.. gives ".." and /g gives ".", so
    /// false; a path on another drive gives a rooted result, so false.
    /// </summary>
    private static bool IsInside(string baseDir, string path)
    {
        var relative = Path.GetRelativePath(Path.GetFullPath(baseDir), Path.GetFullPath(path));
        return relative != "."
            && relative != ".."
            && !relative.StartsWith(".." + Path.DirectorySeparatorChar)
            && !Path.IsPathRooted(relative);
    }
}
