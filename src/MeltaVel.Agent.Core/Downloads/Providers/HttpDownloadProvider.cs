/*
 * Downloads a game archive over HTTP with the Downloader library, extracts it with a bundled
 * 7z.exe, runs a post-install step and reports one combined 0–100 progress. The download is
 * reported through one range reporter covering the first half, and extraction through another
 * starting at 50. Server milestones (multiples of 5) are tracked in one set shared by both stages,
 * so each is sent at most once. Resume data is loaded at start, saved on cancellation and removed
 * after a successful install. The completion event starts the install task, and DownloadAsync
 * awaits that task after the download call returns.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Caliburn.Micro;
using Downloader;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using MeltaVel.Agent.Core.Downloads.Progress;
using MeltaVel.Core;
using MeltaVel.Core.Hubs;
using MeltaVel.Core.Helpers;

namespace MeltaVel.Agent.Core.Downloads.Providers
{
    public class HttpDownloadProvider : BaseDownloadProvider
    {
        private Microsoft.Extensions.Logging.ILogger<HttpDownloadProvider> _logger;
        private IHubContext<AgentHub> _agentToWeb;
        private Storage _storage;
        private IDownloadPersistence _persistence;
        /// <summary>
        /// Hub connection to the central server (install started, milestone progress, install
        /// finished), while _agentToWeb broadcasts status to every connected web client.
        /// </summary>
        private HubConnection _agentToServerConnection;

        /// <summary>
        /// Stores the collaborators; the service provider is passed to the base class.
        /// </summary>
        public HttpDownloadProvider(
            Microsoft.Extensions.Logging.ILogger<HttpDownloadProvider> logger,
            IHubContext<AgentHub> agentToWeb,
            ProcessHelper processHelper,
            Storage storage,
            IDownloadPersistence persistence,
            IServiceProvider serviceProvider,
            HubConnection agentToServerConnection)
            : base(serviceProvider)
        {
            _logger = logger;
            _agentToWeb = agentToWeb;
            _storage = storage;
            _persistence = persistence;
            _agentToServerConnection = agentToServerConnection;
        }

        public override DownloadType Type => DownloadType.Http;

        /// <summary>
        /// Fills the shared status object as the download progresses and only returns once
        /// extraction and post-install have finished or failed. A cancelled download saves resume
        /// data before rethrowing.
        /// </summary>
        public override async Task DownloadAsync(DownloadRequest request, DownloadStatus status, CancellationToken token)
        {
            var gameSlug = request.GameSlug;
            var localGameDir = Path.Combine(_storage.LocalGamesDir, gameSlug);
            // The file written by the download is the same file later extracted, so
            // DestinationPath must be the archive path.
            var archivePath = request.DestinationPath; // fichier .7z cible
            // reportedMilestones records milestones already sent to the server;
            // reportToServerMilestones holds the 21 allowed values 0, 5, …, 100.
            var reportedMilestones = new HashSet<int>();
            var reportToServerMilestones = Enumerable.Range(0, 21).Select(x => x * 5).ToHashSet();

            // Stage téléchargement (0–50%)
            var downloader = new DownloadService(new DownloadConfiguration());
            try
            {
                // load package
                var package = _persistence.LoadPackage(gameSlug);
                // With no saved package the download starts from scratch; otherwise it resumes
                // from the persisted state.
                if (package is not null)
                {
                    downloader.Package = package;
                }
                
                // Both reporters share the game slug, the web hub and the token; only basePercent
                // and rangePercent differ, placing the download on 0–50 and extraction on 50–100.
                var downloadProgress = new RangeProgressReporter(_logger,
                    gameSlug, _agentToWeb, 
                    basePercent: 0, rangePercent: 50,
                    token: token);
            
                var extractProgress = new RangeProgressReporter(_logger,
                    gameSlug, _agentToWeb, 
                    basePercent: 50, rangePercent: 50, token: token);
                
                downloader.DownloadStarted += async (s, e) =>
                {
                    try
                    {
                        await _agentToServerConnection.SendAsync("GameInstallStarted", request.GameSlug, request.GameTitle);
                        await _agentToWeb.Clients.All.SendAsync("GameStatusChanged", gameSlug, "Téléchargement en cours...", token);
                        // TotalBytes is set only after both sends succeed, but the progress
                        // handler sets it again on every update.
                        status.TotalBytes = e.TotalBytesToReceive;
                    }
                    catch (Exception ex)
                    {
                        // Thrown out of this async void handler, it would end the process (central link down).
                        _logger.LogWarning(ex, "Notification de début perdue pour {Game}", gameSlug);
                    }
                };

                downloader.DownloadProgressChanged += async (s, e) =>
                {
                    try
                    {
                        status.BytesDownloaded = e.ReceivedBytesSize;
                        status.TotalBytes = e.TotalBytesToReceive;
                        // Bytes per second divided by 1024 twice gives MiB/s, e.g. 5,242,880 B/s
                        // becomes 5.0.
                        status.SpeedMbps = e.BytesPerSecondSpeed / 1024d / 1024d;
                        var remainingBytes = status.TotalBytes - status.BytesDownloaded;
                        // ETA stays null while the speed is zero, avoiding a division by zero.
                        status.Eta = e.BytesPerSecondSpeed > 0 ? TimeSpan.FromSeconds(remainingBytes / e.BytesPerSecondSpeed) : null;
                    
                        // Math.Max(1, …) keeps an unknown or zero total from dividing by zero; the
                        // result is on a 0–100 scale.
                        var rawProgress = (double)status.BytesDownloaded / Math.Max(1, status.TotalBytes) * 100;

                        // adjust progress for total range stage
                        await downloadProgress.ReportAsync(rawProgress);

                        // notify server
                        var milestoneInt = (int)Math.Round(rawProgress / 2d);
                        // Contains keeps only multiples of 5, and Add returns false for a
                        // milestone already sent, so repeated updates at the same percent send
                        // nothing new.
                        if (reportToServerMilestones.Contains(milestoneInt) && reportedMilestones.Add(milestoneInt))
                            await _agentToServerConnection.SendAsync("UserGameProgressChanged", gameSlug,
                                milestoneInt, token);
                    }
                    catch (Exception ex)
                    {
                        // Thrown out of this async void handler, it would end the process (central link down).
                        _logger.LogWarning(ex, "Notification de progression perdue pour {Game}", gameSlug);
                    }
                };

                // The extraction and install below run as a task that DownloadAsync awaits, so their
                // failure reaches the caller instead of escaping an event handler.
                Task installed = Task.CompletedTask;
                // Runs when the download reports completion: a cancellation saves resume data, an
                // error is recorded in status, and only a clean completion goes on to extraction.
                Func<AsyncCompletedEventArgs, Task> install = async e =>
                {
                    if (e.Cancelled)
                    {
                        status.IsCanceled = true;
                        // Saving the package here lets the next DownloadAsync call for this slug
                        // resume.
                        _persistence.SavePackage(gameSlug, downloader.Package);
                        return;
                    }
                    
                    if (e.Error != null)
                    {
                        // The error is stored but not thrown, so DownloadAsync returns normally
                        // and the saved package is left in place.
                        status.Error = e.Error.Message;
                        return;
                    }
                    
                    var sevenZipExe = Path.Combine(AppContext.BaseDirectory, "Resources", "Tools", "7z.exe");

                    await _agentToWeb.Clients.All.SendAsync("GameStatusChanged", gameSlug, "Extraction de l’archive...", token);
                    // Only root-level file names are listed. If they include a marker file, the
                    // archive is flat and goes into a folder named after the slug; otherwise its
                    // entries are extracted straight into LocalGamesDir.
                    var files = await List7zRootFilesAsync(sevenZipExe, archivePath, token);
                    string destinationDir = _storage.LocalGamesDir;
                    if (IsInRootFolder(files))
                    {
                        Directory.CreateDirectory(localGameDir);
                        destinationDir = localGameDir;
                    }
                    
                    await Extract7zWithProgressAsync(
                        sevenZipExe,
                        archivePath,
                        destinationDir,
                        onProgress: async progressInt =>
                        {
                            await extractProgress.ReportAsync(progressInt);

                            // notify server
                            var milestoneInt = 50 + (progressInt / 2);
                            if (reportToServerMilestones.Contains(milestoneInt) && reportedMilestones.Add(milestoneInt))
                                await _agentToServerConnection.SendAsync("UserGameProgressChanged", gameSlug,
                                    milestoneInt, token);
                        },
                        cancellationToken: token);

                    // Manual post-install
                    await RunPostInstall(gameSlug, localGameDir, token);
                    
                    // notify server
                    if (reportedMilestones.Add(100))
                        await _agentToServerConnection.SendAsync("UserGameProgressChanged", gameSlug, 100, token);
                    
                    await _agentToWeb.Clients.All.SendAsync("GameInstalled", gameSlug, token);
                    await _agentToServerConnection.SendAsync("GameInstallFinished", gameSlug, request.GameTitle, token);
                    status.IsCompleted = true;
                    
                    // clean resumable data
                    if (status.IsCompleted || status.IsCanceled || status.Error is not null)
                    {
                        _persistence.RemovePackage(gameSlug);
                    }
                };
                // The handler stores the install task instead of awaiting it; if the event never
                // fires, installed stays a completed task.
                downloader.DownloadFileCompleted += (s, e) => installed = install(e);

                // start download and await completion
                try
                {
                    // The DownloadFileCompleted handler starts the extraction and post-install,
                    // which may still be running when this call returns.
                    await downloader.DownloadFileTaskAsync(request.Url, request.DestinationPath, token);
                }
                catch when (token.IsCancellationRequested)
                {
                    // The when filter limits this to cancellation; other download failures
                    // propagate without saving resume data.
                    _persistence.SavePackage(gameSlug, downloader.Package);
                    throw;
                }

                // Awaiting here makes extraction and post-install failures reach the caller, and
                // keeps the downloader from being disposed before the install finishes.
                await installed;
            }
            finally
            {
                (downloader as IDisposable)?.Dispose();
            }
        }

        
        /// <summary>
        /// Receives only root-level names from List7zRootFilesAsync; the match is case-insensitive,
        /// and an empty list gives false.
        /// </summary>
        public bool IsInRootFolder(IReadOnlyList<string> files)
        {
            string[] heuristics = { "game.ini", "game_start.cmd" };
            return files.Any(f => heuristics.Contains(f, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Runs "7z l -slt", whose output describes each item as "Key = Value" lines in blocks
        /// separated by blank lines. The loop rebuilds each item from its Path and Folder lines and
        /// keeps the names of files with no directory part.
        /// </summary>
        public async Task<IReadOnlyList<string>> List7zRootFilesAsync(
            string exePath,
            string archivePath,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
                throw new FileNotFoundException("7z introuvable", exePath);
            if (string.IsNullOrWhiteSpace(archivePath) || !File.Exists(archivePath))
                throw new FileNotFoundException("Archive introuvable", archivePath);

            var psi = new ProcessStartInfo
            {
                FileName = exePath,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // 7z l -slt <archive>
            psi.ArgumentList.Add("l");
            psi.ArgumentList.Add("-slt");
            psi.ArgumentList.Add(archivePath);

            using var p = new Process { StartInfo = psi };
            var rootFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            
            p.Start();

            // Buffers pour recomposer l'item courant
            string? curPath = null;
            bool curIsFolder = false;

            // Returns early for folders and empty paths without resetting; the next "Path = " line
            // then overwrites both values. For example "\game.ini" normalises to "game.ini" and is
            // kept, while "data\game.ini" becomes "data/game.ini" and is skipped.
            async Task CommitCurrentIfFileAsync()
            {
                // Ignore dossiers
                if (string.IsNullOrEmpty(curPath) || curIsFolder)
                    return;

                // Normalise le chemin: retire '\' initial, utiliser '/' pour tests uniformes
                var norm = curPath.Trim().TrimStart('\\', '/').Replace('\\', '/');

                // Normalisation + test racine
                if (norm.Length == 0) return;

                // "game.ini" (racine) mais PAS "sous-dossier/game.ini"
                if (!norm.Contains('/'))
                {
                    rootFiles.Add(norm);
                }

                // reset
                curPath = null;
                curIsFolder = false;
                await Task.CompletedTask;
            }

            try
            {
                while (!p.StandardOutput.EndOfStream)
                {
                    var line = await p.StandardOutput.ReadLineAsync(cancellationToken) ?? "";
                    // A blank line closes the current item's block.
                    if (line.Length == 0)
                    {
                        // cloturé un bloc d'item
                        await CommitCurrentIfFileAsync();
                        continue;
                    }

                    if (line.StartsWith("Path = ", StringComparison.Ordinal))
                    {
                        // A new Path line first commits the previous item, in case no blank line
                        // separated them.
                        await CommitCurrentIfFileAsync(); 
                        curPath = line["Path = ".Length..];
                        curIsFolder = false;
                    }
                    else if (line.StartsWith("Folder = ", StringComparison.Ordinal))
                    {
                        var v = line["Folder = ".Length..].Trim();
                        // Only "+" marks a directory; any other value leaves the item a file.
                        curIsFolder = (v == "+");
                    }
                }

                // flush dernier item
                await CommitCurrentIfFileAsync();

                // Standard error is read only after standard output has been consumed, then the
                // exit code is checked.
                var stderr = await p.StandardError.ReadToEndAsync(cancellationToken);
                await p.WaitForExitAsync(cancellationToken);

                if (p.ExitCode != 0)
                    throw new Exception($"7z a échoué avec code {p.ExitCode} : {stderr}");
            }
            finally
            {
                try { p.CancelOutputRead(); } catch { }
                try { p.CancelErrorRead(); } catch { }
            }

            // The set has already removed case-insensitive duplicates.
            return rootFiles.ToList();
        }
        
        /// <summary>
        /// Runs "7z x" with percentage output sent to stdout and reads both streams through events.
        /// It reports each new percent through onProgress and throws on a non-zero exit code or
        /// cancellation.
        /// </summary>
        public async Task Extract7zWithProgressAsync(
            string exePath,
            string archivePath,
            string destinationPath,
            Func<int, Task> onProgress,
            CancellationToken cancellationToken = default)
        {
            // Vérif chemins
            if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
                throw new FileNotFoundException("7z/7za introuvable", exePath);
            if (string.IsNullOrWhiteSpace(archivePath) || !File.Exists(archivePath))
                throw new FileNotFoundException("Archive introuvable", archivePath);

            // Crée l'output dir
            Directory.CreateDirectory(destinationPath);

            // Prépare le process
            var psi = new ProcessStartInfo
            {
                FileName = exePath,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // 7z x <archive> -o<dest> -y -bsp1 -bso1
            psi.ArgumentList.Add("x");
            psi.ArgumentList.Add(archivePath);
            // 7z expects the output directory directly after -o, with no space.
            psi.ArgumentList.Add($"-o{destinationPath}");
            // -y answers yes to every prompt, such as overwrites, so the process never waits for
            // input.
            psi.ArgumentList.Add("-y");
            psi.ArgumentList.Add("-bsp1"); // % progress dans stdout
            psi.ArgumentList.Add("-bso1"); // standard output normal

            using var process = new Process { StartInfo = psi, EnableRaisingEvents = true };

            // state for callbacks
            var outputLines = new ConcurrentQueue<string>();
            var errorLines = new ConcurrentQueue<string>();
            var completionStdout = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
            var completionStderr = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Shared by the stream callbacks; starting at -1 means even a first 0% is reported.
            var lastPercent = -1;
            
            async void onOutput(object sender, DataReceivedEventArgs e)
            {
                // A null Data value signals the end of the stream and completes the matching wait.
                if (e.Data is null)
                { 
                    completionStdout.TrySetResult(null);
                    return;
                }

                outputLines.Enqueue(e.Data);
                _logger.LogDebug("[7za OUT] {Line}", e.Data);

                // Takes the first "N%" in the line, e.g. " 42% 10 - file" gives 42.
                var m = Regex.Match(e.Data, @"(\d+)%");
                if (m.Success && int.TryParse(m.Groups[1].Value, out var p))
                    await ReportPercent(p).ConfigureAwait(false);
            }

            void onError(object sender, DataReceivedEventArgs e)
            {
                if (e.Data is null)
                { 
                    completionStderr.TrySetResult(null);
                    return;
                }
                errorLines.Enqueue(e.Data);
                _logger.LogError("[7za ERR] {Line}", e.Data);
            }
            
            // Ignores values outside 0–100 and repeats of the last value. Exchange re-checks
            // atomically, so two callbacks racing on the same new value call onProgress only once.
            // Exceptions from onProgress are logged rather than stopping extraction.
            async Task ReportPercent(int p)
            {
                if (p < 0 || p > 100) return;
                var old = Volatile.Read(ref lastPercent);
                if (p == old) return;
                if (Interlocked.Exchange(ref lastPercent, p) != p)
                {
                    try { await onProgress(p).ConfigureAwait(false); }
                    catch (Exception ex) { _logger.LogWarning(ex, "Erreur dans onProgress"); }
                }
            }
            process.OutputDataReceived += onOutput;
            process.ErrorDataReceived  += onError;

            // cancel if needed
            using var registration = cancellationToken.Register(() =>
            {
                try
                {
                    if (!process.HasExited)
                    {
                        _logger.LogWarning("Extraction annulée. Kill du process 7za.");
                        process.Kill(entireProcessTree: true);
                    }
                }
                catch { }
            });

            try
            {
                // run
                if (!process.Start()) throw new InvalidOperationException("Échec du démarrage de 7za.");
                // Event reading must start after Start, or no lines are delivered.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                // wait
                await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);

                // Buffers complets  
                await Task.WhenAll(new[]
                {
                    // short buffer to catch last messages
                    completionStdout.Task.WaitAsync(TimeSpan.FromSeconds(2), cancellationToken)
                        .ContinueWith(_ => Task.CompletedTask),
                    completionStderr.Task.WaitAsync(TimeSpan.FromSeconds(2), cancellationToken)
                        .ContinueWith(_ => Task.CompletedTask)
                }).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // annulation (Kill déjà demandé)
                throw new Exception("Extraction annulée");
            }
            finally
            {
                // assure la terminaison des flux asynchrones
                try { process.CancelOutputRead(); } catch { }
                try { process.CancelErrorRead(); } catch { }
            }
            
            if (process.HasExited && process.ExitCode != 0)
            {
                // The message holds all captured stdout lines followed by stderr lines.
                var output = string.Join(Environment.NewLine, outputLines.Concat(errorLines));
                throw new Exception($"7za a quitté avec le code {process.ExitCode}.{Environment.NewLine}{output}");
            }

            // 100% si OK
            await ReportPercent(100).ConfigureAwait(false);
        }
    }
}
